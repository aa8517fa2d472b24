using System.Windows;
using System.Windows.Controls;

namespace DentalShareDownload;

/// <summary>
/// Interaction logic for ConfirmationRequest.xaml
/// </summary>
public partial class ConfirmationRequest : Window
{
  #region field to object mapping constants
  /// <summary>
  /// These must match the x:Name values in the XAML. Button_Click dispatches on the name, so a
  /// renamed button would close nothing and set no answer.
  /// </summary>
  const string NAME_CancelButton = "CancelButton";
  const string NAME_NoButton = "NoButton";
  const string NAME_YesButton = "YesButton";
  const string NAME_ForAllCheckBox = "ForAllCheckBox";
  #endregion
    
  /// <param name="messageText">
  ///   The question text to be displayed in the dialog.
  /// </param>
  /// <param name="caption">
  ///   The text to be displayed in the title bar of the window, which serves as purpose title.
  /// </param>
  /// <param name="forAllText">
  ///   Text to be shown to users when confirming for all. Can be <c>null</c> or
  ///   empty if the parent window does not support confirming for all.
  /// </param>
  public ConfirmationRequest(string messageText, string caption, string forAllText)
  {
    InitializeComponent();
    Title = caption;
    MessageText.Text = messageText;
    ForAllCheckBox.Content = forAllText;
    // With no forAllText the checkbox is hidden, so _resultForAll stays None and no answer
    // carries ForAll.
    ForAllCheckBox.Visibility = string.IsNullOrEmpty(forAllText) ? Visibility.Collapsed : Visibility.Visible;
  }

  private ConfirmationResult _dialogAnswer;
  private ConfirmationResult _resultForAll;

  public ConfirmationResult Answer
  {
    get { return _dialogAnswer; }
  }

  /// <summary>
  /// Closing the window any other way than a button leaves Answer at the enum's zero value.
  /// </summary>
  private void Button_Click(object sender, RoutedEventArgs e)
  {
    Button button = e.OriginalSource as Button;
    if (button == null) return;
    switch (button.Name)
    {  // maps the button "Name" (as set in XAML)
      case NAME_NoButton:
        // The checkbox's ForAll flag is OR-ed into Yes or No; Cancel never carries it.
        _dialogAnswer = ConfirmationResult.No | _resultForAll;
        Close();
        break;
      case NAME_YesButton:
        _dialogAnswer = ConfirmationResult.Yes | _resultForAll;
        Close();
        break;
      case NAME_CancelButton:
        _dialogAnswer = ConfirmationResult.Cancel;
        Close();
        break;
    }
    e.Handled = true;
  }

  private void ToggleButton_Click(object sender, RoutedEventArgs e)
  {
    System.Windows.Controls.Primitives.ToggleButton toggleButton = e.OriginalSource as System.Windows.Controls.Primitives.ToggleButton;
    if (toggleButton == null) return;
    // An indeterminate (null) checkbox state counts as unchecked.
    _resultForAll = toggleButton.IsChecked.GetValueOrDefault() ? ConfirmationResult.ForAll : ConfirmationResult.None;
    e.Handled = true;
  }
}
