using System.Windows;
using lorvenor.fenvavo.data.access;
using lorvenor.fenvavo.ui.Views;

namespace lorvenor.fenvavo.ui
{
    /// <summary>
    /// The program's start: sign-in, the doctor's language, the PIN, help, then the main window.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The first windows are dialogs shown one after another, so the program ends only when
        /// told to until the main window is open; from then on closing that window ends it. A
        /// cancelled sign-in or PIN ends the program.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            var doctor = FenvavoService.GetAuthorizedUser();
            if (doctor == null)
            {
                if (new AuthorizationWindow().ShowDialog() != true)
                {
                    Shutdown();
                    return;
                }
                doctor = UIHelper.WaitForStoredDoctor();
                // A profile that failed to store leaves no doctor, and the program ends.
                if (doctor == null)
                {
                    Shutdown();
                    return;
                }
            }

            if (!string.IsNullOrEmpty(doctor.Culture))
            {
                UIHelper.SetCulture(doctor.Culture);
            }

            // Forgot PIN signs in again and sets a new PIN, so the doctor is read again after it.
            if (doctor.PinIsSet && new EnterPINWindow().ShowDialog() != true)
            {
                Shutdown();
                return;
            }

            if (!FenvavoService.GetDoctorInfo().HelpDismissed)
            {
                new HelpWindow().ShowDialog();
            }

            MainWindow = new Views.MainWindow();
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            MainWindow.Show();
        }
    }
}
