/*
 * Shows a label and progress bar, refreshed together by assigning a ProgressParam to the
 * write-only Params property.
 */
using System.Windows;
using lorvenor.fenvavo.ui.Models;

namespace lorvenor.fenvavo.ui.Views
{
    /// <summary>
    /// Interaction logic for ProgressWindow.xaml
    /// </summary>
    public partial class ProgressWindow : Window
    {
        public ProgressParam Params
        {
            set
            {
                labelProgress.Content = value.Text;
                // Maximum precedes Value so WPF clamps Current against the new Count, not the old
                // one.
                mainProgressBar.Maximum = value.Count;
                mainProgressBar.Value = value.Current;
            }
        }

        public ProgressWindow()
        {
            InitializeComponent();
        }
    }
}
