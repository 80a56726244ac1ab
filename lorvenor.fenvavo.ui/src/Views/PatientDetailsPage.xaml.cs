using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using MahApps.Metro.Controls;
using lorvenor.fenvavo.data.access;

namespace lorvenor.fenvavo.ui.Views
{
    /// <summary>
    /// Shows a patient with the history, interventions, files and photos, and edits or deletes
    /// the patient. Photos are imported here straight into the patient's folder.
    /// </summary>
    public partial class PatientDetailsPage : MetroWindow
    {
        private Patient _currentPatient;

        /// <summary>
        /// The patient shown; set before the window opens. Its photos fill the photo view.
        /// </summary>
        public Patient CurrentPatient
        {
            get { return _currentPatient; }
            set
            {
                _currentPatient = value;
                photoView.PatientId = value.PatientId;
            }
        }

        public PatientDetailsPage()
        {
            InitializeComponent();
            photoView.Imported += photoView_Imported;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ShowPatient();
        }

        /// <summary>
        /// Reads the patient again with the history, interventions and files.
        /// </summary>
        private void ShowPatient()
        {
            _currentPatient = FenvavoService.GetPatient(_currentPatient.PatientId, true, true, true);
            DataContext = _currentPatient;
            listFiles.ItemsSource = _currentPatient.Files.Where(file => !file.IsDeleted).ToList();
            var gender = _currentPatient.History != null ? _currentPatient.History.Gender : null;
            textGender.Text = gender == "Male" ? Properties.Resources.Male : gender == "Female" ? Properties.Resources.Female : string.Empty;
            profileImage.Source = FileService.GetImageThumbnail(FileService.GetProfileImagePath(_currentPatient.PatientId));
        }

        /// <summary>
        /// A new name renames the patient's folder, so the photos are read again too.
        /// </summary>
        private void buttonEdit_Click(object sender, RoutedEventArgs e)
        {
            var editWindow = new AddEditPatientWindow { PatientId = _currentPatient.PatientId, Owner = this };
            if (editWindow.ShowDialog() == true)
            {
                ShowPatient();
                photoView.LoadAndFilter();
            }
        }

        private void buttonDelete_Click(object sender, RoutedEventArgs e)
        {
            if (UIHelper.ShowMessage(Properties.Resources.Delete, Properties.Resources.DeletePatientQuestion) != true)
            {
                return;
            }

            var patient = FenvavoService.GetPatient(_currentPatient.PatientId);
            FenvavoService.DeletePatient(patient);
            FenvavoService.DeletePatientFolderAndProfImg(patient);
            Close();
        }

        /// <summary>
        /// A patient without a profile picture gets one from the earliest photo.
        /// </summary>
        private void photoView_Imported()
        {
            FenvavoService.TrySetPatientProfileImage(_currentPatient.PatientId);
            profileImage.Source = FileService.GetImageThumbnail(FileService.GetProfileImagePath(_currentPatient.PatientId));
        }

        private void listFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var file = listFiles.SelectedItem as PatientFile;
            if (file != null && File.Exists(file.FullPath))
            {
                Process.Start(file.FullPath);
            }
        }
    }
}
