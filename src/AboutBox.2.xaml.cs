using System.Windows;

namespace DentalShareDownload
{
    /// <summary>
    /// AboutBox.xaml 的交互逻辑
    /// </summary>
    public partial class AboutBox : Window
    {
        public AboutBox(string content, string title)
        {
            InitializeComponent();
            this.Title = title;
            this.Content.Text = content;
        }
    }
}
