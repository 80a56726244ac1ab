/*
 * Shows the image at SourceImagePath with a cropping adorner over it and hands back the bitmap
 * that the adorner's BpsCrop produces. On load, the image is decoded, the window is sized around
 * it, and the adorner is attached using either the rectangle saved in CroppingRectangeCoordinates
 * or a default one. Each crop change or window resize rewrites CroppingRectangeCoordinates as
 * left|top|width|height, so a caller can reopen the window at the same rectangle. Save stores the
 * crop in CroppedImage and closes with a true result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using MahApps.Metro.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using lorvenor.fenvavo.data.access;
using lorvenor.fenvavo.ui.UserControls;
using System.Windows.Documents;

namespace lorvenor.fenvavo.ui.Views
{
    /// <summary>
    /// Interaction logic for CropperWindow.xaml
    /// </summary>
    public partial class CropperWindow : MetroWindow
    {
        private CroppingAdorner _clp;
        private FrameworkElement _felCur;
        private Brush _brOriginal;


        /// <summary>
        /// Pipe-separated left, top, width and height, e.g. 10|20|250|250; it is read when the
        /// adorner is attached and rewritten on every refresh.
        /// </summary>
        public string CroppingRectangeCoordinates { get; set; }

        public string SourceImagePath { get; set; }

        public BitmapSource SourceImage { get; set; }
        
        public BitmapSource CroppedImage { get; set; }

        public CropperWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only called when _felCur is set, so _clp is the adorner that was added to that element's
        /// layer.
        /// </summary>
        private void RemoveCropFromCur()
        {
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(_felCur);
            layer.Remove(_clp);
        }

        private void AddCropToElement(FrameworkElement fel)
        {
            // Keeps a single adorner by removing any adorner already on an element before the new
            // one is added.
            if (_felCur != null)
                RemoveCropFromCur();

            // Add adorner.
            Rect rectTmp;

            if (!string.IsNullOrWhiteSpace(CroppingRectangeCoordinates))
            {
                // Empty parts are dropped, so 10||20|30|40 still yields four values; fewer than
                // four parts, or a part that double.Parse rejects, throws here.
                var items = CroppingRectangeCoordinates.Split(new[] { "|" }, StringSplitOptions.RemoveEmptyEntries).Select(coordinate => double.Parse(coordinate)).ToList();

                rectTmp = new Rect(items[0], items[1], items[2], items[3]);
            }
            else
            {
                // The default rectangle starts 20% in from the top-left corner, e.g. at (80, 60)
                // for a 400x300 image, and is always 250x250 whatever the element's size.
                rectTmp = new Rect(fel.ActualWidth*0.2, fel.ActualHeight*0.2, 250, 250);
            }
            
            AdornerLayer aly = AdornerLayer.GetAdornerLayer(fel);
            _clp = new CroppingAdorner(fel, rectTmp);
            aly.Add(_clp);
            // Subscribed after the adorner is added, so every later move or resize of the crop
            // goes through RefreshCropImage.
            _clp.CropChanged += CropChanged;

            // Keep track of which element has the adorner
            // so it can be removed later.
            _felCur = fel;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var bitmap = FileService.LoadImage(File.ReadAllBytes(SourceImagePath));
            imgSource.Source = bitmap;
            // Forces layout so that ActualWidth and ActualHeight reflect the new bitmap before
            // they size the window and place the default rectangle.
            imgSource.UpdateLayout();

            // Adds room around the image: a 600x400 image gives a 640x500 window.
            Height = imgSource.ActualHeight + 100;
            Width = imgSource.ActualWidth + 40;
            AddCropToElement(imgSource);
            // Saved so that choosing red can restore the adorner's own fill after grey has
            // replaced it.
            _brOriginal = _clp.Fill;

            // Writes the starting rectangle back to CroppingRectangeCoordinates even if the user
            // never moves it.
            RefreshCropImage();
        }

        private void RefreshCropImage()
        {
            // _clp stays null until Window_Loaded attaches the adorner, and this method is also
            // reached from SizeChanged, so earlier refreshes are skipped.
            if (_clp != null)
            {
                var rect = _clp.ClippingRectangle;

                CroppingRectangeCoordinates = string.Join("|", rect.Left, rect.Top, rect.Width, rect.Height);
                // The returned value is not kept here; Save calls BpsCrop again to get the image
                // it returns.
                _clp.BpsCrop();
            }
        }

        private void CropChanged(object sender, RoutedEventArgs rea)
        {
            RefreshCropImage();
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            RefreshCropImage();
        }

        // Used to set the fill of the adorner.
        private void SetClipColorRed()
        {
            if (_clp != null)
            {
                _clp.Fill = _brOriginal;
            }
        }

        // Used to set the fill of the adorner.
        private void SetClipColorGrey()
        {
            if (_clp != null)
            {
                Color c = Colors.Black;
                // An alpha of 110 out of 255 makes the black fill about 43% opaque.
                c.A = 110;
                _clp.Fill = new SolidColorBrush(c);
            }
        }
        private void Red_Checked(object sender, RoutedEventArgs e)
        {
            SetClipColorRed();
        }

        private void Grey_Checked(object sender, RoutedEventArgs e)
        {
            SetClipColorGrey();
        }
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closing without setting DialogResult makes ShowDialog return false and leaves
            // CroppedImage unset.
            Close();
        }

        private void buttonSave_Click(object sender, RoutedEventArgs e)
        {
            // Crops with the rectangle as it stands when the button is clicked; the caller reads
            // CroppedImage and CroppingRectangeCoordinates after ShowDialog returns true.
            CroppedImage = _clp.BpsCrop();
            DialogResult = true;
        }
    }
}
