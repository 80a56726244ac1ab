/*
 * Drives sign-in and full synchronisation end to end against the SyncServer that the class fixture
 * starts once for all these tests. Each test makes a fresh account and, where it needs sync to
 * run, marks it paid through a test request. It then builds one or more Device objects, each with
 * its own temporary USERPROFILE folder and stored doctor row. FenvavoService is static, so only
 * one device is current at a time: Use and Sync switch the folder and rerun Setup, and every read
 * after a Sync call sees that device's database. Post and Download share one HttpClient and reach
 * the server directly, for test hooks and for checks the program's calls do not expose.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using lorvenor.fenvavo.data.access;
using lorvenor.fenvavo.data.access.APIModels;
using lorvenor.fenvavo.ui.Views;
using Newtonsoft.Json;
using Xunit;

namespace lorvenor.fenvavo.tests
{
    /// <summary>
    /// Sign-in and synchronisation against the server stand-in (stubs/SyncServer), which the
    /// fixture starts on the ApiBaseUrl address. Each test has an account of its own.
    /// </summary>
    public class SyncTests : IClassFixture<SyncTests.ServerFixture>
    {
        /// <summary>
        /// Shared by Post and Download. Relative paths such as "sync/image/..." resolve against
        /// ApiBaseUrl, so if that setting has a path, it needs a trailing slash to keep its last
        /// segment.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { BaseAddress = new Uri(ConfigurationManager.AppSettings["ApiBaseUrl"]) };

        [Fact]
        public void SignInGivesTheProfileAndTokenThatTheStoredDoctorKeeps()
        {
            string email = NewAccount();
            // The profile only gives this test a private USERPROFILE and database, and Store below
            // writes into it.
            using (new TestProfile(email))
            {
                // Auth is checked on its own first. Store then signs in again through
                // Authorization.Login, so the stored row is compared with Store's result, not with
                // this response's token.
                var response = new SynchronizationService().Auth(email, "secret");
                Assert.True(response.Success);
                Assert.False(string.IsNullOrEmpty(response.Token));
                Assert.True(response.ExpirationDate > DateTime.UtcNow);
                Assert.Equal(email, response.User.Email);

                var stored = Store(email);
                var user = FenvavoService.GetAuthorizedUser();
                Assert.Equal(stored.DoctorInfoId, user.DoctorInfoId);
                Assert.Equal(email, user.Email);
                Assert.Equal(stored.Token, user.Token);
                // The stored expiry is compared with local time, while the API response's expiry
                // is compared with UTC.
                Assert.True(user.TokenExpirationDate > DateTime.Now);
                Assert.Equal(response.User.FirstName, user.FirstName);

                // An empty password must be refused with a message and no token.
                var refused = new SynchronizationService().Auth(email, "");
                Assert.False(refused.Success);
                Assert.Null(refused.Token);
                Assert.False(string.IsNullOrEmpty(refused.Message));
            }
        }

        [Fact]
        public void FullSyncBringsAPatientWithHistoryInterventionsAndFileToTheOtherDevice()
        {
            string email = NewAccount();
            // Paid before either device syncs, because an unpaid account records no sync at all,
            // as UnpaidAccountSyncSendsAndChangesNothing shows.
            Purchase(email);
            // Each Device constructor makes its own profile current, so B is current once both are
            // built. That is why a.Use comes before A's data is written.
            using (var a = new Device(email))
            using (var b = new Device(email))
            {
                a.Use();
                byte[] letter = Encoding.UTF8.GetBytes("Referral letter");
                // Written inside A's profile root so the PatientFile has a real source path whose
                // bytes can be compared on B.
                string source = Path.Combine(a.Profile.Root, "referral.txt");
                File.WriteAllBytes(source, letter);
                var interventions = new List<MedicalIntervention>
                {
                    new MedicalIntervention { MedicalInterventionId = Guid.NewGuid().ToString(), Date = new DateTime(2020, 3, 4), Operation = "Rhinoplasty", Recomendation = "Rest" },
                    new MedicalIntervention { MedicalInterventionId = Guid.NewGuid().ToString(), Date = new DateTime(2020, 4, 5), Operation = "Check-up", Recomendation = "None" }
                };
                var files = new List<PatientFile> { new PatientFile { Path = source, Contents = letter, FileTitle = "Referral", Description = "From the clinic", Date = new DateTime(2020, 3, 1) } };
                // AddPatient also gives the patient a history with the allergy "penicillin", which
                // is checked on B.
                var patient = a.Profile.AddPatient("Anna", "Smith", "First visit", interventions, files);

                // A uploads, then B downloads. B's Sync leaves B current, so the reads below go to
                // B's database.
                a.Sync();
                b.Sync();

                var onB = FenvavoService.GetPatient(patient.PatientId, true, true, true);
                Assert.Equal("Smith", onB.LastName);
                Assert.Equal("First visit", onB.Comment);
                Assert.Equal(patient.BirthDate, onB.BirthDate);
                Assert.Equal("penicillin", onB.History.Allergy);
                // Interventions are compared as date, operation and recommendation strings in date
                // order, so neither ids nor the order B returns them in is asserted.
                Assert.Equal(
                    interventions.Select(m => m.Date + " " + m.Operation + " " + m.Recomendation),
                    onB.MedicalInterventions.OrderBy(m => m.Date).Select(m => m.Date + " " + m.Operation + " " + m.Recomendation));
                var file = Assert.Single(onB.Files);
                Assert.Equal("Referral", file.FileTitle);
                // FullPath points into B's folder, so equal bytes show the content itself crossed
                // devices.
                Assert.Equal(letter, File.ReadAllBytes(file.FullPath));

                // The photo comes after B's sync: B would make its thumbnail with WPF, which Mono lacks.
                a.Use();
                var photo = a.Profile.AddPhoto(patient, "face.jpg", new DateTime(2020, 3, 4));
                var service = new SynchronizationService();
                // Read while A is current, so this is A's last run before the photo sync.
                int previousRun = service.GetLastSync().ID;
                a.Sync();

                // The image is fetched with B's token without syncing B, which shows A uploaded it
                // for the account. The database reads below are A's, since A is current after its
                // Sync.
                Assert.Equal(File.ReadAllBytes(photo.FullPath), Download(b.Doctor.Token, "sync/image/" + photo.ImageUniqID));
                using (var db = FenvavoDbService.GetDb())
                {
                    Assert.True(db.Patients.Single(p => p.PatientId == patient.PatientId).IsSynced);
                    Assert.True(db.PatientFiles.Single(f => f.PatientId == patient.PatientId).IsSynced);
                    Assert.True(db.PatientImages.Single(i => i.ImageUniqID == photo.ImageUniqID).IsSynced);
                }

                // The new run must be newer, successful, done and ended, and also be the latest
                // successful run.
                var last = service.GetLastSync();
                Assert.True(last.ID > previousRun);
                Assert.True(last.Success);
                Assert.Equal(SyncLocalStatus.Done, last.Status);
                Assert.NotNull(last.SyncEndDateUTC);
                Assert.Equal(last.ID, service.GetLastSuccessSync().ID);

                // An edit posts the stored file again, whose content the server has, with a new one
                // whose content it needs: both end up synced.
                var edited = FenvavoService.GetPatient(patient.PatientId, true, true, true);
                // The stored files plus one new file. Both rows must end synced, whether or not
                // the server needed the content.
                FenvavoService.UpdatePatient(edited, interventions, edited.Files.Concat(new[] { PatientTests.NewFile(a.Profile, "Scan", "x-ray") }).ToList(), edited.ProfileFolder);
                a.Sync();
                using (var db = FenvavoDbService.GetDb())
                {
                    // Both values are true, so the row order returned does not matter.
                    Assert.Equal(new[] { true, true }, db.PatientFiles.Where(f => f.PatientId == patient.PatientId).Select(f => f.IsSynced).ToArray());
                }
            }
        }

        [Fact]
        public void UnpaidAccountSyncSendsAndChangesNothing()
        {
            string email = NewAccount();
            using (var a = new Device(email))
            {
                var patient = a.Profile.AddPatient("Anna", "Smith");

                // Only device A exists, so it stays current for the reads below.
                a.Sync();

                // Not even a failed run is recorded.
                Assert.Null(new SynchronizationService().GetLastSync());
                Assert.False(FenvavoService.GetPatientById(patient.PatientId).IsSynced);

                // Once paid, another device's sync runs and finds nothing of A's.
                Purchase(email);
                // B's constructor and Sync make it current, so GetPatients reads B's database. An
                // empty result means A's patient never reached the server.
                using (var b = new Device(email))
                {
                    b.Sync();
                    Assert.NotNull(new SynchronizationService().GetLastSuccessSync());
                    Assert.Empty(FenvavoService.GetPatients());
                }
            }
        }

        [Fact]
        public void WrongClockStopsTheSync()
        {
            string email = NewAccount();
            Purchase(email);
            using (var a = new Device(email))
            {
                var patient = a.Profile.AddPatient("Anna", "Smith");

                List<SyncMessage> messages;
                // Shifts the server's clock by an hour. The finally resets it even if Sync throws,
                // so later tests see a normal clock.
                Post("test/clock", new { offset_seconds = 3600 });
                try
                {
                    messages = a.Sync();
                }
                finally
                {
                    Post("test/clock", new { offset_seconds = 0 });
                }

                // The sync must report fix_datetime, record no run and leave the patient unsent.
                Assert.Contains(messages, m => m.Messge == "fix_datetime");
                Assert.Null(new SynchronizationService().GetLastSync());
                Assert.False(FenvavoService.GetPatientById(patient.PatientId).IsSynced);
            }
        }

        [Fact]
        public void SyncWhileAnotherIsOpenIsRolledBack()
        {
            string email = NewAccount();
            Purchase(email);
            // B is built first and A last, so A is current when its patient is added.
            using (var b = new Device(email))
            using (var a = new Device(email))
            {
                // B opens a sync: it posts a file whose content the server lacks, and stops there.
                var file = new { identifier = Guid.NewGuid().ToString(), patient_identifier = Guid.NewGuid().ToString(), hash = "0123" };
                // A sync posted by hand from B with a file hash the server lacks, which leaves B's
                // sync open on the server.
                Post("sync", new { device_id = b.Doctor.DeviceIdentificator, data = new { files = new[] { file } } }, b.Doctor.Token);
                var patient = a.Profile.AddPatient("Anna", "Smith");

                // A's sync meets B's open one and must be recorded locally as rolled back.
                a.Sync();

                var last = new SynchronizationService().GetLastSync();
                Assert.Equal(SyncLocalStatus.Rollbacked, last.Status);
                Assert.False(last.Success);
                Assert.False(FenvavoService.GetPatientById(patient.PatientId).IsSynced);

                // The server kept nothing of A's run: once B's sync is closed, B gets no patient.
                Post("sync/rollback", null, b.Doctor.Token);
                b.Sync();
                Assert.NotNull(new SynchronizationService().GetLastSuccessSync());
                Assert.Empty(FenvavoService.GetPatients());
            }
        }

        [Fact]
        public void RemovedFilesAndDeletedPatientAreGoneFromTheOtherDevice()
        {
            string email = NewAccount();
            Purchase(email);
            using (var a = new Device(email))
            using (var b = new Device(email))
            {
                a.Use();
                // More files than one batch of ten, so their removal is sent in two batches.
                var anna = a.Profile.AddPatient("Anna", "Smith", null, null, Enumerable.Range(1, 11).Select(i => PatientTests.NewFile(a.Profile, "Scan " + i, "x-ray " + i)).ToList());
                var john = a.Profile.AddPatient("John", "Doe", null, null, new List<PatientFile> { PatientTests.NewFile(a.Profile, "Consent", "signed") });
                a.Sync();
                b.Sync();
                // Read while B is current, so this is the folder on B's disk.
                string folderOnB = FenvavoService.GetPatientById(john.PatientId).ProfileFolder;

                a.Use();
                var edited = FenvavoService.GetPatient(anna.PatientId, true, true, true);
                // Empty lists remove all of Anna's interventions and files.
                FenvavoService.UpdatePatient(edited, new List<MedicalIntervention>(), new List<PatientFile>(), edited.ProfileFolder);
                FenvavoService.DeletePatient(FenvavoService.GetPatient(john.PatientId));
                a.Sync();
                // John is already gone on A after its sync.
                Assert.Null(FenvavoService.GetPatientById(john.PatientId));

                b.Sync();
                Assert.Null(FenvavoService.GetPatientById(john.PatientId));
                // Deleting the patient on A must also remove John's folder on B.
                Assert.False(Directory.Exists(folderOnB));
                using (var db = FenvavoDbService.GetDb())
                {
                    // Anna's eleven files and John's one must all be gone from B's database.
                    Assert.Empty(db.PatientFiles);
                }
            }
        }

        [Fact]
        public async Task PatientThatCannotBeSentStaysUnsentAndTheSyncEnds()
        {
            string email = NewAccount();
            Purchase(email);
            using (var a = new Device(email))
            {
                var patient = a.Profile.AddPatient("Anna", "Smith");
                var history = FenvavoService.GetPatientHistory(patient.PatientId);
                // The history is given Gender "Unknown". The test expects the sync to end without
                // sending the patient.
                history.Gender = "Unknown";
                FenvavoService.UpdatePatientHistory(history);

                // Run on the thread pool so a sync that hangs fails the test after one minute
                // instead of blocking it. The task itself is not cancelled.
                var sync = Task.Run(() => a.Sync());
                Assert.Same(sync, await Task.WhenAny(sync, Task.Delay(TimeSpan.FromMinutes(1))));

                Assert.False(FenvavoService.GetPatientById(patient.PatientId).IsSynced);
            }
        }

        private static string NewAccount()
        {
            // A new GUID each call, so accounts from different tests never meet on the server.
            return "doctor." + Guid.NewGuid().ToString("N") + "@example.com";
        }

        /// <summary>
        /// Signs in and stores the doctor as the login window does: Authorization.Login, then
        /// Setup, ClearDoctorInfo and InsertDoctorInfo.
        /// </summary>
        private static DoctorInfo Store(string email)
        {
            // Login signs in against the server. Fixed Culture and Pin complete the row before it
            // is stored.
            var doctor = new Authorization { Email = email, Password = "secret" }.Login();
            doctor.Culture = "en-US";
            doctor.Pin = "000";
            // Setup is done for this email, then any existing doctor row is cleared before the new
            // one is inserted.
            FenvavoService.Setup(doctor.Email);
            FenvavoService.ClearDoctorInfo();
            FenvavoService.InsertDoctorInfo(doctor);
            return doctor;
        }

        /// <summary>
        /// Test-only requests of the stand-in, or sync requests made by hand with a device's token.
        /// </summary>
        private static void Post(string path, object body, string token = null)
        {
            // A null body is sent as empty content, which the sync/rollback call uses.
            var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(body == null ? "" : JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json") };
            if (token != null)
            {
                request.Headers.Add("X-Auth-Token", token);
            }

            // .Result blocks on the call, and EnsureSuccessStatusCode throws on any non-success
            // status, which fails the test.
            using (var response = Client.SendAsync(request).Result)
            {
                response.EnsureSuccessStatusCode();
            }
        }

        private static byte[] Download(string token, string path)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, path);
            request.Headers.Add("X-Auth-Token", token);
            using (var response = Client.SendAsync(request).Result)
            {
                response.EnsureSuccessStatusCode();
                return response.Content.ReadAsByteArrayAsync().Result;
            }
        }

        /// <summary>
        /// Test-only: the account's purchase, which only a test may set.
        /// </summary>
        private static void Purchase(string email)
        {
            // Without this call the account stays unpaid.
            Post("test/purchase", new { email = email });
        }

        /// <summary>
        /// One device of an account: its own USERPROFILE root, signed in there with its own token
        /// and device id.
        /// </summary>
        private sealed class Device : IDisposable
        {
            private readonly string _email;

            public Device(string email)
            {
                _email = email;
                // TestProfile's constructor makes this profile current, then Store signs in and
                // stores the doctor there. The device stays current until another one is used.
                Profile = new TestProfile(email);
                Doctor = Store(email);
            }

            public TestProfile Profile { get; private set; }

            public DoctorInfo Doctor { get; private set; }

            /// <summary>
            /// Makes this device the current one; FenvavoService is static.
            /// </summary>
            public void Use()
            {
                // The folder is switched before Setup so Setup works on this device's paths.
                Environment.SetEnvironmentVariable("USERPROFILE", Profile.Root);
                FenvavoService.Setup(_email);
            }

            /// <summary>
            /// Runs FullDataSync on this device, which stays the current one, and returns what it
            /// reported through DataSynced.
            /// </summary>
            public List<SyncMessage> Sync()
            {
                Use();
                var messages = new List<SyncMessage>();
                // Kept in a variable so the same delegate can be removed afterwards. DataSynced is
                // static, so a leftover handler would keep collecting during later syncs.
                EventHandler<SyncMessage> collect = (sender, message) => messages.Add(message);
                SynchronizationService.DataSynced += collect;
                try
                {
                    new SynchronizationService().FullDataSync();
                }
                finally
                {
                    SynchronizationService.DataSynced -= collect;
                }

                return messages;
            }

            public void Dispose()
            {
                // Deletes the device's whole profile folder.
                Profile.Dispose();
            }
        }

        /// <summary>
        /// Starts the stand-in on the ApiBaseUrl address for these tests and stops it after them.
        /// </summary>
        public sealed class ServerFixture : IDisposable
        {
            /// <summary>
            /// Given the same address as Client, so the tests' requests reach this server.
            /// </summary>
            private readonly SyncServer.Server _server = new SyncServer.Server(ConfigurationManager.AppSettings["ApiBaseUrl"]);

            public ServerFixture()
            {
                _server.Start();
            }

            public void Dispose()
            {
                _server.Stop();
            }
        }
    }
}
