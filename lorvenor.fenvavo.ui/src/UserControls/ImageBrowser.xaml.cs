using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using lorvenor.fenvavo.data.access;
using lorvenor.fenvavo.ui.Models;

namespace lorvenor.fenvavo.ui.UserControls
{
    /// <summary>
    /// One photo at full size with its date and comment, and previous and next buttons that step
    /// through the list it came from. The view and compare windows are made of it.
    /// </summary>
    public partial class ImageBrowser : UserControl
    {
        private List<ImageInfo> _imageList = new List<ImageInfo>();
        private int _index;

        public ImageBrowser()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the photo with this path; the list gives the photos before and after it.
        /// </summary>
        public void ShowImage(List<ImageInfo> imageList, string imagePath)
        {
            _imageList = imageList ?? new List<ImageInfo>();
            _index = Math.Max(0, _imageList.FindIndex(item => item.OriginalImagePath == imagePath));
            ShowCurrent();
        }

        /// <summary>
        /// Moves by offset through the list; a step past either end does nothing.
        /// </summary>
        public void Step(int offset)
        {
            if (_index + offset >= 0 && _index + offset < _imageList.Count)
            {
                _index += offset;
                ShowCurrent();
            }
        }

        private void ShowCurrent()
        {
            buttonPrevious.IsEnabled = _index > 0;
            buttonNext.IsEnabled = _index < _imageList.Count - 1;
            if (_index >= _imageList.Count)
            {
                return;
            }

            var current = _imageList[_index];
            image.Source = FileService.GetImage(current.OriginalImagePath);
            textInfo.Text = string.Format("{0}  {1}", FileService.GetDateString(current.TakenDate), current.Comment);
        }

        private void buttonPrevious_Click(object sender, RoutedEventArgs e)
        {
            Step(-1);
        }

        private void buttonNext_Click(object sender, RoutedEventArgs e)
        {
            Step(1);
        }
    }
}
