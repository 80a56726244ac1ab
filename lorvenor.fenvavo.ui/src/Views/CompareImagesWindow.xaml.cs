using System.Collections.Generic;
using System.Windows;
using MahApps.Metro.Controls;
using lorvenor.fenvavo.ui.Models;

namespace lorvenor.fenvavo.ui.Views
{
    /// <summary>
    /// Shows two photos side by side; each side steps through the list on its own.
    /// </summary>
    public partial class CompareImagesWindow : MetroWindow
    {
        public string ImageLeftPath { get; set; }

        public string ImageRightPath { get; set; }

        /// <summary>
        /// The photos both sides step through.
        /// </summary>
        public List<ImageInfo> ImageList { get; set; }

        public CompareImagesWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            leftBrowser.ShowImage(ImageList, ImageLeftPath);
            rightBrowser.ShowImage(ImageList, ImageRightPath);
        }
    }
}
