/*
 * Signs a user in from a login window. The OK handler checks that username and password are
 * non-blank, builds an Authorization from them and calls Login. On a non-null result it tags the
 * returned DoctorInfo with the chosen culture and a fixed PIN value, calls FenvavoService.Setup
 * with the email, and replaces the stored doctor record on a BackgroundWorker while a
 * LoadingWindow is shown. The language combo box drives both the Culture property and live
 * relabelling of the window, and Window_Loaded preselects it from the system culture, which
 * triggers that relabelling once at startup.
 */
using MahApps.Metro.Controls;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using lorvenor.fenvavo.data.access;


namespace lorvenor.fenvavo.ui.Views
{
    /// <summary>
    /// Interaction logic for AuthorizationWindow.xaml
    /// </summary>
    public partial class AuthorizationWindow : MetroWindow
    {
        /// <summary>
        /// Maps the selected combo item to a culture name: content "English" gives "en-US", any
        /// other content gives "ru-RU", and no selection gives an empty string.
        /// </summary>
        public string Culture
        {
            get
            {
                if (comboBoxLanguage.SelectedItem == null) return "";
                return ((comboBoxLanguage.SelectedItem as ComboBoxItem).Content.ToString() == "English") ? "en-US" : "ru-RU";
            }
        }

        public AuthorizationWindow()
        {
            InitializeComponent();
        }

        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            // The blank checks use trimmed text, so whitespace-only input is rejected, yet the
            // untrimmed values are what get passed to Login.
            if (string.IsNullOrEmpty(textBoxUsername.Text.Trim()))
            {
                UIHelper.ShowMessage(Properties.Resources.Error, Properties.Resources.EmptyUsernameError, true, false);
                return;
            }

            if (string.IsNullOrEmpty(passwordBox.Password.Trim()))
            {
                UIHelper.ShowMessage(Properties.Resources.Error, Properties.Resources.EmptyPasswordError, true, false);
                return;
            }

            Authorization authorization = new Authorization();
            authorization.Email = textBoxUsername.Text;
            authorization.Password = passwordBox.Password;

            // A null result ends the handler with this window still open so the user can retry,
            // and no message is shown by this code.
            DoctorInfo doctorInfo = authorization.Login();
            if (doctorInfo == null) return;

            doctorInfo.Culture = Culture;
            doctorInfo.Pin = "000";
            // Setup runs on the UI thread before the worker starts, so it completes before the
            // clear-and-insert below begins.
            FenvavoService.Setup(doctorInfo.Email);

            // Existing doctor info is cleared before the new record is inserted, so the two calls
            // must stay in this order.
            Action setup = new Action(() =>
            {
                FenvavoService.ClearDoctorInfo();
                FenvavoService.InsertDoctorInfo(doctorInfo);
            });

            LoadingWindow window = new LoadingWindow();
            window.Show();

            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(delegate(object ws, DoWorkEventArgs we)
            {
                setup();
            });
            bw.RunWorkerCompleted += (delegate(object ws, RunWorkerCompletedEventArgs we)
            {
                if (we.Error != null)
                    UIHelper.ShowMessage(Properties.Resources.Error, we.Error.Message, true, false);
                // The loading window is hidden only once the worker has finished storing the
                // profile, or has failed to.
                window.Hide();
            });
            bw.RunWorkerAsync();

            // The dialog closes right after the worker starts, so the caller resumes while the
            // profile may still be being stored, and only the loading window follows completion.
            this.DialogResult = true;
            this.Close();
        }

        private void comboBoxLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (comboBoxLanguage.SelectedValue == null) return;
            if (comboBoxLanguage.IsDropDownOpen)
            {
                comboBoxLanguage.IsDropDownOpen = false;
            }

            // Uses the same mapping as Culture, so "English" gives "en-US" and anything else gives
            // "ru-RU". RefreshLocalization runs after SetCulture and rereads every caption from
            // Properties.Resources.
            string language = (e.AddedItems[0] as ComboBoxItem).Content as string;
            string culture = null;
            if (language == "English")
            {
                culture = "en-US";
            }
            else
            {
                culture = "ru-RU";
            }
            UIHelper.SetCulture(culture);
            RefreshLocalization();
        }

        /// <summary>
        /// Reassigns every visible caption and both watermarks, because text set when the window
        /// loaded does not update on its own when the culture changes.
        /// </summary>
        private void RefreshLocalization()
        {
            this.Title = Properties.Resources.UserAuthorization;
            labelUsername.Content = Properties.Resources.Username;
            labelPassword.Content = Properties.Resources.Password;
            labelSelectLanguage.Content = Properties.Resources.SelectLanguage;
            buttonRegister.Content = Properties.Resources.Register;
            textBoxUsername.SetValue(TextBoxHelper.WatermarkProperty, Properties.Resources.Username);
            passwordBox.SetValue(TextBoxHelper.WatermarkProperty, Properties.Resources.Password);
            buttonOK.Content = Properties.Resources.EnterButton;
            buttonCancel.Content = Properties.Resources.Cancel;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Setting SelectedIndex raises SelectionChanged, which applies the culture and
            // relabels the window. For example, a system culture of ru-RU selects index 1, while
            // de-DE or en-GB fall back to index 0.
            if (System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName == "ru")
            {
                comboBoxLanguage.SelectedIndex = 1;
            }
            else
            {
                comboBoxLanguage.SelectedIndex = 0;
            }
        }

        private void buttonRegister_Click(object sender, RoutedEventArgs e)
        {
            // Opens the registration page with the shell's default handler and marks the click as
            // handled.
            Process.Start(new ProcessStartInfo("https://registration.example/"));
            e.Handled = true;
        }
    }
}
