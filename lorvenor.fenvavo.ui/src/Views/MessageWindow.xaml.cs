/*
 * A yes/no/cancel dialog whose Message and Caption pass straight through to the text block and
 * window title. The caller reads DialogResult for yes (true) or no (false), and reads Canceled for
 * the cancel button or for a close that gave no answer.
 */
using System.Windows;

namespace lorvenor.fenvavo.ui.Views
{
    /// <summary>
    /// Interaction logic for MessageWindow.xaml
    /// </summary>
    public partial class MessageWindow
    {
        public bool Canceled { get; set; }
        public string Message { get { return textBlockMessage.Text; } set { textBlockMessage.Text = value; } }
        public string Caption { get { return Title; } set { Title = value; } }

        public MessageWindow()
        {
            InitializeComponent();
        }

        private void buttonYes_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void buttonNo_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = null;
            Canceled = true;
            Close();
        }

        /// <summary>
        /// Any close that leaves DialogResult unset, such as the title-bar close button, counts as
        /// a cancel.
        /// </summary>
        private void MetroWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!DialogResult.HasValue)
            {
                Canceled = true;
            }
        }
    }

}
