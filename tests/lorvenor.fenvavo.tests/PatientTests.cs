/*
 * Drives patient records through FenvavoService from end to end. The tests cover adding a patient
 * with history, interventions and files, and editing that renames the profile folder and replaces
 * the child lists. They also cover soft and permanent deletion, folder names for patients who
 * share a name and birth date, text and date search, and direct history and intervention inserts
 * and updates. Each test works inside a disposable TestProfile, whose AddPatient and AddPhoto
 * helpers seed the data. Results are read back through the service or the context from
 * FenvavoDbService.GetDb. Files and folders on disk are asserted alongside database rows, because
 * the tests expect both to change together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using lorvenor.fenvavo.data.access;
using Xunit;

namespace lorvenor.fenvavo.tests
{
    public class PatientTests
    {
        /// <summary>
        /// Builds an unsaved intervention with a new id and a fixed date and recommendation.
        /// Callers that insert it directly must set PatientId themselves.
        /// </summary>
        private static MedicalIntervention Intervention(string operation)
        {
            return new MedicalIntervention { MedicalInterventionId = Guid.NewGuid().ToString(), Operation = operation, Recomendation = "rest", Date = new DateTime(2020, 1, 1) };
        }

        /// <summary>
        /// A file as the add-file window hands it on: the picked file's full path and its bytes.
        /// </summary>
        internal static PatientFile NewFile(TestProfile profile, string title, string text)
        {
            // Spaces in the title become underscores, so "Consent form" is written as
            // Consent_form.txt. That name is what the stored record later reports as
            // OriginalFileName.
            string source = Path.Combine(profile.Root, title.Replace(" ", "_") + ".txt");
            File.WriteAllText(source, text);
            return new PatientFile { FileTitle = title, Description = "signed", Path = source, Contents = File.ReadAllBytes(source), Date = DateTime.Today };
        }

        [Fact]
        public void AddedPatientIsReadBackWithHistoryInterventionsAndFiles()
        {
            using (var profile = new TestProfile())
            {
                // By default AddPatient gives the patient a history whose allergy is penicillin,
                // and the first assertion below relies on that.
                var added = profile.AddPatient("Anna", "Smith", "new", new List<MedicalIntervention> { Intervention("Rhinoplasty"), Intervention("Otoplasty") }, new List<PatientFile> { NewFile(profile, "Consent form", "consent") });

                var patient = FenvavoService.GetPatient(added.PatientId, true, true, true);

                Assert.Equal("penicillin", patient.History.Allergy);
                // Both sides are sorted by operation name, so the check does not depend on the
                // order in which the service returns interventions.
                Assert.Equal(new[] { "Otoplasty", "Rhinoplasty" }, patient.MedicalInterventions.Select(i => i.Operation).OrderBy(o => o));
                var file = patient.Files.Single();
                Assert.Equal("Consent_form.txt", file.OriginalFileName);
                // The stored copy must sit in the Files subfolder of the patient's profile folder
                // and keep the picked file's contents.
                Assert.Equal(Path.Combine(patient.ProfileFolder, "Files"), Path.GetDirectoryName(file.FullPath));
                Assert.Equal("consent", File.ReadAllText(file.FullPath));
            }
        }

        [Fact]
        public void EditedPatientMovesFolderAndReplacesInterventionsAndFiles()
        {
            using (var profile = new TestProfile())
            {
                // Two files and a photo are seeded so the edit can show that the folder move
                // carries photos and files along with it.
                var added = profile.AddPatient("Anna", "Smith", null, new List<MedicalIntervention> { Intervention("Rhinoplasty") }, new List<PatientFile> { NewFile(profile, "Consent", "a"), NewFile(profile, "Scan", "b") });
                profile.AddPhoto(added, "face.jpg", new DateTime(2020, 1, 1));
                using (var db = FenvavoDbService.GetDb())
                {
                    // A stored file that has no ExternalID yet is still edited in place.
                    db.Database.ExecuteSqlCommand("Update PatientFiles set ExternalID=null where FileTitle='Scan'");
                }
                var patient = FenvavoService.GetPatient(added.PatientId, true, true, true);
                string oldFolder = patient.ProfileFolder;

                patient.FirstName = "Anne";
                patient.Files.Single(f => f.FileTitle == "Scan").Description = "X-ray";
                // The folder read before the rename goes in as the last argument. After the update
                // that folder must be gone, and the new folder name must start with the new first
                // name.
                FenvavoService.UpdatePatient(patient, new List<MedicalIntervention> { Intervention("Otoplasty") }, patient.Files.ToList(), oldFolder);

                var edited = FenvavoService.GetPatient(added.PatientId, true, true, true);
                Assert.False(Directory.Exists(oldFolder));
                Assert.StartsWith("Anne Smith", edited.ProfileFolderName);
                // The photo and its thumbnail must exist at the paths now reported, which shows
                // they moved with the folder.
                var photo = FenvavoService.GetPatientImages(added.PatientId).Single();
                Assert.True(File.Exists(photo.FullPath));
                Assert.True(File.Exists(photo.ThumbnailPath));
                Assert.Equal("Otoplasty", edited.MedicalInterventions.Single().Operation);

                var removedFile = edited.Files.Single(f => f.FileTitle == "Scan");
                Assert.Equal("X-ray", removedFile.Description);
                // Both files remain on disk, including the one whose ExternalID was cleared, so
                // editing its description neither dropped nor duplicated it.
                Assert.Equal(2, Directory.GetFiles(Path.Combine(edited.ProfileFolder, "Files")).Length);
                string editedFolder = edited.ProfileFolder;
                edited.FirstName = "Annie";
                // This second update passes only the Consent file. Scan must therefore be removed
                // from disk, while Consent keeps its contents through another folder rename.
                FenvavoService.UpdatePatient(edited, new List<MedicalIntervention>(), edited.Files.Where(f => f.FileTitle == "Consent").ToList(), editedFolder);

                var renamed = FenvavoService.GetPatient(added.PatientId, includeFiles: true);
                Assert.Equal("a", File.ReadAllText(renamed.Files.Single().FullPath));
                // UniqName is the name under which the Scan file was stored. Looking for it in the
                // renamed folder confirms the file was removed and not merely moved along.
                Assert.False(File.Exists(Path.Combine(renamed.ProfileFolder, "Files", removedFile.UniqName)));
            }
        }

        [Fact]
        public void DeletedPatientLosesPhotosAndFolderSoftOrPermanently()
        {
            using (var profile = new TestProfile())
            {
                // The two patients are deleted in the same way, except that the permanent flag is
                // true only for the second.
                var soft = profile.AddPatient("Anna", "Soft");
                var permanent = profile.AddPatient("Anna", "Gone");
                var softPhoto = profile.AddPhoto(soft, "a.jpg", DateTime.Today);
                profile.AddPhoto(permanent, "b.jpg", DateTime.Today);

                foreach (var item in new[] { soft, permanent })
                {
                    var patient = FenvavoService.GetPatient(item.PatientId);
                    FenvavoService.DeletePatient(patient, patient.PatientId == permanent.PatientId);
                    // Folder and photo removal is a separate call after DeletePatient. After both
                    // calls, neither the folder nor any photo remains for either patient.
                    FenvavoService.DeletePatientFolderAndProfImg(patient);
                    Assert.False(Directory.Exists(patient.ProfileFolder));
                    Assert.Empty(FenvavoService.GetPatientImages(patient.PatientId));
                }

                // A soft delete keeps the row with IsDeleted set, while a permanent delete leaves
                // nothing for GetPatientById. The soft patient's photo row is gone in both cases.
                Assert.True(FenvavoService.GetPatientById(soft.PatientId).IsDeleted);
                Assert.Null(FenvavoService.GetPatientById(permanent.PatientId));
                Assert.Null(FenvavoService.GetPatientImageById(softPhoto.PatientImageId));
            }
        }

        [Fact]
        public void PatientsWithTheSameNameAndBirthDateKeepTheirOwnFolders()
        {
            using (var profile = new TestProfile())
            {
                // Both patients get the same name and the same birth date from AddPatient, so each
                // needs its own folder. After the rename, the second one's folder carries the _1
                // suffix, as in "Anne Smith (01_02_1980_1)".
                var first = profile.AddPatient("Anna", "Smith");
                var second = profile.AddPatient("Anna", "Smith");
                profile.AddPhoto(first, "a.jpg", DateTime.Today);

                var renamed = FenvavoService.GetPatient(second.PatientId, true, true, true);
                renamed.FirstName = "Anne";
                FenvavoService.UpdatePatient(renamed, new List<MedicalIntervention>(), new List<PatientFile>(), second.ProfileFolder);
                renamed = FenvavoService.GetPatientById(second.PatientId);
                Assert.Equal("Anne Smith (01_02_1980_1)", renamed.ProfileFolderName);
                Assert.True(Directory.Exists(renamed.ProfileFolder));

                // Removing the second patient's folder must leave the first patient's folder
                // alone, and the first patient's photo file is checked afterwards.
                FenvavoService.DeletePatientFolderAndProfImg(renamed);

                Assert.NotEqual(first.ProfileFolder, second.ProfileFolder);
                Assert.True(File.Exists(FenvavoService.GetPatientImages(first.PatientId).Single().FullPath));
            }
        }

        [Fact]
        public void SearchFindsPatientsByEveryFieldAndPhotoDates()
        {
            using (var profile = new TestProfile())
            {
                // Smith has a file, Doe has a tagged photo and Major has an intervention. A
                // soft-deleted Anna and a system Anna are also added, so the searches can show
                // that both are left out.
                var anna = profile.AddPatient("Anna", "Smith", "Zebra allergy", null, new List<PatientFile> { NewFile(profile, "Consent form", "x") });
                var john = profile.AddPatient("John", "Doe");
                var mary = profile.AddPatient("Mary", "Major", null, new List<MedicalIntervention> { Intervention("Blepharoplasty") });
                profile.AddPhoto(john, "j.jpg", new DateTime(2020, 5, 1), null, "Scar");
                profile.AddPhoto(mary, "m.jpg", new DateTime(2021, 1, 1));
                var deleted = profile.AddPatient("Anna", "Deleted");
                FenvavoService.DeletePatient(FenvavoService.GetPatient(deleted.PatientId));
                using (var db = FenvavoDbService.GetDb())
                {
                    db.Patients.Add(new Patient { PatientId = Guid.NewGuid().ToString(), FirstName = "Anna", LastName = "System", IsSystem = true, BirthDate = DateTime.Today, CreateDate = DateTime.Today });
                    db.SaveChanges();
                }

                // Returns the matching last names sorted, so each assertion is independent of
                // result order.
                Func<string, DateTime?, DateTime?, string[]> search = (text, start, end) => FenvavoService.GetPatients(text, start, end).Select(p => p.LastName).OrderBy(n => n).ToArray();

                // "anna" finds only Smith even though two other Annas exist, so deleted and
                // IsSystem patients are excluded. ZEBRA and scar show that matching ignores case.
                Assert.Equal(new[] { "Smith" }, search("anna", null, null));
                Assert.Equal(new[] { "Smith" }, search("ZEBRA", null, null));
                // Penicillin matches every live patient, through the allergy that AddPatient puts
                // in each history.
                Assert.Equal(new[] { "Doe", "Major", "Smith" }, search("Penicillin", null, null));
                Assert.Equal(new[] { "Doe" }, search("scar", null, null));
                Assert.Equal(new[] { "Major" }, search("blephar", null, null));
                Assert.Equal(new[] { "Smith" }, search("consent", null, null));
                // With no text, the range covers the date of Doe's photo but not Major's, so only
                // Doe comes back.
                Assert.Equal(new[] { "Doe" }, search(null, new DateTime(2020, 4, 1), new DateTime(2020, 6, 1)));
                // Blank search text acts like no filter and lists all three live patients.
                Assert.Equal(new[] { "Doe", "Major", "Smith" }, search(" ", null, null));
            }
        }

        [Fact]
        public void HistoryAndInterventionsAreInsertedUpdatedAndDeleted()
        {
            using (var profile = new TestProfile())
            {
                // Passing withHistory false leaves the patient without a history, so the insert
                // below is the first history stored for it.
                var patient = profile.AddPatient("Anna", "Smith", withHistory: false);
                FenvavoService.InsertPatientHistory(new PatientHistory { PatientId = patient.PatientId, Address = "Maple street" });
                var history = FenvavoService.GetPatientHistory(patient.PatientId);
                history.Address = "Oak street";
                FenvavoService.UpdatePatientHistory(history);
                Assert.Equal("Oak street", FenvavoService.GetPatientHistory(patient.PatientId).Address);

                var kept = Intervention("Rhinoplasty");
                var removed = Intervention("Otoplasty");
                foreach (var intervention in new[] { kept, removed })
                {
                    // InsertMedicalIntervention takes a standalone intervention, so PatientId has
                    // to be set before each call.
                    intervention.PatientId = patient.PatientId;
                    FenvavoService.InsertMedicalIntervention(intervention);
                }
                kept.Recomendation = "ice";
                FenvavoService.UpdateMedicalIntervention(kept);
                // Deleting by id removes only Otoplasty. The updated recommendation and the single
                // remaining id then confirm the update and the delete.
                FenvavoService.DeleteMedicalIntervention(removed.MedicalInterventionId);

                Assert.Equal("ice", FenvavoService.GetMedicalIntervention(kept.MedicalInterventionId).Recomendation);
                Assert.Equal(kept.MedicalInterventionId, FenvavoService.GetMedicalInterventions(patient.PatientId).Single().MedicalInterventionId);
            }
        }
    }
}
