/*
 * Confirmation window that shows a message, takes a Yes, No or Cancel answer and can offer a
 * checkbox for applying the answer to all files. The checkbox handler records a scope, and the
 * button handler combines that scope with the chosen answer and closes the window. The caller then
 * reads Answer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Controls.Primitives;

namespace DentalShareDownload
{
    public partial class ConfirmationRequest : Window, System.Windows.Markup.IComponentConnector
    {
		/// <summary>
		/// Each button constant must equal that control's Name, since Button_Click picks the answer
		/// by comparing button.Name.
		/// </summary>
		private const string NAME_CancelButton =  "CancelButton";
		private const string NAME_NoButton =      "NoButton";
		private const string NAME_YesButton =     "YesButton";
		private const string NAME_ForAllCheckBox =  "ForAllCheckBox";

    	private ConfirmationResult _dialogAnswer;
		private ConfirmationResult _resultForAll;

        public ConfirmationRequest(string messageText, string caption, string forAllText)
        {
			this.InitializeComponent(); 
			this.Title = caption;
			MessageText.Text = messageText;
			ForAllCheckBox.Content = forAllText;
			// Null or empty forAllText hides the checkbox, which leaves _resultForAll at its
			// default value.
			ForAllCheckBox.Visibility = string.IsNullOrEmpty(forAllText) ? Visibility.Collapsed : Visibility.Visible;
        }

		public ConfirmationResult Answer
    	{
			get { return _dialogAnswer; }
    	}

    	private void Button_Click(object sender, RoutedEventArgs e)
        {
        	var button = e.OriginalSource as Button;
			if (button == null)
				return;

			switch (button.Name)
			{
				case NAME_NoButton:
                    _dialogAnswer = ConfirmationResult.No | _resultForAll;
					Close();
					break;
				case NAME_YesButton:
                    _dialogAnswer =  ConfirmationResult.Yes | _resultForAll;
					Close();
					break;
				case NAME_CancelButton:
                    // Cancel ignores the checkbox scope.
                    _dialogAnswer = ConfirmationResult.Cancel;
					Close();
					break;
			}

            e.Handled = true;
        }

		private void ToggleButton_Click(object sender, RoutedEventArgs e)
		{
			var button = e.OriginalSource as ToggleButton;
			if (button == null)
				return;

			_resultForAll = (button.IsChecked == true) ? ConfirmationResult.AllFiles : ConfirmationResult.ThisFile;

			e.Handled = true;
		}
    }
}
