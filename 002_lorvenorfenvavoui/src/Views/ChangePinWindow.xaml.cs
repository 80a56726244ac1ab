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
        }

        /// <summary>
        /// IsResetPIN must be set before the window loads. When it is false, the current-PIN field
        /// is hidden and never checked, and the title switches to the set-PIN text.
        /// </summary>
        void ChangePinWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (!IsResetPIN)
            {
                currentPIN.Visibility = Visibility.Collapsed;
                this.Title = Properties.Resources.SetPin;
            }
        }

        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {

            // Any blank field ends the click without a message.
            if ((IsResetPIN && string.IsNullOrWhiteSpace(currentPassword.Password))
                || string.IsNullOrWhiteSpace(passwordBoxPin2.Password)
                || string.IsNullOrWhiteSpace(passwordBoxPin.Password))
                return;

            // The entered current PIN must equal the decrypted stored PIN exactly.
            if (IsResetPIN && StringCipher.Decrypt(FenvavoService.GetDoctorInfo().Pin, "PIN_CIPHER_PASSPHRASE") != currentPassword.Password)
            {
                UIHelper.ShowMessage(Properties.Resources.Error, Properties.Resources.IncorrectPIN, true, false);
                return;
            }

            if (passwordBoxPin.Password != passwordBoxPin2.Password)
            {
                UIHelper.ShowMessage(Properties.Resources.Error, Properties.Resources.PinNotMach, true, false);
                return;
            }

            var d = FenvavoService.GetDoctorInfo();
            d.Pin = StringCipher.Encrypt(passwordBoxPin.Password, "PIN_CIPHER_PASSPHRASE");
            FenvavoService.SetPin(d);

            DialogResult = true;
            this.Close();
        }
    }
}
