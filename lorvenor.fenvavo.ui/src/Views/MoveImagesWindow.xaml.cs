/*
 * Lets the user pick another patient as the target for moving images, along with comments and
 * tags. When the window loads, it fetches the patient list from the data service, leaves out
 * CurrentPatientId, and binds the list to the combo box with this window as data context. OK asks
 * for confirmation naming the chosen patient, then stores its id in SelectedPatientId and closes
 * with DialogResult true.
 */
using System.Windows;
using System.Linq;

namespace lorvenor.fenvavo.ui.Views
{
    /// <summary>
    /// Interaction logic for MoveImagesWindow.xaml
    /// </summary>
    public partial class MoveImagesWindow
    {

        public string Comments
        {
            get { return commentsTextBox.Text; }
            set { commentsTextBox.Text = value; }
        }

        public System.Collections.Generic.List<string> Tags
        {
            get { return Tokenizer.GetTags(); }
            set { Tokenizer.SetTags(value); }
        }

        public System.Collections.Generic.IEnumerable<Models.PatientsCombo> PatientsSource { get; set; }
        public string SelectedPatientId { get; set; }
        public string CurrentPatientId { get; set; }

        public MoveImagesWindow()
        {
            InitializeComponent();
            // Moves keyboard focus to the tag input once the window has loaded.
            Loaded += (c, d) => Tokenizer.Focus();
        }

        private void _self_Loaded(object sender, RoutedEventArgs e)
        {
            FillPatientsCombo();
            comboBoxPatient.Focus();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // With no patient selected, the click does nothing and the window stays open.
            if(comboBoxPatient.SelectedValue != null)
            {
                var res = UIHelper.ShowMessage(Properties.Resources.ConfirmActionTitle, string.Format(Properties.Resources.MoveImageConfirmation, (comboBoxPatient.SelectedItem as Models.PatientsCombo).Name), false);
                // Only an explicit true answer goes on; any other result leaves the window open
                // for another choice.
                if (res == true)
                {
                    SelectedPatientId = comboBoxPatient.SelectedValue.ToString();
                    DialogResult = true;
                    Close();
                }
            }
        }

        private void buttonAddPatient_Click(object sender, RoutedEventArgs e)
        {
            var addPatientWindow = new AddEditPatientWindow { Owner = Window.GetWindow(this) };
            addPatientWindow.ShowDialog();
            FillPatientsCombo();
            // The new patient is selected only when the add dialog exposes one; the refreshed list
            // holds it unless its id equals CurrentPatientId.
            if(addPatientWindow.Patient != null)
            {
                comboBoxPatient.SelectedValue = addPatientWindow.Patient.PatientId;
            }
        }

        private void FillPatientsCombo()
        {
            // Each entry shows "first last (birth date)" in the list, while Name, without the
            // date, feeds the confirmation text.
            PatientsSource = data.access.FenvavoService.GetPatients().Select(patient => new Models.PatientsCombo
            {
                Id = patient.PatientId,
                NameAndBirthday = string.Format("{0} {1} ({2})", patient.FirstName, patient.LastName, data.access.FileService.GetDateStringStd(patient.BirthDate)),
                Name = string.Format("{0} {1}", patient.FirstName, patient.LastName),
                Birthday = patient.BirthDate
            }).Where(w => w.Id != CurrentPatientId).ToList();
            // Assigning the same data context again would not refresh the bindings, so clearing it
            // first makes the combo box re-read PatientsSource.
            comboBoxPatient.DataContext = null;
            comboBoxPatient.DataContext = this._self;
        }


    }
}
