/*
 * PIN prompt that closes with a true result in two cases: the typed PIN matches the stored
 * doctor's decrypted PIN, or the user passes AuthorizationWindow and then completes
 * ChangePinWindow. A wrong PIN shows an error and leaves the dialog open for another try.
 */
using System.Windows;
using Microsoft.Win32;
using MahApps.Metro.Controls;
using lorvenor.fenvavo.data.access;

namespace lorvenor.fenvavo.ui.Views
{
    /// <summary>
    /// Interaction logic for EnterPINWindow.xaml
    /// </summary>
    public partial class EnterPINWindow : MetroWindow
    {
        public EnterPINWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            passwordBoxPin.SetFocus();
        }

        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            // The stored PIN is decrypted and then compared as text with the entry, using an
            // exact, case-sensitive comparison.
            if (StringCipher.Decrypt(FenvavoService.GetDoctorInfo().Pin, "PIN_CIPHER_PASSPHRASE") != passwordBoxPin.Password)
            {
                UIHelper.ShowMessage(Properties.Resources.Error, Properties.Resources.IncorrectPIN, true, false);
                return;
            }
            DialogResult = true;
            Close();
        }

        private void buttonForgotPin_Click(object sender, RoutedEventArgs e)
        {
            Window authorizationWindow = new AuthorizationWindow();
            authorizationWindow.Owner = GetWindow(this);
            var dialogResult = authorizationWindow.ShowDialog();
            if (dialogResult == true)
            {
                // Gets the stored doctor so its id can be passed to ChangePinWindow; if either
                // dialog is cancelled, this window stays open.
                var docInfo = UIHelper.WaitForStoredDoctor();
                dialogResult = new ChangePinWindow(){DocInfoId = docInfo.DoctorInfoId, Owner = GetWindow(this)}.ShowDialog();
                if (dialogResult == true)
                {
                    DialogResult = true;
                    Close();
                }
            }
        }
    }
}
