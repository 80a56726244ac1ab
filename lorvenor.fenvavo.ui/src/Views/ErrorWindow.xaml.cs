/*
 * Plain message window whose Message and Caption properties pass straight through to the text
 * block and the window title, so they can be set before it is shown.
 */
using MahApps.Metro.Controls;
using System.Windows;

namespace lorvenor.fenvavo.ui.Views
{
    /// <summary>
    /// Interaction logic for ErrorWindow.xaml
    /// </summary>
    public partial class ErrorWindow : MetroWindow
    {
        public string Message { get { return textBlockMessage.Text; } set { textBlockMessage.Text = value; } }
        public string Caption { get { return Title; } set { Title = value; } }

        public ErrorWindow()
        {
            InitializeComponent();
        }

        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            // No DialogResult is set, so ShowDialog returns false however the window closes.
            Close();
        }
    }
}
