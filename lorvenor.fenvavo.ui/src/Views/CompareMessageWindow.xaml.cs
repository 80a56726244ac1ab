/*
 * Modal dialog that asks whether to clear everything or keep it. Either button closes it with a
 * true result and records the choice in ClearAll.
 */
using System;
using System.Windows;
using Microsoft.Win32;
using MahApps.Metro.Controls;
using System.Windows.Controls;

namespace lorvenor.fenvavo.ui.Views
{
    /// <summary>
    /// Interaction logic for CompareMessageWindow.xaml
    /// </summary>
    public partial class CompareMessageWindow : MetroWindow
    {
      

        /// <summary>
        /// Read by the caller after ShowDialog returns true; closing the window any other way
        /// leaves it at its default of false.
        /// </summary>
        public Boolean ClearAll { get; set; }

        public CompareMessageWindow()
        {
            InitializeComponent();
        }

       

        private void buttonClearAll_Click(object sender, RoutedEventArgs e)
        {
            ClearAll = true;
            DialogResult = true;
        }

        private void buttonMaintain_Click(object sender, RoutedEventArgs e)
        {
            ClearAll = false;
            DialogResult = true;
        }
    }
}
