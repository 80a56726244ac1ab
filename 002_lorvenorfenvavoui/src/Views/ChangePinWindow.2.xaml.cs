using System;
using System.Windows;
using Microsoft.Win32;
using MahApps.Metro.Controls;
using System.Security.Cryptography;
using lorvenor.fenvavo.data.access;
using lorvenor.fenvavo.data.FenvavoEnums.Fenvavo;

namespace lorvenor.fenvavo.ui.Views
{
    /// <summary>
    /// Interaction logic for ChangePinWindow.xaml
    /// </summary>
    public partial class ChangePinWindow : MetroWindow
    {
        public int DocInfoId { get; set; }

        private Action myPinActionDelegate;

        public ChangePinWindow()
        {
            InitializeComponent();
            DataContext = this;
            passwordBoxPinVerify.PasswordChanged += passwordBoxPin_PasswordChanged;
            passwordBoxNewPin.PasswordChanged += passwordBoxPin_PasswordChanged;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            passwordBoxNewPin.SetFocus();
        }
        private void passwordBoxPin_PasswordChanged(object sender, RoutedEventArgs e)
        {
            textBlockMessage.Visibility = System.Windows.Visibility.Hidden;
        }


        private void buttonOKPIN_Click(object sender, RoutedEventArgs e)
        {
            DoctorInfo currentDoc = FenvavoService.GetDoctorInfo();
            if (currentDoc == null)
            {
                if (passwordBoxNewPin.Password != passwordBoxPinVerify.Password)
                    GoToPinVerificationWarning();
                else
                    if (CheckPin(passwordBoxNewPin.Password))
                        SetPin();
                    else
                        GoToPinLengthWarning();
            }
            else
            {
                if (StringCipher.Decrypt(currentDoc.Pin, "PIN_CIPHER_PASSPHRASE") != passwordBoxOldPin.Password)
                {
                    GoToPinMatchError();
                    return;
                }
                if (passwordBoxNewPin.Password != passwordBoxPinVerify.Password)
                    GoToPinVerificationWarning();
                else
                    if (CheckPin(passwordBoxNewPin.Password))
                        UpdatePin();
                    else
                        GoToPinLengthWarning();
            }
        }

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
        private void SetPin()
        {
            try
            {
                var result = FenvavoService.InsertOrUpdateDoctor(DocInfoId, Status.A, 0, null, null, null
                    , null, StringCipher.Encrypt(passwordBoxNewPin.Password, "PIN_CIPHER_PASSPHRASE"));
                if (result == 1)
                    FinishAdding(null);
            }
            catch (Exception ex)
            {
                UIHelper.ShowMessage(Properties.Resources.TitleErrorChangePin, Properties.Resources.TextErrorChangePin, true, false);
            }
        }

        private void UpdatePin()
        {
            try
            {
                myPinActionDelegate = new Action(() =>
                {
                    FenvavoService.UpdatePin(StringCipher.Encrypt(passwordBoxNewPin.Password, "PIN_CIPHER_PASSPHRASE"));
                });
                myPinActionDelegate.EndInvoke(myPinActionDelegate.BeginInvoke(new AsyncCallback(FinishAdding), null));
                
            }
            catch (Exception ex)
            {
                UIHelper.ShowMessage(Properties.Resources.TitleErrorChangePin, Properties.Resources.TextErrorChangePin, true, false);
            }
        }

        private void FinishAdding(IAsyncResult result)
        {
            ChangeCursor(System.Windows.Input.Cursors.Arrow);

            DialogResult = true;
            Close();
        }

        void ChangeCursor(System.Windows.Input.Cursor cursor)
        {
            Dispatcher.Invoke(new System.Action(() => { this.Cursor = cursor; }));            
        }

       
    }
}
