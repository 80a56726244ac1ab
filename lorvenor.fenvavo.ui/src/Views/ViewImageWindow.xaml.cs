using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using MahApps.Metro.Controls;
using lorvenor.fenvavo.ui.Models;

namespace lorvenor.fenvavo.ui.Views
{
    /// <summary>
    /// Shows one photo at full size and steps through the list with the buttons or the arrow
    /// keys.
    /// </summary>
    public partial class ViewImageWindow : MetroWindow
    {
        /// <summary>
        /// The photo shown first.
        /// </summary>
        public string ImageLeftPath { get; set; }

        /// <summary>
        /// The photos in the order they are stepped through.
        /// </summary>
        public List<ImageInfo> ImageList { get; set; }

        public ViewImageWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            imageBrowser.ShowImage(ImageList, ImageLeftPath);
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Left)
            {
                imageBrowser.Step(-1);
                e.Handled = true;
            }
            else if (e.Key == Key.Right)
            {
                imageBrowser.Step(1);
                e.Handled = true;
            }
        }
    }
}
