/*
 * Dialog that creates or edits a PatientFile record. The caller may assign File before showing it.
 * Window_Loaded then copies that record into the date, title and description controls and into the
 * held bytes and path; with no record it starts a fresh PatientFile. The user picks a file whose
 * bytes are read into memory. Save copies the form back onto File and sets DialogResult true, so
 * the caller reads File after ShowDialog returns true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.IO;
using lorvenor.fenvavo.ui.Properties;
using lorvenor.fenvavo.data.access;

using System.Windows.Media.Animation;
using Microsoft.Win32;
using MahApps.Metro.Controls;

namespace lorvenor.fenvavo.ui.Views
{
    /// <summary>
    /// Interaction logic for AddEditFileWindow.xaml
    /// </summary>
    public partial class AddEditFileWindow : MetroWindow
    {
        public string FileId { get; set; }

        public string PatientId { get; set; }

        public DateTime? Date
        {
            get { return this.datePicker.SelectedDate; }
            set { this.datePicker.SelectedDate = value; }
        }

        public string FileTitle
        {
            get { return this.fileTitleTextBox.Text; }
            set { this.fileTitleTextBox.Text = value; }
        }

        public string Description
        {
            get { return this.descriptionTextBox.Text; }
            set { this.descriptionTextBox.Text = value; }
        }

        public byte[] FileContents { get; set; }

        public string FullPath { get; set; }

        public PatientFile File { get; set; }

        public AddEditFileWindow()
            : base()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Starts with the no-file label; for an existing record SetSelectedFileByFullPath
            // below replaces it with the stored file's name.
            this.selectedFileName.Visibility = System.Windows.Visibility.Visible;
            this.selectedFileName.Text = Properties.Resources.NoFileSelected;

            if (this.File != null)
            {
                this.PatientId = this.File.PatientId;
                this.Date = this.File.Date;
                this.FileTitle = this.File.FileTitle;
                this.Description = this.File.Description;
                this.FileContents = this.File.Contents;
                this.FullPath = this.File.FullPath;
                this.SetSelectedFileByFullPath(this.File.FullPath);
            }
            else
            {
                // A fresh record is created here so Save always has a File to write into, even
                // when the caller passed none.
                this.File = new PatientFile();
            }
        }

        private void buttonSave_Click(object sender, RoutedEventArgs e)
        {
            // Both the bytes and a non-blank title are required; without them the click does
            // nothing and the window stays open with no message.
            if (this.FileContents == null || string.IsNullOrWhiteSpace(this.FileTitle))
            {
                return;
            }
            // Setting DialogResult on a window shown with ShowDialog closes it, but the
            // assignments below still run in this handler before the caller gets control back.
            this.DialogResult = true;

            this.File.PatientId = this.PatientId;
            this.File.Date = this.Date;
            this.File.FileTitle = this.FileTitle;
            this.File.Description = this.Description;
            this.File.Contents = this.FileContents;
            this.File.Path = this.FullPath;
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void uploadButton_Click(object sender, RoutedEventArgs e)
        {
            // Only one file can be chosen; cancelling the dialog leaves the current bytes and path
            // untouched.
            var openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Multiselect = false;
            var result = openFileDialog.ShowDialog();
            if (result == true)
            {
                var fullPath = openFileDialog.FileName;
                try
                {
                    this.FileContents = System.IO.File.ReadAllBytes(fullPath);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // A locked or unreadable file is not taken; the earlier choice stays.
                    UIHelper.ShowError(Properties.Resources.Error, ex.Message);
                    return;
                }
                // The label and FullPath change only after the bytes were read, so name, path and
                // contents stay in step.
                this.SetSelectedFileByFullPath(fullPath);
                this.FullPath = fullPath;
            }
        }

        private void SetSelectedFileByFullPath(string path)
        {
            // Shows just the name part, so a path ending in scans\xray.png displays xray.png. That
            // name becomes the title only when the title box is still blank, so a typed title is
            // kept.
            var fileName = System.IO.Path.GetFileName(path);
            this.selectedFileName.Text = fileName;
            this.selectedFileName.Visibility = System.Windows.Visibility.Visible;
            this.selectedFileName.Foreground = Brushes.Blue;
            if (string.IsNullOrWhiteSpace(this.FileTitle))
            {
                this.FileTitle = fileName;
            }
        }

        private void selectedFileName_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // There is nothing to open until a file has been picked or loaded from the record;
            // otherwise the path is handed to Process.Start to open it.
            if (string.IsNullOrWhiteSpace(this.FullPath))
            {
                return;
            }
            System.Diagnostics.Process.Start(this.FullPath);
        }
    }
}
