/*
 * Serves as the static data and file layer for one signed-in user's patient records. Each call
 * opens a short-lived context through FenvavoDbService.GetDb and reads or changes patients,
 * histories, interventions, attached files, images, tags, doctor info and view settings, keeping
 * folders and files on disk in step. Setup must run first: it fills the static UserBasePath,
 * PhotosPath and ImportPath that the path helpers combine, and GetAuthorizedUser calls it for the
 * stored user name. Reads mostly return untracked entities, so the update methods attach them to a
 * fresh context and mark them modified, and local changes set IsSynced to false.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Data.Entity;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Media.Imaging;
using lorvenor.fenvavo.data.access.Db;
using lorvenor.fenvavo.data.access.Helpers;
using System.Windows.Media;
using System.Windows;
using System.Drawing.Imaging;
using System.IO.IsolatedStorage;
using Microsoft.WindowsAPICodePack.Shell;
using System.Drawing;
using System.Text.RegularExpressions;

namespace lorvenor.fenvavo.data.access
{
    public static class FenvavoService
    {
        /// <summary>
        /// Name of the isolated-storage file, scoped to user and assembly, that holds the user name
        /// to sign in with on the next start. SetAuthtorizedUser writes it and GetAuthorizedUser
        /// reads it.
        /// </summary>
        private const string AuthFileName = "Auth.txt";
        /// <summary>
        /// Root folder of the current user's data, built by GetUserBasePath. It is null until Setup
        /// runs, and every path helper here depends on it.
        /// </summary>
        public static string UserBasePath;
        /// <summary>
        /// Set by Setup to the import folder under UserBasePath, which Setup also creates when it
        /// is missing.
        /// </summary>
        public static string ImportPath;
        /// <summary>
        /// Setup stores this as a full, rooted path. So Path.Combine(UserBasePath, PhotosPath, x)
        /// in GetProfilePath and GetFilePath resolves to PhotosPath\x, and the UserBasePath part
        /// drops out.
        /// </summary>
        public static string PhotosPath;

        /// <summary>
        /// Logout sets this to true. Nothing in this class reads or resets it.
        /// </summary>
        public static bool _forceInitializationOnNextCreate { get; set; }

        /// <summary>
        /// Returns the attached-files subfolder (FileHelper.FileFolderName) of a profile folder and
        /// creates it on first use, so later writes into it don't fail on a missing directory.
        /// </summary>
        public static string GetPatientFilesPath(string profileFolder)
        {
            string path = Path.Combine(profileFolder, FileHelper.FileFolderName);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            return path;
        }

        /// <summary>
        /// Builds the value stored in PatientFile.Path: profile folder name, files subfolder, bare
        /// file name. For example, C:\x\First Last (01_02_2020)\&lt;files&gt;\a.pdf becomes First
        /// Last (01_02_2020)\&lt;files&gt;\a.pdf. GetFilePath combines this with PhotosPath to
        /// point back at the file.
        /// </summary>
        public static string GetPatientFileRelativePath(string fullPath, string profileFolderName)
        {
            string filename = Path.GetFileName(fullPath);
            return Path.Combine(profileFolderName, FileHelper.FileFolderName, filename);
        }

        /// <summary>
        /// Takes the image's directory as the patient's ProfileFolder, so it only matches images
        /// that sit directly in a profile folder. Returns null when no patient has that folder and
        /// throws when more than one does.
        /// </summary>
        public static Patient GetPatientByImagePath(string path)
        {
            string profileFolder = Path.GetDirectoryName(path);
            using (var db = FenvavoDbService.GetDb())
            {
                return db.Patients.AsNoTracking().SingleOrDefault(patient => patient.ProfileFolder == profileFolder);
            }
        }

        /// <summary>
        /// Untracked lookup. Returns null when no row has the id and throws when more than one
        /// does.
        /// </summary>
        public static Patient GetPatientById(string patientId)
        {
            using (var db = FenvavoDbService.GetDb())
            {
                return db.Patients.AsNoTracking().SingleOrDefault(patient => patient.PatientId == patientId);
            }
        }

        /// <summary>
        /// Lists patients that are neither soft-deleted nor system rows, optionally narrowed by a
        /// case-insensitive text search and by image dates. A blank or whitespace search is treated
        /// as no search.
        /// </summary>
        public static ObservableCollection<Patient> GetPatients(string searchParam = null, DateTime? startDate = null, DateTime? endDate = null)
        {
            if (string.IsNullOrWhiteSpace(searchParam))
            {
                searchParam = null;
            }
            using (var db = FenvavoDbService.GetDb())
            {
                // Deleted and system patients are excluded before any other filter, so no search
                // or date range can bring them back.
                IQueryable<Patient> query = db.Set<Patient>()
                    .Where(p => !p.IsDeleted && !p.IsSystem)
                    .AsQueryable();

                if (!string.IsNullOrWhiteSpace(searchParam))
                {
                    // Both the search text and every searched column are lowercased, so the match
                    // ignores case. Contains becomes a substring test in the generated SQL.
                    searchParam = searchParam.ToLower();
                    // A patient matches when the text appears in any of these: the full name
                    // (first, a space, then last, so a search can span both parts), the comment,
                    // any history field, any image comment or tag name, any intervention's
                    // operation or recommendation, or any attached file's title or description.
                    query = query.Where(patient =>
                   (patient.FirstName + " " + patient.LastName).ToLower().Contains(searchParam)
                   || patient.Comment.ToLower().Contains(searchParam)
                   || patient.History.PersonalId.ToLower().Contains(searchParam)
                   || patient.History.Address.ToLower().Contains(searchParam)
                   || patient.History.Work.ToLower().Contains(searchParam)
                   || patient.History.BloodType.ToLower().Contains(searchParam)
                   || patient.History.RHFactor.ToLower().Contains(searchParam)
                   || patient.History.Allergy.ToLower().Contains(searchParam)
                   || patient.History.SurgicalIntervention.ToLower().Contains(searchParam)
                   || patient.History.InfectiousDiseases.ToLower().Contains(searchParam)
                   || patient.History.ChronicDiseases.ToLower().Contains(searchParam)
                   || patient.History.KeloidScars.ToLower().Contains(searchParam)
                   || patient.History.InsurancePolicyNumber.ToLower().Contains(searchParam)
                   || patient.History.InsuranceCompany.ToLower().Contains(searchParam)
                   || patient.Images.Any(image => image.Comment.ToLower().Contains(searchParam) || image.Tags.Any(tag => tag.Name.ToLower().Contains(searchParam)))
                   || patient.MedicalInterventions.Any(intervention => intervention.Operation.ToLower().Contains(searchParam) || intervention.Recomendation.ToLower().Contains(searchParam))
                   || patient.Files.Any(file => file.FileTitle.ToLower().Contains(searchParam) || file.Description.ToLower().Contains(searchParam))

                           );
                }

                // The two date filters are separate. With both set, a patient passes when one
                // image is on or after startDate and some image, not necessarily the same one, is
                // on or before endDate. A patient without images never passes a date filter.
                if (startDate != null)
                {
                    query = query.Where(patient => patient.Images.Any(image => image.ImageDate >= startDate));
                }

                if (endDate != null)
                {
                    query = query.Where(patient => patient.Images.Any(image => image.ImageDate <= endDate));
                }

                // ToList runs the query before the using block disposes the context, so the
                // collection holds loaded patients rather than a pending query.
                return new ObservableCollection<Patient>(query.ToList());
            }
        }

        /// <summary>
        /// The profile picture lives beside the database as
        /// &lt;DataFolderPath&gt;\&lt;patientId&gt;.profimg, not inside the profile folder. That is
        /// why deleting the folder alone does not remove it.
        /// </summary>
        public static string GetProfileImagePath(string patientId)
        {
            return string.Format(@"{0}\{1}.profimg", FenvavoDbService.DataFolderPath, patientId);
        }

        /// <summary>
        /// Does nothing when the patient has no profile image.
        /// </summary>
        private static void DeleteProfileImage(string patientId)
        {
            string path = GetProfileImagePath(patientId);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Recursively deletes the profile folder with all its photos and files, then deletes the
        /// profile image. Database rows are left as they are; DeletePatient deals with those.
        /// </summary>
        public static void DeletePatientFolderAndProfImg(Patient patient)
        {
            if (System.IO.Directory.Exists(patient.ProfileFolder))
            {
                System.IO.Directory.Delete(patient.ProfileFolder, true);
            }

            DeleteProfileImage(patient.PatientId);
        }

        /// <summary>
        /// Builds "First Last (extension)". Without create, it only returns that name and touches
        /// nothing on disk. With create, it makes the folder under PhotosPath, choosing a numbered
        /// variant when the name is taken, and returns the name actually created.
        /// </summary>
        public static string GetProfileFolderName(string firstName, string lastName, string extension, bool create = false)
        {
            var foldername = GenerateProfileFolderName(firstName, lastName, extension);
            var path = GetProfilePath(foldername);
            if (create)
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                else
                {
                    // Worked example: for First Last with extension 01_02_2020 and that folder
                    // taken, the loop first tries First Last (01_02_2020_1), then First Last
                    // (01_02_2020_2), and so on until one is free.
                    int i = 1;
                    while (Directory.Exists(path))
                    {
                        path = GetProfilePath(GenerateProfileFolderName(firstName, lastName, string.Format("{0}_{1}", extension, i)));
                        i++;
                    }

                    Directory.CreateDirectory(path);
                    // The returned name has to follow the suffix actually used, because
                    // UpdatePatient stores the result as ProfileFolderName.
                    foldername = Path.GetFileName(path);
                }
            }

            return foldername;
        }

        /// <summary>
        /// Fixes the date part to dd_MM_yyyy. For example, 5 March 2021 gives "First Last
        /// (05_03_2021)".
        /// </summary>
        public static string GenerateProfileFolderName(string firstName, string lastName, DateTime date)
        {
            string formatedDate = date.ToString("dd_MM_yyyy");
            return GenerateProfileFolderName(firstName, lastName, formatedDate);
        }

        private static string GenerateProfileFolderName(string firstName, string lastName, string dateFormatted)
        {
            // UpdatePatient later cuts the parenthesized last part back out of an existing folder
            // name, so this shape has to stay as it is.
            return string.Format("{0} {1} ({2})", firstName, lastName, dateFormatted);
        }

        public static string GetProfilePath(string folderName)
        {
            // Full path of a profile folder. The PhotosPath field explains why UserBasePath drops
            // out of this combine.
            return Path.Combine(UserBasePath, PhotosPath, folderName);
        }

        public static string GetFilePath(string fileRelativePath)
        {
            // Resolves a relative path such as the one from GetPatientFileRelativePath. If the
            // argument is already rooted, Path.Combine returns it unchanged.
            return Path.Combine(UserBasePath, PhotosPath, fileRelativePath);
        }

        /// <summary>
        /// Unlike most getters here, this one returns a tracked entity and eagerly loads only the
        /// collections asked for. Single throws when the id is missing or duplicated.
        /// </summary>
        public static Patient GetPatient(string patientId, bool includeHistory = false, bool includeMedicalInterventions = false, bool includeFiles = false)
        {
            using (var db = FenvavoDbService.GetDb())
            {
                // Typed as DbQuery so the Include calls, which return DbQuery, can be assigned
                // back to the same variable.
                System.Data.Entity.Infrastructure.DbQuery<Patient> dbQuery = db.Patients;

                if (includeHistory)
                    dbQuery = dbQuery.Include("History");

                if (includeMedicalInterventions)
                    dbQuery = dbQuery.Include("MedicalInterventions");

                if (includeFiles)
                    dbQuery = dbQuery.Include("Files");

                return dbQuery.Single(p => p.PatientId == patientId);
            }
        }

        /// <summary>
        /// Stamps the creation time, swaps the interventions for fresh copies bound to this
        /// patient, and writes the attached files to disk while adding their rows to entity.Files.
        /// One SaveChanges then inserts the patient together with all of them.
        /// </summary>
        public static void InsertPatient(Patient entity, List<MedicalIntervention> medicalInterventions, List<PatientFile> files)
        {
            entity.CreateDate = DateTime.Now;
            using (var db = FenvavoDbService.GetDb())
            {
                // Both lists must be non-null, because Select and foreach throw on a null source.
                entity.MedicalInterventions = RemapMedicalInterventions(entity, medicalInterventions);
                // entity.ProfileFolder and ProfileFolderName must already be set, because the
                // files are written under them and their stored paths are built from them.
                RemapPatientFiles(entity, files, db);
                entity.IsSynced = false;
                db.Patients.Add(entity);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Returns filepath unchanged when no file is there. Otherwise it bumps a " (n)" counter
        /// before the extension until the name is free. For example, with C:\f\report.pdf taken,
        /// number starts at 1 and is incremented before use, so the first try is C:\f\report
        /// (2).pdf.
        /// </summary>
        private static string GetUniqueFilePath(string filepath)
        {
            if (File.Exists(filepath))
            {
                string folder = Path.GetDirectoryName(filepath);
                string filename = Path.GetFileNameWithoutExtension(filepath);
                string extension = Path.GetExtension(filepath);
                int number = 1;

                // Group 1 captures everything before " (n)", folder included. Because that is
                // rooted, Path.Combine(folder, ...) keeps it whole and the result stays in the
                // same folder. For example, C:\f\report (2).pdf gives C:\f\report and 2, so the
                // next try is C:\f\report (3).pdf.
                Match regex = Regex.Match(filepath, @"(.+) \((\d+)\)\.\w+");

                if (regex.Success)
                {
                    filename = regex.Groups[1].Value;
                    number = int.Parse(regex.Groups[2].Value);
                }

                // A do-while loop, because the starting path is known to exist and at least one
                // new name has to be tried.
                do
                {
                    number++;
                    filepath = Path.Combine(folder, string.Format("{0} ({1}){2}", filename, number, extension));
                }
                while (File.Exists(filepath));
            }

            return filepath;
        }

        public static void UpdatePatient(Patient entity, List<MedicalIntervention> medicalInterventions, List<PatientFile> files, string oldProfileDirectory)
        {
            using (var db = FenvavoDbService.GetDb())
            {


                // Recovers the date part of the old folder name. For "First Last (01_02_2020)" the
                // last space sits before "(", so the substring starts two characters after it and
                // stops one short of ")", giving 01_02_2020. A suffixed "(01_02_2020_1)" yields
                // 01_02_2020_1.
                string oldprofileFolderName = new DirectoryInfo(oldProfileDirectory).Name;
                var lastSpaceIndex = oldprofileFolderName.LastIndexOf(" ");
                var dateFormatted = oldprofileFolderName.Substring(lastSpaceIndex + 2, oldprofileFolderName.Length - 3 - lastSpaceIndex);

                // Called without create, so this only rebuilds "First Last (date)" from the
                // current names. No folder is made and no suffix is added.
                var newProfileFolderName = GetProfileFolderName(entity.FirstName, entity.LastName, dateFormatted);
                var newProfilePath = GetProfilePath(newProfileFolderName);

                // A changed first or last name changes the computed path and counts as a rename.
                // The comparison is an exact string match, so oldProfileDirectory must have the
                // same form GetProfilePath produces.
                bool isNameChange = oldProfileDirectory != newProfilePath;

                if (isNameChange)
                {
                    // The folder is moved only when it exists. Directory.Move throws if
                    // newProfilePath already exists.
                    if (Directory.Exists(oldProfileDirectory))
                    {
                        System.IO.Directory.Move(oldProfileDirectory, newProfilePath);
                    }
                }

                entity.IsSynced = false;
                // Set before Attach, so the new folder name is saved with the rest of the patient.
                entity.ProfileFolderName = newProfileFolderName;

                db.Patients.Attach(entity);

                // Image paths that embed the old folder are rewritten by plain string replacement.
                // Paths that don't contain it are left alone. Every image of the patient is
                // flagged for sync either way.
                if (isNameChange)
                {
                    var patientImages = db.PatientImages.Where(image => image.PatientId == entity.PatientId).ToList();
                    foreach (var item in patientImages)
                    {
                        item.ThumbnailPath = item.ThumbnailPath.Replace(oldProfileDirectory, newProfilePath);
                        item.RelatedPath = item.RelatedPath.Replace(oldProfileDirectory, newProfilePath);
                        item.IsSynced = false;
                    }
                }

                // Attach leaves the entity Unchanged. Marking it Modified makes SaveChanges write
                // every column of the patient and its history, whatever the caller actually
                // edited.
                db.Entry(entity).State = System.Data.Entity.EntityState.Modified;
                // entity.History must be non-null here, because db.Entry throws on null.
                db.Entry(entity.History).State = System.Data.Entity.EntityState.Modified;

                // The interventions currently on the entity are deleted, and copies of the
                // incoming list are added below. An edit is therefore stored as a delete plus an
                // insert.
                if (entity.MedicalInterventions != null)
                {
                    if (entity.MedicalInterventions.Any())
                    {
                        db.MedicalInterventions.RemoveRange(entity.MedicalInterventions);
                    }
                }


                // The first save commits the patient update and the intervention deletions, so the
                // copies added next can reuse the same MedicalInterventionId values without
                // clashing with deleted entries the context still tracks. If either save throws,
                // the transaction is never committed and is rolled back when disposed.
                using (var transaction = db.Database.BeginTransaction())
                {
                    db.SaveChanges();

                    var medlist = RemapMedicalInterventions(entity, medicalInterventions);

                    db.MedicalInterventions.AddRange(medlist);

                    // RemapPatientFiles writes and deletes files on disk straight away, so a
                    // rollback of this transaction does not undo those disk changes.
                    RemapPatientFiles(entity, files, db);

                    db.SaveChanges();

                    transaction.Commit();
                }
            }

        }

        /// <summary>
        /// Builds a new object for each incoming intervention, keeping only id, date,
        /// recommendation and operation and setting PatientId to this patient. The caller's objects
        /// are never attached themselves.
        /// </summary>
        private static List<MedicalIntervention> RemapMedicalInterventions(Patient entity, List<MedicalIntervention> medicalInterventions)
        {
            return medicalInterventions.Select(medInt => new MedicalIntervention
            {
                MedicalInterventionId = medInt.MedicalInterventionId,

                Date = medInt.Date,
                Recomendation = medInt.Recomendation,
                Operation = medInt.Operation,
                PatientId = entity.PatientId

            }).ToList();
        }

        /// <summary>
        /// Every incoming file is written to disk again under a new GUID name, even when it already
        /// has a row, and the copy it had is deleted. Files of the patient whose id is not in the
        /// incoming list are treated as removed: synced ones are soft-deleted so the removal can
        /// sync, unsynced ones lose their row, and in both cases the disk copy is deleted.
        /// </summary>
        private static void RemapPatientFiles(Patient entity, List<PatientFile> patientFiles, FenvavoDbContext db)
        {
            // Files go into the files subfolder of the current ProfileFolder, which is created if
            // missing. After a rename, that is already the new folder.
            string pathToSave = GetPatientFilesPath(entity.ProfileFolder);

            // Ids of all incoming files. A stored file whose id is missing from this list is
            // treated as removed further down.
            var newFileIds = new List<int>();

            foreach (var file in patientFiles)
            {
                newFileIds.Add(file.PatientFileId);
                // Starts as a fresh row and is replaced by the matching stored file when one is
                // found.
                PatientFile fileInDb = new PatientFile();

                // An incoming file is matched to an existing row by ExternalID, or by its row id when
                // it has none. Without either, a new row is created.
                if (!string.IsNullOrEmpty(file.ExternalID) || file.PatientFileId > 0)
                {
                    // Only entity.Files is searched, so stored files must already be loaded on the
                    // patient to be matched. An incoming file with ExternalID "x" matches the
                    // stored file whose ExternalID is "x", whatever its row id.
                    var dbFile = entity.Files?.FirstOrDefault(f => string.IsNullOrEmpty(file.ExternalID) ? f.PatientFileId == file.PatientFileId : f.ExternalID == file.ExternalID);
                    if (dbFile != null)
                    {
                        fileInDb = dbFile;
                    }
                }

                // Copies the caller's fields onto the row and resets its sync flags. The Path set
                // there is overwritten a few lines below.
                fileInDb.RemapFile(file, entity.PatientId);

                // A row id of zero or less means the row is new. It is added through the patient's
                // collection and inserted in the same save as the patient.
                if (fileInDb.PatientFileId <= 0)
                {
                    if (entity.Files == null)
                    {
                        entity.Files = new List<PatientFile>();
                    }

                    entity.Files.Add(fileInDb);
                }
                else
                {
                    // A stored file was attached with the caller's edits already on it, so they
                    // are saved as a whole.
                    db.Entry(fileInDb).State = EntityState.Modified;
                }

                // The disk name is a new GUID (32 hex digits) plus the original extension, so
                // files with the same title never share a name on disk. GetUniqueFilePath only
                // steps in if that name already exists.
                string extension = Path.GetExtension(file.FullPath);
                string uniqueName = Guid.NewGuid().ToString("N") + extension;
                string filepath = GetUniqueFilePath(Path.Combine(pathToSave, uniqueName));
                // RemapFile leaves UniqName untouched, so this still names the disk copy from the
                // last save. That copy is removed once the new one is written.
                string previousCopy = fileInDb.UniqName;

                fileInDb.Path = GetPatientFileRelativePath(filepath, entity.ProfileFolderName);
                fileInDb.UniqName = uniqueName;
                // file.Contents must hold the whole file. A new copy is written even when only the
                // title or description changed.
                File.WriteAllBytes(filepath, file.Contents);

                if (previousCopy != null)
                {
                    // The old copy is deleted only after the new one is written, so a failed write
                    // leaves the previous copy in place.
                    File.Delete(Path.Combine(pathToSave, previousCopy));
                }
            }

            // Only files already on entity.Files are checked. Files of the patient that were never
            // loaded onto it are neither kept nor removed here.
            var questionableFiles = entity.Files?.Where(f => newFileIds != null && !newFileIds.Contains(f.PatientFileId)).ToList();
            if (questionableFiles != null && questionableFiles.Count() > 0)
            {
                for (int i = questionableFiles.Count() - 1; i >= 0; i--)
                {
                    var file = questionableFiles[i];
                    if (file.IsSynced)
                    {
                        file.IsDeleted = true;
                        file.IsSynced = false;
                    }
                    else
                    {
                        db.Entry(file).State = EntityState.Deleted;
                    }

                    // The copy is deleted where it is now: a rename has already moved the folder
                    // that the file's Path still names.
                    File.Delete(Path.Combine(pathToSave, file.UniqName));
                }
            }
        }

        /// <summary>
        /// Overwrites the user-editable fields of the target with the incoming values and marks it
        /// unsynced, not deleted, downloaded and changed now. Row id, ExternalID and UniqName are
        /// left as they were, which RemapPatientFiles relies on to match rows and find the old disk
        /// copy.
        /// </summary>
        private static void RemapFile(this PatientFile fileToChange, PatientFile newFile, string pateintId)
        {
            if (fileToChange == null)
            {
                fileToChange = new PatientFile()
                {
                    PatientId = pateintId
                };
            }

            fileToChange.Date = newFile.Date;
            fileToChange.Contents = newFile.Contents;
            fileToChange.FileTitle = newFile.FileTitle;
            fileToChange.Description = newFile.Description;
            // Keeps only the file-name part of the caller's full path. For example,
            // C:\docs\scan.pdf gives scan.pdf.
            fileToChange.OriginalFileName = System.IO.Path.GetFileName(newFile.FullPath);
            fileToChange.Path = newFile.Path;
            fileToChange.IsSynced = false;
            fileToChange.IsDeleted = false;
            fileToChange.IsDownloaded = true;
            fileToChange.LastChangeDate = DateTime.Now;
        }

        /// <summary>
        /// Deletes the patient's image rows after clearing their tag links. Then it either deletes
        /// the patient row or, by default, soft-deletes it and flags it for sync.
        /// entityPatient.Images must be loaded, because only that collection is walked. Files on
        /// disk are left to DeletePatientFolderAndProfImg.
        /// </summary>
        public static void DeletePatient(Patient entityPatient, bool deletePermanetly = false)
        {
            using (var db = FenvavoDbService.GetDb())
            {
                db.Patients.Attach(entityPatient);

                foreach (var image in entityPatient.Images.ToList())
                {
                    // Removes only the image-tag links. Tag rows stay even when no image uses them
                    // any more, and GetTags leaves such tags out.
                    image.Tags.Clear();
                    db.Entry(image).State = EntityState.Deleted;
                }

                if (deletePermanetly)
                {
                    db.Entry(entityPatient).State = EntityState.Deleted;
                }
                else
                {
                    entityPatient.IsDeleted = true;
                    entityPatient.IsSynced = false;
                }

                db.SaveChanges();
            }
        }

        /// <summary>
        /// Find looks up by primary key, so histories are keyed by the patient id. Returns null
        /// when there is none.
        /// </summary>
        public static PatientHistory GetPatientHistory(string patientId)
        {
            using (var db = FenvavoDbService.GetDb())
            {
                return db.PatientHistories.Find(patientId);
            }
        }

        public static void InsertPatientHistory(PatientHistory entity)
        {
            using (var db = FenvavoDbService.GetDb())
            {
                db.PatientHistories.Add(entity);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Attaches a detached history and marks it Modified, so the whole row is overwritten with
        /// the caller's values.
        /// </summary>
        public static void UpdatePatientHistory(PatientHistory entity)
        {
            using (var db = FenvavoDbService.GetDb())
            {
                db.PatientHistories.Attach(entity);
                db.Entry(entity).State = EntityState.Modified;
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Single throws when no intervention has the id.
        /// </summary>
        public static MedicalIntervention GetMedicalIntervention(string medicalInterventionId)
        {
            using (var db = FenvavoDbService.GetDb())
            {
                return db.Set<MedicalIntervention>().AsNoTracking().Single(intervention => intervention.MedicalInterventionId == medicalInterventionId);
            }
        }

        /// <summary>
        /// Returns images not yet assigned to any patient (Patient is null), with tags loaded and
        /// sorted by ImageDate in the requested direction.
        /// </summary>
        public static IEnumerable<PatientImage> GetImportedImages(bool sortAscending)
        {
            using (var db = FenvavoDbService.GetDb())
            {
                var query = db.PatientImages.Include("Patient").Include("Tags").AsNoTracking().AsQueryable();

                query = query.Where(image => image.Patient == null);

                if (sortAscending)
                {
                    query = query.OrderBy(image => image.ImageDate);
                }
                else
                {
                    query = query.OrderByDescending(image => image.ImageDate);
                }

                return query.ToList();
            }
        }

        public static IEnumerable<PatientImage> GetPatientImages(string patientId = null, IEnumerable<string> tags = null, string comment = null, DateTime? startDate = null, DateTime? endDate = null, bool sortAscending = true)
        {
            using (var db = FenvavoDbService.GetDb())
            {
                // Parameters are positional: @p0 comment, @p1 startDate, @p2 endDate, @p3
                // patientId, and from @p4 on the tags, in the order of the parameters list below.
                // The comment test compares lowercased text with Instr, and any position above
                // zero counts as a match. The template must contain no braces other than {0} and
                // {1}, because string.Format reads them as placeholders.
                string querytemplate = @" SELECT 
	[PatientImages].[PatientImageId] AS [PatientImageId], 
	[PatientImages].[FileName] AS [FileName], 
	[PatientImages].[RelatedPath] AS [RelatedPath], 
	[PatientImages].[PatientId] AS [PatientId], 
	[PatientImages].[Comment] AS [Comment], 
	[PatientImages].[ThumbnailPath] AS [ThumbnailPath], 
	[PatientImages].[ImageDate] AS [ImageDate], 
	[PatientImages].[LastModifiedDate] AS [LastModifiedDate], 
	[PatientImages].[ImageUniqID] AS [ImageUniqID], 
	[PatientImages].[IsDeleted] AS [IsDeleted], 
	[PatientImages].[IsSynced] AS [IsSynced], 
	[PatientImages].[IsSuccess] AS [IsSuccess], 
	[PatientImages].[SyncID] AS [SyncID], 
	[PatientImages].[Message] AS [Message], 
	[PatientImages].[FileURL] AS [FileURL], 
	[PatientImages].[IsDownloaded] AS [IsDownloaded], 
	[Patients].[PatientId] AS [PatientId1], 
	[Patients].[FirstName] AS [FirstName], 
	[Patients].[LastName] AS [LastName], 
	[Patients].[BirthDate] AS [BirthDate], 
	[Patients].[CreateDate] AS [CreateDate], 
	[Patients].[ProfileFolderName] AS [ProfileFolderName], 
	[Patients].[Comment] AS [Comment1]
	FROM  [PatientImages] AS [PatientImages]
	LEFT OUTER JOIN [Patients] AS [Patients] ON [PatientImages].[PatientId] = [Patients].[PatientId]
	WHERE [PatientImages].[PatientId] IS NOT NULL AND 
	(@p0 is null or
		(
		Instr(lower(PatientImages.Comment), lower(@p0))
       )
	) 
{0}
	and
	(
	@p1 is null or ImageDate >= @p1
	)
	and
	(
	@p2 is null or ImageDate <= @p2
	)
	and
	(
	@p3 is null or PatientImages.PatientId = @p3
	)
   {1}
";

                // Null tags are treated like an empty list, which adds no tag condition.
                var tagList = tags != null ? tags.ToList() : new List<string>();

                // An image passes when at least one of its tags equals any given name, ignoring
                // case. For example, tags ["A","B"] become lower(@p4),lower(@p5), bound to the
                // values appended after the four fixed parameters.
                string tagsQueryCondition = tagList.Any() ? @"and
		EXISTS( SELECT  1 AS [C1] FROM [PatientImageTags] 
				INNER join Tags 
				on PatientImageTags.Tag_TagId = Tags.TagId
				WHERE PatientImageTags.[PatientImage_PatientIMageId] = [PatientImages].PatientImageId AND lower([Tags].[Name]) in (" + string.Join(",", tagList.Select((tag, index) => "lower(@p" + (index + 4) + ")")) + "))" : string.Empty;

                // The ORDER BY text has only two possible forms, asc or desc, taken from the flag.
                string querySort = " order by ImageDate " + (sortAscending ? "asc" : "desc");

                // Null values stay in the list so that positions keep lining up with @p0 to @p3.
                var parameters = new List<object> { comment, startDate, endDate, patientId };
                parameters.AddRange(tagList);

                // The Patients columns use aliases such as PatientId1 and Comment1 so they don't
                // collide with the image columns of the same name.
                return db.PatientImages.SqlQuery(string.Format(querytemplate, tagsQueryCondition, querySort), parameters.ToArray()).ToList();
            }
        }

        /// <summary>
        /// Returns the one patient that all given images share, or null when they belong to more
        /// than one. An image without a patient adds null to the distinct set, so a mix of assigned
        /// and unassigned images also counts as more than one. With no matching images at all,
        /// Single throws.
        /// </summary>
        public static Patient GetPatientIfSameForAllImages(IEnumerable<int> imageIds)
        {
            using (var db = FenvavoDbService.GetDb())
            {
                // Distinct runs in the database, so each patient counts once however many of its
                // images were selected.
                var patients = GetPatientImagesQueryById(db, false, imageIds.ToArray()).Select(image => image.Patient).Distinct();

                if (patients.Count() > 1)
                {
                    return null;
                }

                return patients.Single();
            }
        }

        public static List<MedicalIntervention> GetMedicalInterventions(string patientId)
        {
            using (var db = FenvavoDbService.GetDb())
            {
                return db.Set<MedicalIntervention>().AsNoTracking().Where(intervention => intervention.PatientId == patientId).ToList();
            }
        }

        public static void InsertMedicalIntervention(MedicalIntervention entity)
        {
            using (var db = FenvavoDbService.GetDb())
            {
                db.Set<MedicalIntervention>().Add(entity);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Marks the attached intervention Modified, so every column is overwritten with the
        /// caller's values.
        /// </summary>
        public static void UpdateMedicalIntervention(MedicalIntervention entity)
        {
            using (var db = FenvavoDbService.GetDb())
            {
                db.MedicalInterventions.Attach(entity);
                db.Entry(entity).State = EntityState.Modified;
                db.SaveChanges();
            }
        }


        /// <summary>
        /// True when any selected image has a non-empty comment. A comment of only spaces still
        /// counts. An empty selection gives false.
        /// </summary>
        public static bool IsAnyImageCommented(IEnumerable<int> selectedImageIds)
        {
            using (var db = FenvavoDbService.GetDb())
            {
                if (GetPatientImagesQueryById(db, false, selectedImageIds.ToArray()).Any(image => image.Comment != null && image.Comment != ""))
                {
                    return true;
                }


                return false;
            }
        }

        /// <summary>
        /// True when any selected image has at least one tag. An empty selection gives false.
        /// </summary>
        public static bool IsAnyImageTagged(IEnumerable<int> selectedImageIds)
        {
            using (var db = FenvavoDbService.GetDb())
            {
                if (GetPatientImagesQueryById(db, false, selectedImageIds.ToArray()).Any(image => image.Tags.Any()))
                {
                    return true;
                }

                return false;
            }
        }


        /// <summary>
        /// Find returns null for an unknown id, and db.Entry then throws on null, so the id has to
        /// exist.
        /// </summary>
        public static void DeleteMedicalIntervention(string MedicalInterventionId)
        {
            using (var db = FenvavoDbService.GetDb())
            {
                var intervention = db.MedicalInterventions.Find(MedicalInterventionId);
                db.Entry(intervention).State = EntityState.Deleted;
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Returns the first doctor row, or null when there is none. ToList loads every row before
        /// FirstOrDefault picks one.
        /// </summary>
        public static DoctorInfo GetDoctorInfo()
        {
            using (var db = FenvavoDbService.GetDb())
            {
                return db.Set<DoctorInfo>().AsNoTracking().ToList().FirstOrDefault();
            }
        }

        public static void InsertDoctorInfo(DoctorInfo entity)
        {
            using (var db = FenvavoDbService.GetDb())
            {
                db.Set<DoctorInfo>().Add(entity);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Sets the flag and writes the whole row, so the Pin value already on the entity is saved
        /// with it.
        /// </summary>
        public static void SetPin(DoctorInfo entity)
        {
            using (var db = FenvavoDbService.GetDb())
            {
                entity.PinIsSet = true;
                db.Set<DoctorInfo>().Attach(entity);
                db.Entry(entity).State = EntityState.Modified;
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Clears both the flag and the stored PIN in one update.
        /// </summary>
        public static void RemovePin(DoctorInfo entity)
        {
            using (var db = FenvavoDbService.GetDb())
            {
                entity.PinIsSet = false;
                entity.Pin = null;
                db.Set<DoctorInfo>().Attach(entity);
                db.Entry(entity).State = EntityState.Modified;
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Deletes every doctor row. Logout calls it, and GetAuthorizedUser calls it when the
        /// stored token has expired.
        /// </summary>
        public static void ClearDoctorInfo()
        {
            using (var db = FenvavoDbService.GetDb())
            {
                var doctorInfos = db.Set<DoctorInfo>().ToList();
                db.Set<DoctorInfo>().RemoveRange(doctorInfos);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Writes the whole doctor row as the caller holds it. Nothing here sets a field, so the
        /// new culture must already be on the entity.
        /// </summary>
        public static void SetCulture(DoctorInfo entity)
        {
            using (var db = FenvavoDbService.GetDb())
            {
                db.Set<DoctorInfo>().Attach(entity);
                db.Entry(entity).State = EntityState.Modified;
                db.SaveChanges();
            }
        }

        /// <summary>
        /// GetDoctorInfo reads through its own untracked context, and the row is then attached here
        /// so the flag can be saved. If no doctor row exists, Attach receives null and throws.
        /// </summary>
        public static void DismissHelp()
        {
            using (var db = FenvavoDbService.GetDb())
            {
                DoctorInfo info = GetDoctorInfo();
                db.Set<DoctorInfo>().Attach(info);


                info.HelpDismissed = true;
                db.Entry(info).State = EntityState.Modified;
                db.SaveChanges();
            }
        }


        /// <summary>
        /// Returns null for text that DateTime.TryParse can't read under the current culture.
        /// </summary>
        private static DateTime? GetDate(string DateString)
        {
            DateTime result;
            if (DateTime.TryParse(DateString, out result))
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// The month name follows the current culture. For example, under English, "2021-03-05"
        /// gives "05 March, 2021". Returns null when the text does not parse.
        /// </summary>
        private static string GetFormatedBirthDate(string DateString)
        {
            DateTime result;
            if (!DateTime.TryParse(DateString, out result))
            {
                return null;
            }

            return result.ToString("dd MMMM, yyyy");
        }

        /// <summary>
        /// ImageConverter encodes the image into a byte array. A null image gives null.
        /// </summary>
        private static byte[] imageToByteArray(System.Drawing.Image x)
        {
            if (x == null)
            {
                return null;
            }

            var converter = new System.Drawing.ImageConverter();
            return (byte[])converter.ConvertTo(x, typeof(byte[]));
        }

        /// <summary>
        /// Reads the shell Keywords property. Returns an empty array when the file has none and
        /// null when the read or the cast fails.
        /// </summary>
        private static string[] GetFileTags(string FilePath)
        {
            try
            {
                return (string[])ShellFile.FromFilePath(FilePath).Properties.System.Keywords.ValueAsObject ?? new string[0];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the shell Comment property. A missing comment and a failed read both give an empty
        /// string, so callers can't tell them apart.
        /// </summary>
        private static string GetFileComment(string FilePath)
        {
            try
            {
                return ShellFile.FromFilePath(FilePath).Properties.System.Comment.Value ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The EXIF date-taken text has the form yyyy:MM:dd HH:mm:ss, which DateTime.Parse can't
        /// read. Replacing only the first two colons gives 2021-03-05 14:20:00 from 2021:03:05
        /// 14:20:00.
        /// </summary>
        public static DateTime? GetDateTakenFromImage(string path)
        {
            try
            {
                Regex pattern = new Regex(":");
                // Opening with validation off reads the metadata without checking the whole image.
                // The stream must stay open while the image is in use, hence the nested usings.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                using (Image img = Image.FromStream(fs, false, false))
                {
                    System.Drawing.Imaging.PropertyItem propItem = img.GetPropertyItem(FileService.DateTakenPropertyItemId);
                    return DateTime.Parse(pattern.Replace(Encoding.UTF8.GetString(propItem.Value), "-", 2));
                }
            }
            catch
            {
                // A missing property, unparseable text or unreadable file all return null, so
                // callers can fall back to another date.
                return null;
            }
        }

        /// <summary>
        /// Restores the last signed-in user. It reads the user name from isolated storage and, if
        /// that user's folder still exists, runs Setup and returns the stored doctor row. It
        /// returns null when the file is missing or blank, the folder is gone, there is no doctor
        /// row, or the token has expired.
        /// </summary>
        public static DoctorInfo GetAuthorizedUser()
        {
            using (var isoFile = IsolatedStorageFile.GetStore(IsolatedStorageScope.User | IsolatedStorageScope.Assembly, null, null))
            {
                if (!isoFile.FileExists(AuthFileName))
                {
                    return null;
                }

                string userName = null;

                using (var stream = new IsolatedStorageFileStream(AuthFileName, FileMode.Open, isoFile))
                using (var sr = new StreamReader(stream))
                {
                    userName = sr.ReadToEnd().Trim();
                }

                if (!string.IsNullOrWhiteSpace(userName))
                {
                    if (!Directory.Exists(GetUserBasePath(userName)))
                    {
                        return null;
                    }
                    // Setup has to run before GetDoctorInfo, because it points the database
                    // service at this user's data. It also rewrites the auth file with the same
                    // name.
                    Setup(userName);
                    var doctorInfo = GetDoctorInfo();
                    if (doctorInfo == null)
                    {
                        return null;
                    }

                    // A default expiration date is read as no expiry. An expired token clears the
                    // doctor row, so the next sign-in starts fresh.
                    if (doctorInfo.TokenExpirationDate != default(DateTime) && doctorInfo.TokenExpirationDate < DateTime.Now)
                    {
                        FenvavoService.ClearDoctorInfo();
                        return null;
                    }

                    return doctorInfo;
                }

                return null;
            }
        }

        /// <summary>
        /// Sets the static paths for a user, creates the base, photos and import folders if
        /// missing, sets up that user's database and records the user as signed in. It must run
        /// before any path helper here is used.
        /// </summary>
        public static void Setup(string userName)
        {
            UserBasePath = GetUserBasePath(userName);

            // Stored as a full path. The PhotosPath field explains how the path helpers combine
            // it.
            PhotosPath = Path.Combine(UserBasePath, "Photos");
            ImportPath = Path.Combine(UserBasePath, FileHelper.ImportFolderName);
            var dirPathes = new string[] { UserBasePath, PhotosPath, ImportPath };

            foreach (var dir in dirPathes)
            {
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
            }

            FenvavoDbService.Setup(userName, UserBasePath);
            SetAuthtorizedUser(userName);
        }

        /// <summary>
        /// Deletes the doctor row, empties the auth file so the next start asks for sign-in, and
        /// raises the flag. Folders and patient data stay on disk.
        /// </summary>
        public static void Logout()
        {
            ClearDoctorInfo();
            SetAuthtorizedUser(null);
            _forceInitializationOnNextCreate = true;
        }

        /// <summary>
        /// FileMode.Create truncates an existing file, so passing null leaves it empty.
        /// GetAuthorizedUser reads an empty file as no user.
        /// </summary>
        public static void SetAuthtorizedUser(string userName)
        {
            using (var isoFile = IsolatedStorageFile.GetStore(IsolatedStorageScope.User | IsolatedStorageScope.Assembly, null, null))
            using (var stream = new IsolatedStorageFileStream(AuthFileName, FileMode.Create, isoFile))
            using (var sw = new StreamWriter(stream))
            {
                sw.Write(userName);
            }

        }

        /// <summary>
        /// Chooses which screen's arrange-and-sort setting is read or written. Each value maps to
        /// one slot of the single UserSettings row.
        /// </summary>
        public enum ArrangeAndSortSettingType
        {
            PatientDetails = 0,
            AllPhotos = 1,
            Import = 2,
            PatientList = 3
        }

        /// <summary>
        /// Loads the single UserSettings row, or creates it on first use, and replaces the slot for
        /// the given screen. The other slots are kept. SingleOrDefault throws if more than one
        /// settings row exists.
        /// </summary>
        public static void SaveArrangeAndSortSetting(int arrange, bool ascending, FenvavoService.ArrangeAndSortSettingType type, string sortBy = null, int? zoomValue = null)
        {
            using (var db = FenvavoDbService.GetDb())
            {
                var settings = db.Set<UserSettings>().SingleOrDefault();

                if (settings == null)
                {
                    settings = new UserSettings();
                    db.Set<UserSettings>().Add(settings);
                }

                // A new object each time, so the stored slot is replaced rather than edited in
                // place.
                var arrangeAndSort = new ArrangeAndSortSetting()
                {
                    Arrange = arrange,
                    Ascending = ascending,
                    SortBy = sortBy,
                    ZoomValue = zoomValue
                };

                switch (type)
                {
                    case ArrangeAndSortSettingType.PatientDetails:
                        settings.PatientDetails = arrangeAndSort;
                        break;
                    case ArrangeAndSortSettingType.AllPhotos:
                        settings.AllPhotos = arrangeAndSort;
                        break;
                    case ArrangeAndSortSettingType.Import:
                        settings.ImportPhotos = arrangeAndSort;
                        break;
                    case ArrangeAndSortSettingType.PatientList:
                        settings.PatientsList = arrangeAndSort;
                        break;
                }

                db.SaveChanges();
            }
        }

        /// <summary>
        /// Returns null when nothing has been saved yet, or for an enum value outside the four
        /// cases.
        /// </summary>
        public static ArrangeAndSortSetting GetArrangeAndSortSetting(FenvavoService.ArrangeAndSortSettingType type)
        {
            using (var db = FenvavoDbService.GetDb())
            {
                var settings = db.Set<UserSettings>().SingleOrDefault();

                if (settings == null)
                {
                    return null;
                }

                switch (type)
                {
                    case ArrangeAndSortSettingType.PatientDetails:
                        return settings.PatientDetails;
                    case ArrangeAndSortSettingType.AllPhotos:
                        return settings.AllPhotos;
                    case ArrangeAndSortSettingType.Import:
                        return settings.ImportPhotos;
                    case ArrangeAndSortSettingType.PatientList:
                        return settings.PatientsList;
                }

                return null;
            }
        }

        /// <summary>
        /// Accepts only .bmp, .jpg, .png and .gif, ignoring case. Path.GetExtension includes the
        /// dot, so "B.JPG" lowercased gives ".jpg". Other spellings such as .jpeg are rejected.
        /// </summary>
        public static bool CanImportFile(string item)
        {
            if (!new string[] { ".bmp", ".jpg", ".png", ".gif" }.Contains(Path.GetExtension(item.ToLower())))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Loads the image tracked, updates its tags and comment, flags it for sync and saves. An
        /// unknown id leaves image null, and the Impl call then throws.
        /// </summary>
        public static void SetPatientImageTagsAndComment(int imageId, string comment, IEnumerable<string> tags, bool clearExisting)
        {
            using (var db = FenvavoDbService.GetDb())
            {
                PatientImage image = GetPatientImagesQueryById(db, true, imageId).SingleOrDefault();
                SetPatientImageTagsAndCommentImpl(image, tags, comment, db, clearExisting);
                image.IsSynced = false;
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Rebuilds the image's tag list from names. Stored Tag rows are reused by exact name, and
        /// new Tag objects are created for names not found. db is used only for lookups, and
        /// nothing is saved here.
        /// </summary>
        public static void SetPatientImageTagsAndCommentImpl(PatientImage image, IEnumerable<string> tags, string comment, FenvavoDbContext db, bool clearExistingTagsAndComments)
        {
            if (tags == null)
            {
                tags = new List<string>();
            }

            if (image.Tags == null)
            {
                image.Tags = new List<Tag>();
            }

            // In append mode the old tag names are kept and the new comment is joined to the old
            // one with a space. For example, "old" and "new" give "old new", and a null old
            // comment gives " new".
            if (!clearExistingTagsAndComments)
            {
                var existTags = image.Tags.Select(tag => tag.Name).ToList();
                existTags.AddRange(tags);
                tags = existTags;

                comment = string.Format("{0} {1}", image.Comment, comment);
            }

            // Cleared only after the old names were copied out, so append mode keeps them.
            image.Tags.Clear();
            var storedTags = db.Set<Tag>();

            // Blank names are dropped and names are trimmed before Distinct, so " A" and "A"
            // become one tag. Distinct is case-sensitive, so "a" and "A" stay two.
            foreach (var newTag in tags.Where(tag => !string.IsNullOrWhiteSpace(tag)).Select(tag => tag.Trim()).Distinct().ToList())
            {
                // Each name is a separate database query, and it throws if two stored tags share
                // the name. Tags created earlier in this loop are not saved yet, but Distinct
                // already stops a name from appearing twice.
                var storedTag = storedTags.SingleOrDefault(tag => tag.Name == newTag);

                if (storedTag == null)
                {
                    image.Tags.Add(new Tag() { Name = newTag });
                }
                else
                {
                    image.Tags.Add(storedTag);
                }
            }

            // Set unconditionally, so in replace mode a null comment clears the old one.
            image.Comment = comment;
        }

        /// <summary>
        /// Moves a stored image and its thumbnail to a new place, possibly under another patient,
        /// then updates the row's file name, path, dates, patient, thumbnail, tags and comment. If
        /// the target exists, ReplaceAll overwrites it and removes the row that pointed at it,
        /// NewIdOneByOne copies under a numbered name, and other types leave the files as they are.
        /// </summary>
        public static void MoveImage(string file, int imageId, string patientId, string destFileName, string destFileRelatedPath, string destThumbnailName, FileReplaceType replaceType, string comment, IEnumerable<string> tags, bool clearExistingTagsAndComments)
        {
            using (var db = FenvavoDbService.GetDb())
            {
                string filename = Path.GetFileName(file);
                string dir = Path.GetDirectoryName(destFileName);

                string sourceThumbnailFullPath = FileService.GetTImagePathFromImagePath(file);
                // The date taken and the last write time are read before the file moves. The write
                // time is the fallback date.
                DateTime? imagedate = FileService.GetDateTakenFromImage(file);
                DateTime lastWriteTime = File.GetLastWriteTime(file);

                // First throws when no image has the id.
                PatientImage pi = GetPatientImagesQueryById(db, true, imageId).First();

                bool exists = File.Exists(destFileName);

                if (exists)
                {
                    if (replaceType == FileReplaceType.ReplaceAll)
                    {
                        // The row found for the target path is removed so that two rows don't end
                        // up pointing at one file.
                        var imageInDb = GetPatientImageByFullPathImpl(db, true, destFileName);
                        if (imageInDb != null)
                        {
                            db.PatientImages.Remove(imageInDb);
                        }

                        File.Delete(destFileName);
                        File.Delete(destThumbnailName);
                        File.Move(file, destFileName);
                        File.Move(sourceThumbnailFullPath, destThumbnailName);
                    }

                    if (exists && replaceType == FileReplaceType.NewIdOneByOne)
                    {
                        // The counter goes in front of the name. With photo.jpg taken, it tries
                        // 1_photo.jpg, then 2_photo.jpg. After the loop, i is one past the number
                        // used, hence i - 1 below.
                        int i = 1;
                        while (File.Exists(destFileName))
                        {
                            destFileName = string.Format(@"{0}\{1}_{2}", dir, i, filename);
                            destThumbnailName = FileService.GetTImagePathFromImagePath(destFileName);
                            i++;
                        }

                        destFileRelatedPath = Path.Combine(Path.GetDirectoryName(destFileRelatedPath), string.Format("{0}_{1}", i - 1, filename));

                        // This branch copies instead of moving, so the original file and thumbnail
                        // stay where they were.
                        File.Copy(file, destFileName);
                        File.Copy(sourceThumbnailFullPath, destThumbnailName);
                    }
                }

                if (!exists)
                {
                    File.Move(file, destFileName);
                    File.Move(sourceThumbnailFullPath, destThumbnailName);
                }

                pi.FileName = Path.GetFileName(destFileName);
                pi.RelatedPath = destFileRelatedPath;
                pi.ImageDate = imagedate != null ? imagedate.GetValueOrDefault() : lastWriteTime;
                pi.LastModifiedDate = lastWriteTime;
                pi.PatientId = patientId;
                pi.ThumbnailPath = destThumbnailName;
                pi.IsSynced = false;

                // Runs before SaveChanges, so tag and comment changes go out in the same save as
                // the path changes.
                SetPatientImageTagsAndCommentImpl(pi, tags, comment, db, clearExistingTagsAndComments);

                db.SaveChanges();
            }
        }

        /// <summary>
        /// Copies an outside image into the library, creates its thumbnail and adds or updates its
        /// row. The source file is kept. ReplaceAll deletes an existing target and thumbnail and
        /// reuses the row found for that path; NewIdOneByOne picks a numbered name as MoveImage
        /// does.
        /// </summary>
        public static void ImportFile(string file, string patientId, string destFileFullName, string destFileRelatedPath, string destThumbnailName, FileReplaceType replaceType, string comment, IEnumerable<string> tags)
        {
            string filename = Path.GetFileName(file);
            string dir = Path.GetDirectoryName(destFileFullName);

            var imagedate = FileService.GetDateTakenFromImage(file);
            var lastWriteTime = File.GetLastWriteTime(file);

            bool exists = File.Exists(destFileFullName);

            if (exists)
            {
                if (replaceType == FileReplaceType.ReplaceAll)
                {
                    File.Delete(destFileFullName);
                    File.Delete(destThumbnailName);
                }
                else if (replaceType == FileReplaceType.NewIdOneByOne)
                {
                    int i = 1;
                    while (File.Exists(destFileFullName))
                    {
                        destFileFullName = string.Format(@"{0}\{1}_{2}", dir, i, filename);
                        // The thumbnail name is built here directly as n_name.timg in the same
                        // folder, not through FileService.
                        destThumbnailName = string.Format(@"{0}\{1}_{2}{3}", dir, i, Path.GetFileNameWithoutExtension(filename), ".timg");
                        i++;
                    }

                    destFileRelatedPath = Path.Combine(Path.GetDirectoryName(destFileRelatedPath), string.Format("{0}_{1}", i - 1, filename));
                }
            }

            // Without a date taken, the copy gets the source's creation time written in as its
            // date taken. When a date is present, a plain copy is enough.
            if (imagedate == null)
            {
                FileService.CopyImageWithDateTaken(file, destFileFullName, File.GetCreationTime(file));
            }
            else
            {
                File.Copy(file, destFileFullName);
            }

            // The thumbnail is made from the copied file, not from the source.
            FileService.SaveThumbnail(FileService.GetImageThumbnail(destFileFullName), destThumbnailName);

            using (var db = FenvavoDbService.GetDb())
            {
                PatientImage piInDb = null;

                // Only ReplaceAll over an existing file reuses a row, found by the full target
                // path.
                if (exists && replaceType == FileReplaceType.ReplaceAll)
                {
                    piInDb = GetPatientImageByFullPathImpl(db, true, destFileFullName);
                }

                if (piInDb == null)
                {
                    piInDb = new PatientImage();

                    db.PatientImages.Add(piInDb);
                }

                piInDb.Comment = comment;
                piInDb.FileName = Path.GetFileName(destFileFullName);
                piInDb.RelatedPath = destFileRelatedPath;
                piInDb.ImageDate = imagedate != null ? imagedate.GetValueOrDefault() : lastWriteTime;
                piInDb.LastModifiedDate = lastWriteTime;
                piInDb.PatientId = patientId;
                piInDb.ThumbnailPath = destThumbnailName;
                // A new unique id is assigned even when a row is reused.
                piInDb.ImageUniqID = Guid.NewGuid().ToString();
                piInDb.IsSynced = false;

                // Called in replace mode with the same comment, so tags and comment are set afresh
                // rather than appended.
                SetPatientImageTagsAndCommentImpl(piInDb, tags, comment, db, true);

                db.SaveChanges();
            }
        }

        public static string CreateAndSaveThumb(string imagePath)
        {
            // The thumbnail path is derived from the image path by FileService, and the thumbnail
            // is written there before the path is returned.
            string thumbnailPath = FileService.GetTImagePathFromImagePath(imagePath);
            FileService.SaveThumbnail(FileService.GetImageThumbnail(imagePath), thumbnailPath);
            return thumbnailPath;
        }

        /// <summary>
        /// Sets a profile picture only when the patient has none and has at least one image. It
        /// uses the image with the earliest ImageDate.
        /// </summary>
        public static void TrySetPatientProfileImage(string patientId)
        {
            using (var db = FenvavoDbService.GetDb())
            {
                var images = db.PatientImages.Where(image => image.PatientId == patientId).OrderBy(image => image.ImageDate);

                if (!FileService.CheckPatientProfileImage(patientId) && images.Any())
                {
                    BitmapImage thumbnail = FileService.GetImageThumbnailForProfile(images.First().FullPath);
                    var profileImgPath = FileService.GetProfileImagePath(patientId);
                    FileService.SaveProfileImage(thumbnail, profileImgPath);
                }
            }
        }

        /// <summary>
        /// Removes tags used only by this image, deletes the image and thumbnail files if present,
        /// then deletes the row. Tags shared with other images stay.
        /// </summary>
        public static void DeletePatientImage(int id)
        {
            using (var db = FenvavoDbService.GetDb())
            {
                // Find returns null for an unknown id, and deleteMe.FullPath then throws.
                PatientImage deleteMe = db.PatientImages.Find(id);
                // A count of 1 means this image is the tag's only user. The query runs at ToList
                // below, before the image row is removed.
                var toRemove = db.Set<PatientImage>().Where(i => i.PatientImageId == id).SelectMany(i => i.Tags).Where(tag => tag.Images.Count() == 1);

                db.Set<Tag>().RemoveRange(toRemove.ToList());


                if (File.Exists(deleteMe.FullPath))
                {
                    File.Delete(deleteMe.FullPath);
                }

                if (File.Exists(deleteMe.ThumbnailPath))
                {
                    File.Delete(deleteMe.ThumbnailPath);
                }

                db.PatientImages.Remove(deleteMe);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Untracked lookup by path. GetPatientImageByFullPathImpl explains how rows are matched.
        /// </summary>
        public static PatientImage GetPatientImageByFullPath(string imagePath)
        {
            using (var db = FenvavoDbService.GetDb())
            {
                return GetPatientImageByFullPathImpl(db, false, imagePath);
            }
        }

        /// <summary>
        /// Untracked, with Tags and Patient loaded. Returns null when missing.
        /// </summary>
        public static PatientImage GetPatientImageById(int imageId)
        {
            using (var db = FenvavoDbService.GetDb())
            {
                return GetPatientImagesQueryById(db, false, imageId).SingleOrDefault();
            }
        }

        /// <summary>
        /// RelatedPath holds the full path of a photo added on this machine and a folder-relative
        /// one for a synced photo, so rows are found by file name and matched on their full path.
        /// </summary>
        private static PatientImage GetPatientImageByFullPathImpl(FenvavoDbContext db, bool track, params string[] imagePathes)
        {
            // Both sides are normalized with Path.GetFullPath, so different spellings of one path,
            // such as ones with ".." segments, compare equal. The comparison itself is
            // case-sensitive.
            var fullPathes = imagePathes.Select(Path.GetFullPath).ToList();
            // The file-name filter runs in the database, and the full-path check runs in memory
            // because Path.GetFullPath can't be turned into SQL. SingleOrDefault throws if two
            // rows resolve to the same path.
            return GetPatientImagesQueryByFullPath(db, track, imagePathes).AsEnumerable().SingleOrDefault(q => q.FullPath != null && fullPathes.Contains(Path.GetFullPath(q.FullPath)));
        }

        private static PatientImage GetPatientImageByRelatedPathImpl(FenvavoDbContext db, bool track, params string[] imagePathes)
        {

            return GetPatientImagesQueryByRelatedPath(db, track, imagePathes).SingleOrDefault();
        }

        private static IQueryable<PatientImage> GetPatientImagesQueryByRelatedPath(FenvavoDbContext db, bool track, params string[] imagePathes)
        {
            IQueryable<PatientImage> query;
            if (!track)
            {
                query = db.PatientImages.AsNoTracking().Include("Tags").Include("Patient").AsQueryable();
            }
            else
            {
                query = db.PatientImages.Include("Tags").Include("Patient").AsQueryable();
            }

            query = query.Where(q => imagePathes.Contains(q.RelatedPath));
            return query;
        }

        /// <summary>
        /// The track flag chooses between read-only entities and entities that can be edited and
        /// saved. Tags and Patient are always loaded. A list Contains becomes an SQL IN, so an
        /// empty id list returns nothing.
        /// </summary>
        private static IQueryable<PatientImage> GetPatientImagesQueryById(FenvavoDbContext db, bool track, params int[] ids)
        {
            IQueryable<PatientImage> query;
            if (!track)
            {
                query = db.PatientImages.AsNoTracking().Include("Tags").Include("Patient").AsQueryable();
            }
            else
            {
                query = db.PatientImages.Include("Tags").Include("Patient").AsQueryable();
            }

            query = query.Where(q => ids.Contains(q.PatientImageId));
            return query;
        }

        /// <summary>
        /// Filters only by file name, so same-named images in different folders all come back.
        /// GetPatientImageByFullPathImpl then narrows them by full path.
        /// </summary>
        private static IQueryable<PatientImage> GetPatientImagesQueryByFullPath(FenvavoDbContext db, bool track, params string[] imagePathes)
        {
            IQueryable<PatientImage> query;
            if (!track)
            {
                query = db.PatientImages.AsNoTracking().Include("Tags").Include("Patient").AsQueryable();
            }
            else
            {
                query = db.PatientImages.Include("Tags").Include("Patient").AsQueryable();
            }

            var fileNames = imagePathes.Select(Path.GetFileName).ToList();
            query = query.Where(q => fileNames.Contains(q.FileName));
            return query;
        }

        /// <summary>
        /// Returns tags used by at least one image, or only those on that patient's images when an
        /// id is given. Unused tags, such as those left after DeletePatient, are left out.
        /// </summary>
        public static IEnumerable<Tag> GetTags(string patientId)
        {
            using (var db = FenvavoDbService.GetDb())
            {


                var all = db.Set<Tag>().AsNoTracking().AsQueryable();

                if (!string.IsNullOrWhiteSpace(patientId))
                {
                    all = all.Where(tag => tag.Images.Any(image => image.PatientId == patientId));
                }

                all = all.Where(tag => tag.Images.Any());

                return all.ToList();
            }
        }

        /// <summary>
        /// Rotates the image file and its thumbnail in place by a quarter turn: left is 270
        /// degrees, right is 90.
        /// </summary>
        public static PatientImage Rotate(string imagePath, bool left)
        {
            string thumbnailPath = FileService.GetTImagePathFromImagePath(imagePath);

            if (left)
            {
                FileService.RotateImage(imagePath, System.Drawing.RotateFlipType.Rotate270FlipNone);
                FileService.RotateImage(thumbnailPath, System.Drawing.RotateFlipType.Rotate270FlipNone);
            }
            else
            {
                FileService.RotateImage(imagePath, System.Drawing.RotateFlipType.Rotate90FlipNone);
                FileService.RotateImage(thumbnailPath, System.Drawing.RotateFlipType.Rotate90FlipNone);
            }

            var uniqueImagePath = GetUniqueFilePath(imagePath);
            var uniqueThumbnailPath = GetUniqueFilePath(thumbnailPath);

            return null;
        }

        /// <summary>
        /// Per-user folder %USERPROFILE%\Fenvavo\FenvavoPhotos\&lt;userName&gt;. The user name is
        /// used as a folder name as it stands.
        /// </summary>
        public static string GetUserBasePath(string userName)
        {
            return Path.Combine(
                    Environment.GetEnvironmentVariable("USERPROFILE"),
                    "Fenvavo",
                    "FenvavoPhotos",
                    userName);
        }
    }
}
