/*
 * Settings page that shows the doctor's profile read from FenvavoService, lets the user set,
 * change or remove a PIN through modal windows, copies the user data folder to a chosen location,
 * logs out by restarting the application, and runs a full data sync in the background. Every PIN
 * action ends with RefreshDocInfo, which reloads the profile and decides which buttons are
 * visible. Sync progress comes in through static SynchronizationService events on other threads
 * and is marshalled to the page's Dispatcher before any control is touched.
 */
using System;
using System.IO;
using System.Resources;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using MahApps.Metro.Controls;
using lorvenor.fenvavo.data.access;
using lorvenor.fenvavo.ui.Properties;

namespace lorvenor.fenvavo.ui.Views
{
    /// <summary>
    /// Interaction logic for SettingsPage.xaml
    /// </summary>
    public partial class SettingsPage : Page
    {

        public delegate void RequestHideMainWindow();
        public static event RequestHideMainWindow HideMainWindow;
        public delegate void RequestShowMainWindow();
        public static event RequestShowMainWindow ShowMainWindow;

        private ResourceManager _rm;
        private SynchronizationService _sycnService;


        public string DocInfoId { get; set; }

        /// <summary>
        /// The profile properties store nothing themselves; they read and write the matching
        /// labels' Content.
        /// </summary>
        public string Profession
        {
            get { return labelProfession.Content.ToString(); }
            set { labelProfession.Content = value; }
        }

        public string Email
        {
            get { return labelEmail.Content.ToString(); }
            set { labelEmail.Content = value; }
        }

        public string Phone
        {
            get { return labelPhone.Content.ToString(); }
            set { labelPhone.Content = value; }
        }

        public string FirstName
        {
            get { return labelFirstName.Content.ToString(); }
            set { labelFirstName.Content = value; }
        }

        public string LastName
        {
            get { return labelLastName.Content.ToString(); }
            set { labelLastName.Content = value; }
        }


        public SettingsPage()
        {
            InitializeComponent();

            // The instance is shared by the sync button and InitSyncStatus.
            _sycnService = new SynchronizationService();
            
            SynchronizationService.DataSynced += Service_DataSynced;
            // The completion handler re-queries the last sync record on the UI thread, so the
            // status text reflects the finished run.
            SynchronizationService.SycnCompleted += (o, e) => this.Dispatcher.BeginInvoke(new Action(() => { InitSyncStatus();}));


        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            textBoxAppDataPath.Text = FenvavoService.UserBasePath;
            RefreshDocInfo();
            // _rm is only created here, so progress messages arriving before the page loads cannot
            // be resolved to localized text.
            _rm = new ResourceManager(typeof(Resources));
        }

        private void buttonExport_Click(object sender, RoutedEventArgs e)
        {

            using (System.Windows.Forms.FolderBrowserDialog folderDialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    CopyFolder(FenvavoService.UserBasePath, folderDialog.SelectedPath);
                }

            }
        }

        /// <summary>
        /// Recreates sourceFolder inside destFolder under its own name, overwriting existing files.
        /// Example: copying C:\data to D:\backup creates D:\backup\data; the subfolder C:\data\img
        /// recurses with D:\backup\data as destination and lands in D:\backup\data\img.
        /// </summary>
        public static void CopyFolder(string sourceFolder, string destFolder)
        {
            var sourceDirName = new DirectoryInfo(sourceFolder).Name;
            destFolder = System.IO.Path.Combine(destFolder, sourceDirName);
            if (!Directory.Exists(destFolder))
                Directory.CreateDirectory(destFolder);
            string[] files = Directory.GetFiles(sourceFolder);
            foreach (string file in files)
            {
                string name = System.IO.Path.GetFileName(file);
                string dest = System.IO.Path.Combine(destFolder, name);
                File.Copy(file, dest, true);
            }
            string[] folders = Directory.GetDirectories(sourceFolder);
            foreach (string folder in folders)
            {
                CopyFolder(folder, destFolder);
            }
        }


        private void buttonLogOut_Click(object sender, RoutedEventArgs e)
        {

            var res = UIHelper.ShowMessage(lorvenor.fenvavo.ui.Properties.Resources.LogOut, lorvenor.fenvavo.ui.Properties.Resources.LogoutConfirmation, false, false);

            if (res == true)
            {
                FenvavoService.Logout();
                // Logout restarts the application by launching its own executable and then
                // shutting down the current process.
                System.Diagnostics.Process.Start(Application.ResourceAssembly.Location);
                Application.Current.Shutdown();
            }


        }

        private void buttonSetPin_Click(object sender, RoutedEventArgs e)
        {
            var docInfo = FenvavoService.GetDoctorInfo();
            
            var win = new ChangePinWindow() 
            { DocInfoId = docInfo.DoctorInfoId, Owner = Window.GetWindow(this)};
            win.ShowDialog();
            RefreshDocInfo();
        }

        private void buttonRemovePin_Click(object sender, RoutedEventArgs e)
        {
            var win = new EnterPINWindow() {Owner = Window.GetWindow(this)};
            // The forgot-PIN option is hidden, so removal only proceeds when the current PIN is
            // entered and the dialog returns true.
            win.buttonForgotPin.Visibility = System.Windows.Visibility.Hidden;
            var result = win.ShowDialog();
            if (result == true)
            {
                FenvavoService.RemovePin(FenvavoService.GetDoctorInfo());
            }
            RefreshDocInfo();
        }

        private void buttonResetPin_Click(object sender, RoutedEventArgs e)
        {
            var docInfo = FenvavoService.GetDoctorInfo();

            var win = new ChangePinWindow() {DocInfoId = docInfo.DoctorInfoId, Owner = Window.GetWindow(this)};
            // The window is put in reset mode only if a PIN already exists.
            win.IsResetPIN = docInfo.PinIsSet;
            var result = win.ShowDialog();
            if (result == true)
            {
                // After a successful change the doctor info is read again before SetCulture is
                // called with it.
                docInfo = FenvavoService.GetDoctorInfo();
                FenvavoService.SetCulture(docInfo);
            }
            RefreshDocInfo();

        }

        private void buttonSync_Click(object sender, RoutedEventArgs e)
        {
            // FullDataSync runs on a thread-pool thread so the UI stays responsive; an exception's
            // message must be posted back through the Dispatcher because textSyncMessage belongs
            // to the UI thread.
            Task.Run(() =>
                     {
                         try
                         {
                             _sycnService.FullDataSync();
                         }
                         catch (Exception ex)
                         {
                             this.Dispatcher.BeginInvoke(new Action(() => { textSyncMessage.Text = ex.Message; }));
                         }
                         finally
                         {
                             this.Dispatcher.BeginInvoke(new Action(() => { }));
                         }
                     });
        }


        /// <summary>
        /// Called after load and after every PIN dialog, whatever the dialog's result, so the
        /// labels and buttons always match the stored profile.
        /// </summary>
        private void RefreshDocInfo()
        {
            var docInfo = FenvavoService.GetDoctorInfo();
            Email = docInfo.Email;
            FirstName = docInfo.FirstName;
            LastName = docInfo.LastName;
            Profession = docInfo.Proffesion;
            Phone = docInfo.Phone;
            DocInfoId = docInfo.DoctorInfoId;

            // Exactly one set of PIN buttons is visible: reset and remove when a PIN exists,
            // otherwise set.
            if (docInfo.PinIsSet)
            {
                buttonResetPin.Visibility = Visibility.Visible;
                buttonRemovePin.Visibility = Visibility.Visible;
                buttonSetPin.Visibility = Visibility.Hidden;
            }
            else
            {
                buttonResetPin.Visibility = Visibility.Hidden;
                buttonRemovePin.Visibility = Visibility.Hidden;
                buttonSetPin.Visibility = Visibility.Visible;
            }

            // Sync controls appear only when Aptosphoto is true; Collapsed removes them from the
            // layout rather than leaving an empty gap.
            if(docInfo.Aptosphoto)
            {
                labelSyncStatusTitle.Visibility = Visibility.Visible;
                buttonSync.Visibility = Visibility.Visible;
                InitSyncStatus();
            }
            else
            {
                labelSyncStatusTitle.Visibility = Visibility.Collapsed;
                buttonSync.Visibility = Visibility.Collapsed;                
            }
        }

        private void buttonBrowse_Click(object sender, RoutedEventArgs e)
        {
            UIHelper.RunExplorerAndOpenFile(FenvavoService.UserBasePath);
        }

        /// <summary>
        /// Raised from the sync worker, so all work is queued onto the UI thread; a null message is
        /// ignored.
        /// </summary>
        private void Service_DataSynced(object sender, SyncMessage message)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (message != null)
                {
                    var msg = message.Messge;
                    try
                    {
                        // If there is no resource for the key, GetString returns null and the
                        // raw message text is kept.
                        msg = _rm.GetString(message.Messge) ?? message.Messge;
                    }
                    catch (Exception) { }

                    // Numbers is appended directly after the text, with no separator added.
                    var infoMsg = msg + message.Numbers;
                    System.Console.WriteLine("info message:" + infoMsg);
                    textSyncMessage.Text = infoMsg;
                }

            }));

        }


        /// <summary>
        /// A null result from GetLastSync leaves the current text unchanged. A missing end date
        /// means not completed; otherwise Success chooses between completed successfully and
        /// completed with errors.
        /// </summary>
        public void InitSyncStatus()
        {
            var status =_sycnService.GetLastSync();
            if (status != null)
            {
                var statusText = status.SyncEndDateUTC == null ? 
                    lorvenor.fenvavo.ui.Properties.Resources.not_completed 
                    : status.Success ? 
                        lorvenor.fenvavo.ui.Properties.Resources.completed_successfully 
                        : lorvenor.fenvavo.ui.Properties.Resources.completed_with_errors;
                // Example: a run still in progress shows its local start time followed by " -
                // ...".
                var updatedAt = status.SyncStartDateUTC.ToLocalTime().ToString("f") + " - " + (status.SyncEndDateUTC?.ToLocalTime().ToString("f") ?? "...");
                textSyncStatus.Text = statusText + " - " + updatedAt + " \n " + status.Message;
            }
        }
    }
}
