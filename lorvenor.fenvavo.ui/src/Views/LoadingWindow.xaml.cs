/*
 * Shows a loading window that stays above other windows.
 */
using System.Windows;
using System.Windows.Controls;

namespace lorvenor.fenvavo.ui.Views
{
    /// <summary>
    /// Interaction logic for LoadingWindow.xaml
    /// </summary>
    public partial class LoadingWindow : Window
    {
        public LoadingWindow()
        {
            InitializeComponent();
            // Set after InitializeComponent so any Topmost value in the markup is overridden.
            Topmost = true;
        }
    }
}
