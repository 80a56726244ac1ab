using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace lorvenor.fenvavo.ui.Views
{
    /// <summary>
    /// Password box for PINs that takes digits only, typed or pasted. PasswordBox is sealed, so
    /// this control holds one and passes its password and changes on.
    /// </summary>
    public class NumericPasswordBox : UserControl
    {
        private readonly PasswordBox _passwordBox;

        /// <summary>
        /// Raised after every change of the password, with this control as the sender.
        /// </summary>
        public event RoutedEventHandler PasswordChanged;

        public string Password
        {
            get { return _passwordBox.Password; }
        }

        public NumericPasswordBox()
        {
            _passwordBox = new PasswordBox();
            _passwordBox.PreviewTextInput += passwordBox_PreviewTextInput;
            _passwordBox.PreviewKeyDown += passwordBox_PreviewKeyDown;
            _passwordBox.PasswordChanged += passwordBox_PasswordChanged;
            DataObject.AddPastingHandler(_passwordBox, passwordBox_Pasting);
            Content = _passwordBox;
        }

        /// <summary>
        /// Moves the keyboard focus into the inner password box.
        /// </summary>
        public void SetFocus()
        {
            _passwordBox.Focus();
            Keyboard.Focus(_passwordBox);
        }

        private static bool IsDigits(string text)
        {
            return !string.IsNullOrEmpty(text) && text.All(c => c >= '0' && c <= '9');
        }

        private void passwordBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsDigits(e.Text);
        }

        /// <summary>
        /// Space raises no text input, so it is refused here.
        /// </summary>
        private void passwordBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// A paste goes through only when the pasted text is all digits.
        /// </summary>
        private void passwordBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            var text = e.DataObject.GetDataPresent(DataFormats.UnicodeText) ? e.DataObject.GetData(DataFormats.UnicodeText) as string : null;
            if (!IsDigits(text))
            {
                e.CancelCommand();
            }
        }

        private void passwordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (PasswordChanged != null)
            {
                PasswordChanged(this, e);
            }
        }
    }
}
