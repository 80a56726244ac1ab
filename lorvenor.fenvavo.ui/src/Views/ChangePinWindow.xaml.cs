/*
 * Sets or changes a PIN, showing the current-PIN field only when IsResetPIN is true, so callers
 * must set that flag before the window loads. On OK the entries pass through a fixed order of
 * checks. The new PIN is then encrypted with StringCipher and saved through FenvavoService.SetPin,
 * and editing any password box hides the last warning.
 */
using MahApps.Metro.Controls;
using System;
using System.Windows;
using System.Windows.Controls;
using lorvenor.fenvavo.data.access;

namespace lorvenor.fenvavo.ui.Views
{
    public partial class ChangePinWindow : MetroWindow
    {
        public String DocInfoId
        {
            get;
            set;
        }
        public bool IsResetPIN
        {
            get;
            set;
        }
        public ChangePinWindow()
        {
            InitializeComponent();

            this.Loaded += ChangePinWindow_Loaded;
            // One handler serves all three boxes, hiding the warning as soon as any entry is
            // edited.
            currentPassword.PasswordChanged += passwordBoxPin_PasswordChanged;
            passwordBoxPin.PasswordChanged += passwordBoxPin_PasswordChanged;
            passwordBoxPinRepeat.PasswordChanged += passwordBoxPin_PasswordChanged;
        }

        void ChangePinWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Outside reset mode the current-PIN row is collapsed and the title switches to the
            // set-PIN text.
            if (!IsResetPIN)
            {
                currentPIN.Visibility = Visibility.Collapsed;
                this.Title = Properties.Resources.SetPin;
            }
            passwordBoxPin.SetFocus();
        }

        private void passwordBoxPin_PasswordChanged(object sender, RoutedEventArgs e)
        {
            textBlockMessage.Visibility = System.Windows.Visibility.Hidden;
        }

        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {

            // A blank field simply returns, without closing the window or showing a message. The
            // current PIN is required only in reset mode.
            if ((IsResetPIN && string.IsNullOrWhiteSpace(currentPassword.Password))
                || string.IsNullOrWhiteSpace(passwordBoxPinRepeat.Password)
                || string.IsNullOrWhiteSpace(passwordBoxPin.Password))
                return;

            // The stored PIN is decrypted with the same passphrase used for encryption below and
            // compared with the typed entry as plain strings.
            if (IsResetPIN && StringCipher.Decrypt(FenvavoService.GetDoctorInfo().Pin, "PIN_CIPHER_PASSPHRASE") != currentPassword.Password)
            {
                GoToPinMatchError();
                return;
            }

            if (passwordBoxPin.Password != passwordBoxPinRepeat.Password)
            {
                GoToPinVerificationWarning();
                return;
            }

            // Length is checked last, so a mismatch warning takes priority over a length warning.
            if (!CheckPin(passwordBoxPin.Password))
            {
                GoToPinLengthWarning();
                return;
            }

            // The record is fetched again, and only its Pin field is replaced before SetPin saves
            // it.
            var doctorInfo = FenvavoService.GetDoctorInfo();
            doctorInfo.Pin = StringCipher.Encrypt(passwordBoxPin.Password, "PIN_CIPHER_PASSPHRASE");
            FenvavoService.SetPin(doctorInfo);

            DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Counts characters rather than digits: "1234" and "abcdef" pass, while "123" and
        /// "1234567" fail.
        /// </summary>
        private bool CheckPin(string pin)
        {
            return pin.Length >= 4 && pin.Length <= 6;
        }

        private void GoToPinVerificationWarning()
        {
            this.textBlockMessage.Text = Properties.Resources.TextWarningPINs;
            this.textBlockMessage.Visibility = Visibility.Visible;
        }

        private void GoToPinLengthWarning()
        {
            this.textBlockMessage.Text = Properties.Resources.TextWarningPINLength;
            this.textBlockMessage.Visibility = Visibility.Visible;
        }

        private void GoToPinMatchError()
        {
            this.textBlockMessage.Text = Properties.Resources.ErrorIncorrectOldPin;
            this.textBlockMessage.Visibility = Visibility.Visible;
        }
    }
}
