/*
 * Dialog for editing an image's tags and comments. Both properties read and write the Tokenizer
 * and comments text box directly, so values set before showing appear in the controls. Save and
 * Cancel set DialogResult to true or false to tell the caller whether to keep the edits.
 */
using MahApps.Metro.Controls;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace lorvenor.fenvavo.ui.Views
{
    /// <summary>
    /// Interaction logic for ImageInfoWindow.xaml
    /// </summary>
    public partial class ImageInfoWindow : MetroWindow
    {
        public List<string> Tags
        {
            get { return Tokenizer.GetTags(); }
            set { Tokenizer.SetTags(value); }
        }

        public string Comments
        {
            get { return commentsTextBox.Text; }
            set { commentsTextBox.Text = value; }
        }

        public ImageInfoWindow()
        {
            InitializeComponent();
            // Focus is moved once the window has loaded, so keyboard input starts in the tag
            // control.
            Loaded += (c, d) => { Tokenizer.Focus(); };
        }

        private void saveButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
