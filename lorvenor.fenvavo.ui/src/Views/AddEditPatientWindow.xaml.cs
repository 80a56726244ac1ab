using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using MahApps.Metro.Controls;
using Microsoft.Win32;
using lorvenor.fenvavo.data.access;

namespace lorvenor.fenvavo.ui.Views
{
    /// <summary>
    /// Adds a patient, or edits the one with PatientId: name, birth date, comment, history,
    /// interventions, files and the cropped profile photo.
    /// </summary>
    public partial class AddEditPatientWindow : MetroWindow
    {
        private Patient _patient;
        private bool _historyMissing;
        private bool _profileImageChanged;
        private ObservableCollection<MedicalIntervention> _interventions = new ObservableCollection<MedicalIntervention>();
        private ObservableCollection<PatientFile> _files = new ObservableCollection<PatientFile>();

        /// <summary>
        /// The patient to edit; null adds a new one.
        /// </summary>
        public string PatientId { get; set; }

        /// <summary>
        /// The saved patient; null until Save has stored it.
        /// </summary>
        public Patient Patient { get; private set; }

        public AddEditPatientWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (PatientId == null)
            {
                _patient = new Patient { PatientId = Guid.NewGuid().ToString() };
            }
            else
            {
                _patient = FenvavoService.GetPatient(PatientId, true, true, true);
                datePickerBirth.SelectedDate = _patient.BirthDate;
                profileImage.Source = FileService.GetImageThumbnail(FileService.GetProfileImagePath(PatientId));
                _interventions = new ObservableCollection<MedicalIntervention>(_patient.MedicalInterventions);
                _files = new ObservableCollection<PatientFile>(_patient.Files.Where(file => !file.IsDeleted));
            }

            // A patient that came without a history gets one, stored on save.
            if (_patient.History == null)
            {
                _patient.History = new PatientHistory { PatientId = _patient.PatientId };
                _historyMissing = PatientId != null;
            }

            DataContext = _patient;
            listInterventions.ItemsSource = _interventions;
            listFiles.ItemsSource = _files;
        }

        /// <summary>
        /// The picked picture is cropped in CropperWindow; it is written as the profile picture
        /// only on save.
        /// </summary>
        private void buttonProfilePhoto_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = Properties.Resources.ImageFilesFilter + "|*.bmp;*.jpg;*.png;*.gif" };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            var cropperWindow = new CropperWindow { SourceImagePath = dialog.FileName, Owner = this };
            if (cropperWindow.ShowDialog() == true)
            {
                profileImage.Source = cropperWindow.CroppedImage;
                _profileImageChanged = true;
            }
        }

        private void buttonAddIntervention_Click(object sender, RoutedEventArgs e)
        {
            var interventionWindow = new AddMedicalInterventionWindow { PatientId = _patient.PatientId, Owner = this };
            if (interventionWindow.ShowDialog() == true)
            {
                _interventions.Add(interventionWindow.MedicalIntervention);
            }
        }

        /// <summary>
        /// The window changes the intervention itself, so the list only needs redrawing.
        /// </summary>
        private void buttonEditIntervention_Click(object sender, RoutedEventArgs e)
        {
            var intervention = listInterventions.SelectedItem as MedicalIntervention;
            if (intervention == null)
            {
                return;
            }

            var interventionWindow = new AddMedicalInterventionWindow { MedicalIntervention = intervention, Owner = this };
            if (interventionWindow.ShowDialog() == true)
            {
                listInterventions.Items.Refresh();
            }
        }

        private void buttonRemoveIntervention_Click(object sender, RoutedEventArgs e)
        {
            var intervention = listInterventions.SelectedItem as MedicalIntervention;
            if (intervention != null)
            {
                _interventions.Remove(intervention);
            }
        }

        private void buttonAddFile_Click(object sender, RoutedEventArgs e)
        {
            var fileWindow = new AddEditFileWindow { PatientId = _patient.PatientId, Owner = this };
            if (fileWindow.ShowDialog() == true)
            {
                _files.Add(fileWindow.File);
            }
        }

        /// <summary>
        /// The window changes the file itself, so the list only needs redrawing.
        /// </summary>
        private void buttonEditFile_Click(object sender, RoutedEventArgs e)
        {
            var file = listFiles.SelectedItem as PatientFile;
            if (file == null)
            {
                return;
            }

            var fileWindow = new AddEditFileWindow { File = file, Owner = this };
            if (fileWindow.ShowDialog() == true)
            {
                listFiles.Items.Refresh();
            }
        }

        private void buttonRemoveFile_Click(object sender, RoutedEventArgs e)
        {
            var file = listFiles.SelectedItem as PatientFile;
            if (file != null)
            {
                _files.Remove(file);
            }
        }

        /// <summary>
        /// A new patient gets its folder first and is then inserted; an edited one is updated,
        /// and UpdatePatient renames the folder from the one it had before when the name changed.
        /// The profile picture is written last, under the patient's id.
        /// </summary>
        private void buttonSave_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_patient.FirstName) || string.IsNullOrWhiteSpace(_patient.LastName) || datePickerBirth.SelectedDate == null)
            {
                UIHelper.ShowMessage(Properties.Resources.Error, Properties.Resources.PatientRequiredFields, true);
                return;
            }

            _patient.FirstName = _patient.FirstName.Trim();
            _patient.LastName = _patient.LastName.Trim();
            _patient.BirthDate = datePickerBirth.SelectedDate.Value;
            _patient.History.PatientId = _patient.PatientId;

            if (PatientId == null)
            {
                _patient.ProfileFolderName = FenvavoService.GetProfileFolderName(_patient.FirstName, _patient.LastName, _patient.BirthDate.ToString("dd_MM_yyyy"), true);
                FenvavoService.InsertPatient(_patient, _interventions.ToList(), _files.ToList());
            }
            else
            {
                var oldProfileDirectory = _patient.ProfileFolder;
                if (_historyMissing)
                {
                    FenvavoService.InsertPatientHistory(_patient.History);
                }
                FenvavoService.UpdatePatient(_patient, _interventions.ToList(), _files.ToList(), oldProfileDirectory);
            }

            if (_profileImageChanged)
            {
                UIHelper.SaveProfilePicture(profileImage, FileService.GetProfileImagePath(_patient.PatientId));
            }

            Patient = _patient;
            DialogResult = true;
        }
    }
}
