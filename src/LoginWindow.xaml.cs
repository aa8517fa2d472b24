/*
 * Dialog that collects login credentials and passes them, with the two checkbox choices, to the
 * application's Login method. When the DentalCad credential checkbox is checked, the domain, name
 * and password fields are disabled and the empty-field check is skipped. Success sets DialogResult
 * to true and closes; failure names the default domain, clears the password and keeps the dialog
 * open; Cancel logs out and returns false.
 */
using DentalShareUtils;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Security.Principal;

namespace DentalShareDownload
{
    public partial class LoginWindow : Window
    {
        private readonly App theApp ;

        public LoginWindow()
        {
            theApp = (App)Application.Current;

            InitializeComponent();

            // Initial field states follow the app setting; cbxUseDentalCadCred_Click keeps them in
            // step afterwards.
            cbxUseDentalCadCred.IsChecked = theApp.UseDentalCadCred ;

            txtLoginDomain.IsEnabled = !theApp.UseDentalCadCred;
            txtLoginName.IsEnabled = !theApp.UseDentalCadCred;
            pwdBox.IsEnabled = !theApp.UseDentalCadCred;

            // The name is prefilled with the current recipient and selected, so typing replaces
            // it.
            txtLoginName.Text = theApp.AppStatus.Recipient;
            txtLoginName.SelectAll();
            txtLoginName.Focus();
        }

        private void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            // A null checkbox state counts as unchecked, so name and password are required unless
            // the box is checked.
            if (!(cbxUseDentalCadCred.IsChecked ?? false)  &&
                (string.IsNullOrEmpty(txtLoginName.Text) || string.IsNullOrEmpty(pwdBox.Password)))
            {
                infoText.Content = "Please enter login name and password for login!";
                return;
            }
         
            // The previous override is restored in finally, so the wait cursor does not stay on if
            // Login throws.
            Cursor oldCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                if (theApp.Login(txtLoginName.Text, pwdBox.Password , cbxUseDentalCadCred.IsChecked ?? false, cbxSavePassword.IsChecked ?? false))
                {
                    DialogResult = true;
                    Close();
                }
                else
                {
                    string domain = DentalShareSettingsUtil.Instance.DefaultUserDomain;
                    infoText.Content = "Login for group  '" + domain + "'  failed!  Please try again!";
                    pwdBox.Clear();
                    pwdBox.Focus();
                }
            }
            finally
            {
                Mouse.OverrideCursor = oldCursor;
            }


        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            theApp.Logout(false);

            // When the dialog is shown with ShowDialog, setting DialogResult closes it, so no
            // Close call is needed.
            DialogResult = false;
        }

        private void cbxUseDentalCadCred_Click(object sender, RoutedEventArgs e)
        {

            txtLoginDomain.IsEnabled = !(cbxUseDentalCadCred.IsChecked ?? false);
            txtLoginName.IsEnabled = !(cbxUseDentalCadCred.IsChecked ?? false);
            pwdBox.IsEnabled = !(cbxUseDentalCadCred.IsChecked ?? false);
        }
    }
}
