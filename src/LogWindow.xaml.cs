/*
 * Keeps a window listing timestamped log entries, each with a message and details, held in an
 * observable collection taken from the window's XAML resources. The Close button, and closing the
 * window itself while HideOnClose is set, only hide the window, so its entries stay for the next
 * time it is shown.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.ComponentModel;

namespace DentalShareDownload
{
  /// <summary>
  /// Interaction logic for LogWindow.xaml
  /// </summary>
  public partial class LogWindow : Window
  {
    public bool HideOnClose = false;

    private LogItemCollection mLogItems = null;
    
    public LogWindow()
    {
      InitializeComponent();

      // This is the same resource instance the XAML binds to, so clearing it here empties the
      // displayed list; FindResource throws if the key is not found.
      mLogItems = (LogItemCollection)FindResource("LogMessages");
    }

    private void buttonCloseLog_Click(object sender, RoutedEventArgs e)
    {
        Hide();
    }

    private void buttonClearLog_Click(object sender, RoutedEventArgs e)
    {
        mLogItems.Clear();
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
      if(HideOnClose)
      {
        Hide();
        // Cancelling the close keeps the window object alive after hiding, so it can be shown
        // again.
        e.Cancel = true;
      }
    }
  }

  public class LogItem
  {
    public LogItem(string message , string details)
    {
      // Local time taken when the entry is created.
      this.TimeStamp = System.DateTime.Now;
      this.Message = message;
      this.Details = details;
    }

    public System.DateTime TimeStamp { get; private set; }
    public string Message { get; private set; }
    public string Details { get; private set; }
  }

  public class LogItemCollection : ObservableCollection<LogItem>
  {
  }

}
