/*
 * Pages through a fixed, ordered list of help sections, showing each one's text and picture. Each
 * section name is used as a resource-string key and as the file name of a PNG picked by the
 * current UI language. Changing Index reloads both, and the HelpText and HelpImage setters raise
 * PropertyChanged so bound controls refresh. Previous and next buttons go through TrySetIndex,
 * which ignores moves past either end. Dismissing calls FenvavoService.DismissHelp before closing
 * the window.
 */
using MahApps.Metro.Controls;
using System.Linq;
using System.Windows.Media.Imaging;
using lorvenor.fenvavo.data.access;
using System.ComponentModel;
using System.Windows;
using System.Globalization;
using lorvenor.fenvavo.ui.Properties;
using System.Resources;

namespace lorvenor.fenvavo.ui.Views
{
    /// <summary>
    /// Interaction logic for HelpWindow.xaml
    /// </summary>
    public partial class HelpWindow : MetroWindow, INotifyPropertyChanged
    {

        private string _helpText;
        private BitmapSource _helpImage;

        public BitmapSource HelpImage
        {
            get { return _helpImage; }
            set
            {
                _helpImage = value;
                OnPropertyChanged("HelpImage");
            }
        }

        public string HelpText
        {
            get { return _helpText; }
            set
            {
                _helpText = value;
                OnPropertyChanged("HelpText");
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

        private int _index;
        /// <summary>
        /// The setter reloads text and image on every assignment, even when the value is unchanged,
        /// so all writes should go through TrySetIndex to stay in range.
        /// </summary>
        private int Index
        {
            get { return _index; }
            set
            {
                _index = value;
                SetHelpByIndex();
            }
        }

        /// <summary>
        /// Array order is page order; each entry is both the resource key and the image file name.
        /// </summary>
        string[] HelpSections = new[]
        {
            "AddPatientHelp",
            "PatientHistoryHelp",
            "PatientPhotosHelp",
            "TagsAndCommentsHelp",
            "CompareHelp",
        };

        public HelpWindow()
        {
            InitializeComponent();
            // Assigning Index after InitializeComponent loads the first section.
            Index = 0;
        }

        private void SetHelpByIndex()
        {
            // A new ResourceManager is built on each page change, and GetString resolves the key
            // for the current UI culture.
            ResourceManager resourceManager = new ResourceManager(typeof(Resources));

            string key = HelpSections[Index];
            HelpText = resourceManager.GetString(key);
            // With UI culture "de-DE" and key "CompareHelp", the pack URI ends in
            // Images/Help/de/CompareHelp.png.
            string imageFile = string.Format("pack://application:,,,/lorvenor.fenvavo.ui;component/Images/Help/{0}/{1}.png", CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, key);
            HelpImage = FileService.GetImage(imageFile);
        }

        private void buttonNext_Click(object sender, RoutedEventArgs e)
        {
            TrySetIndex(Index + 1);
        }

        private void buttonPrev_Click(object sender, RoutedEventArgs e)
        {
            TrySetIndex(Index - 1);
        }

        public void TrySetIndex(int suggestedValue)
        {
            // With five sections, 5 and -1 are rejected, so Next on the last page and Prev on the
            // first do nothing.
            if (suggestedValue >= 0 && suggestedValue < HelpSections.Count())
            {
                Index = suggestedValue;
            }
        }
        private void dismissHelp_Click(object sender, RoutedEventArgs e)
        {
            FenvavoService.DismissHelp();
            this.Close();
        }
    }
}
