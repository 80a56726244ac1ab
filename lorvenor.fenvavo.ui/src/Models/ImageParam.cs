using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media.Imaging;

namespace lorvenor.fenvavo.ui.Models
{
    /// <summary>
    /// A thumbnail in a date group. Source is loaded lazily once the thumbnail scrolls into view,
    /// so it, the selection and the visibility flag notify the bound item when they change.
    /// </summary>
    public class ImageParam : INotifyPropertyChanged
    {
        private BitmapImage _source;
        private bool _isSelected;
        private bool _isUserVisible;

        public int Id { get; set; }

        public int Height { get; set; }

        public int Width { get; set; }

        public BitmapImage Source
        {
            get { return _source; }
            set
            {
                _source = value;
                OnPropertyChanged("Source");
            }
        }

        public string Path { get; set; }

        public string ThumbnailPath { get; set; }

        public List<string> Tags { get; set; }

        public string Comment { get; set; }

        public DateTime TakenDate { get; set; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        public bool IsUserVisible
        {
            get { return _isUserVisible; }
            set
            {
                _isUserVisible = value;
                OnPropertyChanged("IsUserVisible");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
