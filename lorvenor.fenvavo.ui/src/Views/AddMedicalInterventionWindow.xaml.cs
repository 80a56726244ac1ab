/*
 * Dialog that creates or edits a MedicalIntervention for a patient. If the caller assigned
 * MedicalIntervention before showing it, Window_Loaded copies its date, operation and
 * recommendation into the form; otherwise it makes a new instance with a fresh GUID string id.
 * Save writes the form and PatientId back onto that instance and closes with DialogResult true;
 * Cancel closes with false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using lorvenor.fenvavo.ui.Properties;
using lorvenor.fenvavo.data.access;

using System.Windows.Media.Animation;
using Microsoft.Win32;
using MahApps.Metro.Controls;

namespace lorvenor.fenvavo.ui.Views
{
    /// <summary>
    /// Interaction logic for AddMedicalInterventionWindow.xaml
    /// </summary>
    public partial class AddMedicalInterventionWindow : MetroWindow
    {
        public string MedicalInterventionId { get; set; }

        public string PatientId { get; set; }

        public DateTime? Date
        {
            get { return this.datePicker.SelectedDate; }
            set { this.datePicker.SelectedDate = value; }
        }

        public string Operation
        {
            get { return this.textBoxOperation.Text; }
            set { this.textBoxOperation.Text = value; }
        }

        public string Recomentadion
        {
            get { return this.textBoxRecomendation.Text; }
            set { this.textBoxRecomendation.Text = value; }
        }

        public MedicalIntervention MedicalIntervention { get; set; }

        public AddMedicalInterventionWindow()
            : base()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.MedicalIntervention != null)
            {
                this.PatientId = this.MedicalIntervention.PatientId;
                this.Date = this.MedicalIntervention.Date;
                this.Operation = this.MedicalIntervention.Operation;
                // Recomentadion wraps textBoxRecomendation and is paired with the model's
                // Recomendation property in both directions.
                this.Recomentadion = this.MedicalIntervention.Recomendation;
            }
            else
            {
                this.MedicalIntervention = new MedicalIntervention()
                {
                    MedicalInterventionId = Guid.NewGuid().ToString()
                };
            }
        }

        private void buttonSave_Click(object sender, RoutedEventArgs e)
        {
            // No field is checked here, so empty text or a missing date is saved as it is. For a
            // new intervention the caller must set PatientId before showing, because only that
            // value is copied onto the record.
            this.DialogResult = true;

            this.MedicalIntervention.PatientId = this.PatientId;
            this.MedicalIntervention.Date = this.Date;
            this.MedicalIntervention.Recomendation = this.Recomentadion;
            this.MedicalIntervention.Operation = this.Operation;
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult false closes the dialog and makes ShowDialog return false,
            // which tells the caller to drop the record.
            this.DialogResult = false;
        }
    }
}
