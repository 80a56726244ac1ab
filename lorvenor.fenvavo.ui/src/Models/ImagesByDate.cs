using System.Collections.ObjectModel;
using System.ComponentModel;

namespace lorvenor.fenvavo.ui.Models
{
    /// <summary>
    /// A date header with its thumbnails. ImageCount is set again after images are deleted from
    /// the group, so it notifies the bound header.
    /// </summary>
    public class ImagesByDate : INotifyPropertyChanged
    {
        private int _imageCount;

        public string Date { get; set; }

        public int ImageCount
        {
            get { return _imageCount; }
            set
            {
                _imageCount = value;
                OnPropertyChanged("ImageCount");
            }
        }

        public ObservableCollection<ImageParam> ImageList { get; set; }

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
