/*
 * Creates an isolated doctor profile under the temp folder and makes it the program's current one
 * by pointing USERPROFILE at it and calling FenvavoService.Setup. AddPatient and AddPhoto then
 * write through FenvavoService and FenvavoDbService, so they act on whichever profile was made
 * current last, not necessarily this one. Dispose deletes the folder tree. Test parallelisation is
 * off for the whole assembly because USERPROFILE and the service state are process-wide.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using lorvenor.fenvavo.data.access;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace lorvenor.fenvavo.tests
{
    /// <summary>
    /// A doctor's profile in a temporary USERPROFILE folder, set up the way the program does it,
    /// with the patients and photos a test needs.
    /// </summary>
    internal class TestProfile : IDisposable
    {
        public string Root { get; private set; }

        public TestProfile(string userName = "doctor@example.com")
        {
            // A new GUID folder for each instance, so profiles never share files.
            Root = Path.Combine(Path.GetTempPath(), "fenvavo-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("USERPROFILE", Root);
            FenvavoService.Setup(userName);
        }

        /// <summary>
        /// Adds a patient the way the add-patient window does: the folder first, then InsertPatient.
        /// </summary>
        public Patient AddPatient(string firstName, string lastName, string comment = null, List<MedicalIntervention> interventions = null, List<PatientFile> files = null, bool withHistory = true)
        {
            // A fixed birth date, whose dd_MM_yyyy form goes into the folder name.
            var birthDate = new DateTime(1980, 2, 1);
            var patient = new Patient
            {
                PatientId = Guid.NewGuid().ToString(),
                FirstName = firstName,
                LastName = lastName,
                BirthDate = birthDate,
                Comment = comment,
                ProfileFolderName = FenvavoService.GetProfileFolderName(firstName, lastName, birthDate.ToString("dd_MM_yyyy"), true)
            };
            if (withHistory)
            {
                // The history's allergy "penicillin" is what SyncTests expects to see on the other
                // device.
                patient.History = new PatientHistory { PatientId = patient.PatientId, Allergy = "penicillin", Date = birthDate };
            }
            // Null lists become empty ones before insertion.
            FenvavoService.InsertPatient(patient, interventions ?? new List<MedicalIntervention>(), files ?? new List<PatientFile>());
            return patient;
        }

        /// <summary>
        /// Writes a photo and its thumbnail and stores the row as ImportFile does; a photo without a
        /// patient goes to the import folder.
        /// </summary>
        public PatientImage AddPhoto(Patient patient, string fileName, DateTime date, string comment = null, params string[] tags)
        {
            // The photo goes into the patient's ProfileFolder, or into ImportPath when patient is
            // null.
            string path = Path.Combine(patient == null ? FenvavoService.ImportPath : patient.ProfileFolder, fileName);
            // A 40x20 JPEG plus a 20x10 thumbnail at the path FileService derives from it.
            WriteImage(path, 40, 20);
            string thumbnailPath = FileService.GetTImagePathFromImagePath(path);
            WriteImage(thumbnailPath, 20, 10);

            using (var db = FenvavoDbService.GetDb())
            {
                var image = new PatientImage
                {
                    FileName = fileName,
                    RelatedPath = path,
                    PatientId = patient?.PatientId,
                    ImageDate = date,
                    CreateDate = DateTime.Now,
                    LastModifiedDate = date,
                    ThumbnailPath = thumbnailPath,
                    ImageUniqID = Guid.NewGuid().ToString()
                };
                db.PatientImages.Add(image);
                // Tags and comment are applied on the same context before SaveChanges, so they are
                // saved in one call with the image row.
                FenvavoService.SetPatientImageTagsAndCommentImpl(image, tags, comment, db, true);
                db.SaveChanges();
                return image;
            }
        }

        public static void WriteImage(string path, int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Jpeg);
                File.WriteAllBytes(path, stream.ToArray());
            }
        }

        public void Dispose()
        {
            // Recursive, so everything the profile wrote under Root goes with it.
            Directory.Delete(Root, true);
        }
    }
}
