/*
 * Upload dialog that collects comments and tags for a number of images and closes with a true
 * DialogResult when OK is pressed. Tags are read from and written to the Tokenizer rich-text
 * control, and the image count text is filled in when the window loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using lorvenor.fenvavo.ui.Properties;

namespace lorvenor.fenvavo.ui.Views
{
    /// <summary>
    /// Interaction logic for UploadWindow.xaml
    /// </summary>
    public partial class UploadWindow
    {
        /// <summary>
        /// Must be set before the window loads, because the Loaded handler formats it into
        /// imageCount.
        /// </summary>
        public int ImageCount { get; set; }

        public string Comments
        {
            get { return commentsTextBox.Text; }
            set { commentsTextBox.Text = value; }
        }

        public List<string> Tags
        {
            get {
                // Only the first paragraph is read. Tokens already turned into controls, stored as
                // string content in ContentPresenters inside InlineUIContainers, come first,
                // followed by the text of plain Runs.
                var doc = Tokenizer.Document;
                var textRange = new TextRange(doc.ContentStart, doc.ContentEnd);
                if (textRange.Start.Paragraph != null)
                {
                    var tags =
                        textRange.Start.Paragraph.Inlines.OfType<InlineUIContainer>().Select(c => c.Child).OfType<ContentPresenter>()
                        .Select(c => c.Content).OfType<string>().ToList();
                    var typedTags = textRange.Start.Paragraph.Inlines.OfType<Run>().Select(c => c.Text).ToList();
                    tags.AddRange(typedTags);

                    return tags;
                }
                return new List<string>();
            }
            set 
            {
                // Each tag is placed on the system clipboard with ";" appended and pasted into
                // Tokenizer, which replaces whatever the clipboard held.
                foreach(var tag in value) {
                    System.Windows.Clipboard.SetText(String.Format("{0};",tag));
                    Tokenizer.Paste();
                }
            }
        }

        public String CurrentFolder { get; set; }
        public IEnumerable<string> FoldersSource { get; set; }
        
        public UploadWindow()
        {
            InitializeComponent();
            this.Loaded += (c,d) => { 
                Tokenizer.Focus();
                imageCount.Text = String.Format(lorvenor.fenvavo.ui.Properties.Resources.ImageCountFormat, ImageCount);                
            };
            
        }
        
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
    }
}
