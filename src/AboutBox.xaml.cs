/*
 * Shows a window whose title and displayed text come from the caller's constructor arguments.
 */
using System.Windows;
using System.Windows.Controls;

namespace DentalShareDownload
{
    /// <summary>
    /// Interaction logic for AboutBox.xaml
    /// </summary>
    public partial class AboutBox : Window
    {
        public AboutBox(string content, string title)
        {
            InitializeComponent();
            Title = title;
            // Content here is the named text element from the markup; it is only set after
            // InitializeComponent runs.
            Content.Text = content;
        }
    }
}
