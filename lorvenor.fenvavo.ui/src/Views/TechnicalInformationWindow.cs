/*
 * Window with no behaviour of its own; its content comes from the XAML loaded by
 * InitializeComponent.
 */
using MahApps.Metro.Controls;
using System.Windows;

namespace lorvenor.fenvavo.ui.Views
{
    public partial class TechnicalInformationWindow : MetroWindow
    {
        public TechnicalInformationWindow()
        {
            InitializeComponent();
        }
    }
}
