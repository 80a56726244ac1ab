using System.Windows;
using MahApps.Metro.Controls;
using lorvenor.fenvavo.data.access;

namespace lorvenor.fenvavo.ui.Views
{
    /// <summary>
    /// The main window: the patients list with its search, all photos, the import area, the
    /// settings page, help and the technical information.
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        public MainWindow()
        {
            InitializeComponent();

            // The settings page asks the main window to hide and to show itself again.
            SettingsPage.HideMainWindow += Hide;
            SettingsPage.ShowMainWindow += Show;
            settingsFrame.Navigate(new SettingsPage());

            RefreshPatients();
        }

        /// <summary>
        /// The search text and the photo date range (the end date counts as a whole day) select
        /// the patients.
        /// </summary>
        private void RefreshPatients()
        {
            listPatients.ItemsSource = FenvavoService.GetPatients(textBoxSearch.Text, datePickerStart.SelectedDate, datePickerEnd.SelectedDate?.AddDays(1).AddTicks(-1));
        }

        /// <summary>
        /// Also runs each time the patients tab is shown, so patients added or changed elsewhere
        /// (the move dialog, a sync) are listed.
        /// </summary>
        private void patientsFilter_Changed(object sender, RoutedEventArgs e)
        {
            RefreshPatients();
        }

        private void buttonOpenPatient_Click(object sender, RoutedEventArgs e)
        {
            var patient = listPatients.SelectedItem as Patient;
            if (patient == null)
            {
                return;
            }

            new PatientDetailsPage { CurrentPatient = patient, Owner = this }.ShowDialog();
            RefreshPatients();
        }

        private void buttonAddPatient_Click(object sender, RoutedEventArgs e)
        {
            new AddEditPatientWindow { Owner = this }.ShowDialog();
            RefreshPatients();
        }

        private void buttonHelp_Click(object sender, RoutedEventArgs e)
        {
            new HelpWindow { Owner = this }.ShowDialog();
        }

        private void buttonTechnicalInformation_Click(object sender, RoutedEventArgs e)
        {
            new TechnicalInformationWindow { Owner = this }.ShowDialog();
        }
    }
}
