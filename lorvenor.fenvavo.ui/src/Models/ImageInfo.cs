using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace lorvenor.fenvavo.ui.Models
{
    /// <summary>
    /// A patient photo as the views and the viewer windows use it. Order is its position in the
    /// list the viewer pages through.
    /// </summary>
    public class ImageInfo
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string ThumbnailPath { get; set; }

        public string OriginalImagePath { get; set; }

        /// <summary>
        /// An already loaded thumbnail, or null when it is still to be read from ThumbnailPath.
        /// </summary>
        public BitmapImage Image { get; set; }

        public DateTime TakenDate { get; set; }

        public DateTime? OnlyDate { get; set; }

        public int? Month { get; set; }

        public int? Year { get; set; }

        public int Order { get; set; }

        public string Comment { get; set; }

        public List<string> Tags { get; set; }
    }
}
