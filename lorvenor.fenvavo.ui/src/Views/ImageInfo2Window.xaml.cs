/*
 * Dialog for entering tags and comments for an image while showing the current patient's name,
 * birth date and profile thumbnail. Tags and Comments are read and written straight through the
 * tokenizer and the comments box, so a caller sets them before showing the window and reads them
 * after Save returns true. The patient header is filled on load only when CurrentPatient is set,
 * and the details button replaces this dialog with the patient details page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using MahApps.Metro.Controls;
using lorvenor.fenvavo.data.access;

namespace lorvenor.fenvavo.ui.Views
{
    /// <summary>
    /// Interaction logic for ImageInfo2Window.xaml
    /// </summary>
    public partial class ImageInfo2Window : MetroWindow
    {
        public List<String> Tags
        {
            // Backed by the Tokenizer control rather than stored here, so the value is whatever
            // the control currently holds.
            get { return Tokenizer.GetTags(); }
            set { Tokenizer.SetTags(value); }
        }

        public String Comments
        {
            get { return commentsTextBox.Text; }
            set { commentsTextBox.Text = value; }
        }

        public Patient CurrentPatient { get; set; }

        /// <summary>
        /// Full name.
        /// </summary>
        public String FullName
        {
            get { return labelName.Content != null ? labelName.Content.ToString() : string.Empty; }
            set { labelName.Content = value; }
        }

        /// <summary>
        /// Birthday.
        /// </summary>
        public String Birthday
        {
            get { return labelBirthday.Content != null ? labelBirthday.Content.ToString() : string.Empty; }
            set { labelBirthday.Content = value; }
        }

        /// <summary>
        /// Profile image.
        /// </summary>
        public BitmapImage ProfileImage
        {
            // The cast throws if the source was set to an image type other than BitmapImage.
            get { return image.Source != null ? (BitmapImage)image.Source : null; }
            set { image.Source = value; }
        }

        public ImageInfo2Window()
        {
            InitializeComponent();

            // Focus on text field on load.
            Loaded += (c, d) =>
            {
                // Puts focus in the tag input so typing can start at once.
                Tokenizer.Focus();
            };
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Without a patient, the header labels keep whatever the XAML gives them.
            if (CurrentPatient == null) return;

            // Joined with a single space, so a null last name leaves a trailing space, e.g. "Ann
            // ".
            FullName = string.Join(" ", CurrentPatient.FirstName, CurrentPatient.LastName);
            Birthday = FileService.GetDateString(CurrentPatient.BirthDate);
            ProfileImage = FileService.GetImageThumbnail(FileService.GetProfileImagePath(CurrentPatient.PatientId));
        }

        private void buttonPatientDetails_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentPatient != null)
            {
                var detailsPage = new PatientDetailsPage();
                detailsPage.CurrentPatient = CurrentPatient;
                // Closed before the details page is shown modally, so this dialog's ShowDialog
                // returns false to its caller.
                Close();
                detailsPage.ShowDialog();
            }
        }

        private void buttonSave_Click(object sender, RoutedEventArgs e)
        {
            // A true result tells the caller to read Tags and Comments.
            DialogResult = true;
            Close();
        }
    }
}
