/*
 * Asks the user what to do when a file being copied already exists at the destination, and stores
 * the answer in ReplaceFile. DoForAll tells whether to apply that answer to the remaining files.
 * Each button sets one FileReplaceType value and closes the window. When both paths are given,
 * thumbnails of the two images appear side by side for comparison.
 */
using System.Windows;
using System.Threading;
using System;

namespace lorvenor.fenvavo.ui.Views
{
    using data = lorvenor.fenvavo.data.access;

    /// <summary>
    /// Interaction logic for ReplaceQuestionWindow.xaml
    /// </summary>
    public partial class ReplaceQuestionWindow
    {
        public string SourceFile { get; set; }

        public string DestinationFile { get; set; }
        public string Message { get { return textBlockMessage.Text; } set { textBlockMessage.Text = value; } }
        public string Caption { get { return Title; } set { Title = value; } }

        public data.FileReplaceType ReplaceFile { get; set; }

        /// <summary>
        /// An unchecked or indeterminate (null) checkbox reads as false.
        /// </summary>
        public bool DoForAll { get { return checkBoxDoToAll.IsChecked ?? false; } set { checkBoxDoToAll.IsChecked = value; } }

        public ReplaceQuestionWindow(string source, string destination)
        {
            InitializeComponent();
            SourceFile = source;
            DestinationFile = destination;
            // IgnoreAll (don't copy) is the default, so closing the window without pressing a button
            // counts as a skip.
            ReplaceFile = data.FileReplaceType.IgnoreAll;
        }

        private void buttonReplaceAll_Click(object sender, RoutedEventArgs e)
        {
            ReplaceFile = data.FileReplaceType.ReplaceAll;
            Close();
        }

        private void buttonDontCopy_Click(object sender, RoutedEventArgs e)
        {
            ReplaceFile = data.FileReplaceType.IgnoreAll;
            Close();
        }

        private void buttonCopyWithKeeping_Click(object sender, RoutedEventArgs e)
        {
            ReplaceFile = data.FileReplaceType.NewIdOneByOne;
            Close();
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
            // Russian UI text needs a wider window, so only for that culture the width is raised
            // to 650.
            if (Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.Equals("ru", StringComparison.OrdinalIgnoreCase))
            {
                Width = 650;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Thumbnails appear only when both paths are non-blank; the window is then made 400
            // high to fit the comparison grid.
            if(!string.IsNullOrWhiteSpace(SourceFile) && !string.IsNullOrWhiteSpace(DestinationFile))
            {
                compareImagesGrid.Visibility = Visibility.Visible;
                sourceImage.Source = data.FileService.GetImageThumbnail(SourceFile);
                destinationImage.Source = data.FileService.GetImageThumbnail(DestinationFile);
                this.Height = 400;
            }

        }
    }
}
