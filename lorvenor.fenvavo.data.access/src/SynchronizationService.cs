/*
 * Synchronizes the local patient database and its photo and file folders with a remote API, and
 * also offers login and lookups of the sync log. FullDataSync drives a fixed sequence: read the
 * stored token, check the clock, apply deletions from the server, push unsynced patients, files
 * and images in small batches, then pull all changes and apply them to the database and disk.
 * Every step opens its own database context and writes its own SyncLogs rows, so a failed step
 * leaves a record while the later steps still run. Progress and errors reach the caller only
 * through the static DataSynced event, and SycnCompleted fires once a run ends without an
 * exception. _systemPatient is shared state: FullDataSync sets it, GetAllChanges may replace it,
 * and PostImages uses it for images that belong to no patient.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using lorvenor.fenvavo.data.access;
using lorvenor.fenvavo.data.access.APIModels;
using lorvenor.fenvavo.data.access.Constants;
using lorvenor.fenvavo.data.access.Db;
using lorvenor.fenvavo.data.access.Helpers;
using lorvenor.fenvavo.data.access.Providers;

namespace lorvenor.fenvavo.data.access
{
    /// <summary>
    /// Holds no state between runs beyond the API provider, the system patient and the static flag
    /// and events, so separate instances share the in-progress guard.
    /// </summary>
    public class SynchronizationService
    {
        /// <summary>
        /// Response code that every step treats as "the server still holds an open sync": the step
        /// posts a rollback through CheckAndRollbackIfNeeded and, inside the batch loops, skips to
        /// the next pass with the batch left unmarked.
        /// </summary>
        private const int SyncProgressCode = 423;

        /// <summary>
        /// One provider per service instance; every HTTP call in this class goes through it.
        /// </summary>
        private APIProvider _apiProvider;
        /// <summary>
        /// Set in FullDataSync before any push, replaced in GetAllChanges when the server sends a
        /// system patient; PostImages sends its PatientId for images whose PatientId is null.
        /// </summary>
        private Patient _systemPatient;
        /// <summary>
        /// Static, so the guard holds across all instances; FullDataSync sets it after its check
        /// and clears it on every later exit, including the catch.
        /// </summary>
        public static bool SyncInProgress;
        /// <summary>
        /// Raised with message keys such as "sending_patients" or "network_problem", with optional
        /// counts in Numbers, and with raw exception or server messages on failure.
        /// </summary>
        public static EventHandler<SyncMessage> DataSynced;
        /// <summary>
        /// Raised with null event args, only when FullDataSync reaches its end without throwing.
        /// </summary>
        public static EventHandler SycnCompleted;

        public SynchronizationService()
        {
            _apiProvider = new APIProvider();
        }

        /// <summary>
        /// Posts the email and password as JSON to the auth path with no headers; the provider's
        /// result is handed back as is, so a null from the provider reaches the caller as null.
        /// </summary>
        public AuthResponse Auth(string email, string pass)
        {
            var requestModel = new EmailAuthRequest { Email = email, Password = pass };

            // Null members are left out of the JSON, so an empty email or password field is not
            // sent at all.
            var requestBody = JsonConvert.SerializeObject(requestModel, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

            var response = _apiProvider.Post<AuthResponse>(APIConstants.AuthPath, requestBody, null);

            if (response != null)
            {
                return response;
            }

            return null;
        }

        /// <summary>
        /// Returns the newest SyncLogs row with Success=1 and Type 0, or null; a database error
        /// also yields null, so callers cannot tell a failure from "no sync yet".
        /// </summary>
        public SyncLog GetLastSuccessSync()
        {
            try
            {
                using (var db = FenvavoDbService.GetDb())
                {
                    // The query is shared with GetLastSyncDate through LastSuccessSyncQuery, so
                    // both agree on which sync counts as the last good one.
                    return db.Database.SqlQuery<SyncLog>(LastSuccessSyncQuery).FirstOrDefault();
                }
            }
            catch
            {
                //hide this info from user
                return null;
            }
        }

        /// <summary>
        /// Like GetLastSuccessSync but without the Success filter, so a failed or rolled back Type
        /// 0 sync is returned too.
        /// </summary>
        public SyncLog GetLastSync()
        {
            try
            {
                using (var db = FenvavoDbService.GetDb())
                {
                    // Ordering by ID descending with limit 1 picks the most recently inserted row,
                    // not the latest start time.
                    return db.Database.SqlQuery<SyncLog>("Select * from SyncLogs where Type=0 Order by ID desc limit 1").FirstOrDefault();
                }
            }
            catch
            {
                //hide this info from user
                return null;
            }
        }

        /// <summary>
        /// Runs one complete sync; returns at once when another run holds SyncInProgress, and
        /// reports failures through DataSynced instead of throwing.
        /// </summary>
        public void FullDataSync()
        {
            // Filled with the auth token below and passed to every API call of the run.
            var headers = new Dictionary<string, string>();

            try
            {
                if (SyncInProgress)
                {
                    return;
                }

                SyncInProgress = true;

                // Images that belong to no patient are downloaded into ImportPath, so the folder
                // must exist before the pull starts writing there.
                if (!Directory.Exists(FenvavoService.ImportPath))
                {
                    Directory.CreateDirectory(FenvavoService.ImportPath);
                }

                DoctorInfo doctorInfo;

                int syncCode = 0;

                // This context only reads the doctor info and the system patient and is disposed
                // before any network call.
                using (var db = FenvavoDbService.GetDb())
                {
                    doctorInfo = db.Database.SqlQuery<DoctorInfo>("Select * from DoctorInfoes").FirstOrDefault();

                    // Guarantees a system patient row exists before PostImages needs its
                    // PatientId.
                    _systemPatient = CreateAndGetSystemPatient(db);
                }

                // Without a stored doctor, or with Aptosphoto false, nothing is synced and no
                // event is raised; the flag is cleared so a later call can run.
                if (doctorInfo == null || !doctorInfo.Aptosphoto)
                {
                    SyncInProgress = false;
                    return;
                }

                // The stored token authenticates every request of this run.
                headers.Add("X-Auth-Token", doctorInfo.Token);

                // CheckDateTime has already raised its own message when it returns false, so this
                // only stops the run.
                if (!CheckDateTime(headers))
                {
                    SyncInProgress = false;
                    return;
                }
                // Only 401 stops the run here; a 0 from a first-ever sync or from a caught error
                // lets the pushes go ahead.
                if (SyncForDeletedContent(headers) == 401)
                {
                    SyncInProgress = false;
                    return;
                }

                // Patients go first, so files and images that carry a PatientIdentifier are sent
                // after the patients they refer to.
                PostPatients(headers);

                PostFiles(headers);

                PostImages(headers);

                // Returns the pull's response code, or 0 when no response came; a 423 here means
                // the pull was abandoned.
                syncCode = GetAllChanges(headers);

                // Posts a rollback only when the pull reported 423; any other code does nothing.
                CheckAndRollbackIfNeeded(syncCode, headers);

                SyncInProgress = false;

                // Reached only when every step returned normally; steps that swallowed their own
                // errors still count as normal.
                SycnCompleted?.Invoke(this, null);
            }
            catch (Exception ex)
            {

                // Network failures are recognized by the exception chain: an inner
                // HttpRequestException whose own inner exception is a WebException,
                // TimeoutException or IOException becomes the "network_problem" key; every other
                // failure passes its message through unchanged.
                if (ex.InnerException is HttpRequestException)
                {
                    if (ex.InnerException.InnerException is WebException || ex.InnerException.InnerException is TimeoutException || ex.InnerException.InnerException is IOException)
                        DataSynced?.Invoke(this, new SyncMessage { Messge = "network_problem" });
                    else
                        DataSynced?.Invoke(this, new SyncMessage { Messge = ex.Message });
                }
                else
                    DataSynced?.Invoke(this, new SyncMessage { Messge = ex.Message });

                // Cleared here too, so an exception does not block later runs; SycnCompleted is
                // not raised on this path.
                SyncInProgress = false;
            }
        }

        /// <summary>
        /// Sends the local time converted to UTC and returns true only when the server answers with
        /// IsCorrect set.
        /// </summary>
        private bool CheckDateTime(Dictionary<string,string> headers)
        {
            // Taking local time and converting it keeps the check honest about the machine clock:
            // a wrong clock or time zone gives a wrong UTC value.
            DateTime today = DateTime.Now;
            today = today.ToUniversalTime();
            // The date is formatted with APPConstants.DATE_FORMAT so the server can parse it.
            string body = JsonConvert.SerializeObject(new { CurrentDateTime = today.ToString(APPConstants.DATE_FORMAT) }, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            var response = _apiProvider.Post<BaseResponse<CheckDateTimeResponse>>(APIConstants.DateTimeCheckURl, body, headers);
            // A missing response or missing Data stops the sync; the message raised is null when
            // there was no response at all.
            if (response == null || response.Data == null)
            {
                DataSynced?.Invoke(this, new SyncMessage { Messge = response?.Message });

                return false;
            }
            else
            {

                if (response.Data != null && !response.Data.IsCorrect)
                {
                    // Convert.ToDateTime parses with the current culture; if the result has no
                    // kind, ToLocalTime treats it as UTC before converting it for display.
                    DateTime serverTime = Convert.ToDateTime(response.Data.CurrentTime);
                    // The server's time goes out in Numbers so the user can see what the clock
                    // should read.
                    DataSynced?.Invoke(this, new SyncMessage { Messge = "fix_datetime",  Numbers = $"{serverTime.ToLocalTime()}" });
                    return false;
                }
                // Only reached when IsCorrect is true.
                return response.Data.IsCorrect;
            }

        }

        /// <summary>
        /// Pushes unsynced patients in batches of 20, each batch with its own SyncLog row, and
        /// marks them synced or deletes them once the server accepts the batch.
        /// </summary>
        private void PostPatients(Dictionary<string, string> headers)
        {
            // No ORDER BY and no offset: each pass takes whatever unsynced rows come first, which
            // works because accepted rows stop matching IsSynced=0.
            var selectpatientsQuery = "Select * from Patients where IsSynced=0";
            var countPatientsQuery = "Select COUNT(*) from Patients where IsSynced=0";

            // Batch size; the loop makes ceil(total / 20) passes, e.g. 45 unsynced patients give
            // passes at total 25, 5 and -15, three in all.
            const int count = 20;

            using (var conn = FenvavoDbService.GetDb())
            {
                // The count is taken once, so patients added during the push wait for the next
                // sync.
                var total = conn.Database.SqlQuery<int>(countPatientsQuery).First();
                while (total > 0)
                {
                    // Counted before the batch is read, so a batch that fails does not loop forever.
                    total -= count;

                    // A fresh log per batch, so each batch's outcome is recorded on its own row.
                    SyncLog log = new SyncLog
                    {
                        SyncStartDateUTC = DateTime.Now.ToUniversalTime(),
                        Type = SyncType.PostPatients,
                        Status = SyncLocalStatus.InProgress
                    };

                    try
                    {
                        // Rows come from plain SQL and are not tracked by the context until Entry
                        // is called on them below.
                        var patients = conn.Database.SqlQuery<Patient>(selectpatientsQuery + " limit " + count).ToList();

                        int patinetscount = patients.Count();

                        // When no unsynced rows remain, the method ends even if total is still
                        // positive, for example when fewer rows exist than were counted.
                        if (patients == null || patinetscount <= 0)
                        {
                            return;
                        }

                        log.TypeDescription = $"Sending {patinetscount} patients";
                        // Saved before sending so the row exists, with an ID, even if the request
                        // throws; later SaveLog calls update it.
                        SaveLog(log, conn);

                        // Deleted patients become identifier-only DTOs; the others carry history,
                        // interventions and the profile image.
                        var patientDTOs = patients.Select(p => GetPatientDTO(conn, p)).ToList();

                        // The request carries the device ID and the start of the last successful
                        // sync besides the batch.
                        string requestBody = JsonConvert.SerializeObject(new SyncRequest(GetDeviceID(conn), GetLastSyncDate(conn))
                        {
                            Data = new SyncDataDTO
                            {
                                Patients = patientDTOs.ToArray()
                            }
                        }, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                        // total was already reduced by 20, so total + count shows the number left
                        // before this batch, e.g. 45, 25, 5 for 45 patients.
                        DataSynced?.Invoke(this, new SyncMessage { Messge = "sending_patients", Numbers = $"({total + count})" });

                        var response = _apiProvider.Post<BaseResponse<SyncDataDTO>>(APIConstants.SynchPath, requestBody, headers);

                        // On 423 the open sync is rolled back and the batch stays unmarked; the
                        // same rows come back in the next pass if total still allows one.
                        if (response.Code == SyncProgressCode)
                        {
                            CheckAndRollbackIfNeeded(response.Code, headers);
                            continue;
                        }

                        // When Success is false no patient is marked, so the batch stays for a
                        // later pass or sync; the log below is still closed as Done.
                        if (response.Success)
                        {
                            foreach (var patient in patients)
                            {
                                if (patient.IsDeleted)
                                {
                                    // The patient was read with plain SQL, so it is attached as deleted.
                                    conn.Entry(patient).State = EntityState.Deleted;
                                }
                                else
                                {
                                    // Setting the state first attaches the patient and marks every
                                    // property modified, so the IsSynced change below is saved
                                    // with it.
                                    conn.Entry(patient).State = EntityState.Modified;

                                    patient.IsSynced = true;
                                }
                            }

                            // One SaveChanges per batch removes the deleted patients and updates
                            // the rest together.
                            conn.SaveChanges();
                        }

                        // The log is closed as Done for any response that is not 423.
                        log.Status = SyncLocalStatus.Done;
                        log.Message = $"all {patinetscount} patients are send successfully";
                        log.SyncEndDateUTC = DateTime.Now.ToUniversalTime();

                        SaveLog(log, conn);
                    }
                    catch (Exception ex)
                    {
                        // The log keeps its InProgress status and gets the exception text; the
                        // loop goes on with the next pass.
                        log.Message = ex.Message;
                        log.SyncEndDateUTC = DateTime.Now.ToUniversalTime();
                        SaveLog(log, conn);
                    }
                }
            }
        }

        /// <summary>
        /// Pushes unsynced images in batches of 10, uploads the bytes the server asks for, commits
        /// the upload sync and then marks or removes the batch; one SyncLog row serves all batches.
        /// </summary>
        private void PostImages(Dictionary<string, string> headers)
        {
            var countQuery = $"Select COUNT(*) from PatientImages where IsSynced=0";
            // With 25 unsynced images the loop makes three passes, at total 15, 5 and -5 after
            // each decrement.
            const int count = 10;

            using (var conn = FenvavoDbService.GetDb())
            {
                var total = conn.Database.SqlQuery<int>(countQuery).First();

                // The starting count stays fixed as the denominator of the upload progress, e.g.
                // "(3/25)".
                int total_count = total;
                // Counts uploads across all batches, so progress keeps rising from one batch to
                // the next.
                int index_Count = 0;
                // Raised once before the loop, even when there is nothing to send.
                DataSynced?.Invoke(this, new SyncMessage { Messge = "sending_images" });

                // Created once outside the loop; the first SaveLog inserts it and every later call
                // updates the same row.
                SyncLog log = new SyncLog { SyncStartDateUTC = DateTime.Now.ToUniversalTime(), Type = SyncType.PostImages, Status = SyncLocalStatus.InProgress };

                while (total > 0)
                {
                    try
                    { 
                        // The message uses the batch size, not the number of rows actually read.
                        log.Message = $"{count} images are sending, {total} have to be sent"; 
                        SaveLog(log, conn);

                        // Tags are loaded eagerly because their names go into each DTO; the rows
                        // are tracked, so flag changes below are saved by SaveChanges.
                        var images = conn.PatientImages.Include("Tags").Where(i => !i.IsSynced).Take(count).ToList();

                        // Decremented after the read, so an empty or failing pass still brings the
                        // loop closer to its end.
                        total -= count;

                        if (images == null || images.Count() == 0)
                        {
                            continue;
                        }

                        //each image post with full data and content
                        List<ImagesDTO> imagesDTOs = new List<ImagesDTO>();

                        // A lazy query over the in-memory batch, evaluated again at each use
                        // below.
                        var deletedImages = images.Where(i => i.IsDeleted);

                        // Live images carry full metadata and the MD5 of the local file; an image
                        // without a PatientId is read from under UserBasePath and sent with the
                        // system patient's ID.
                        imagesDTOs.AddRange(images.Where(i => !i.IsDeleted).Select(i =>
                        {
                            return new ImagesDTO
                            {
                                Identifier = i.ImageUniqID,
                                PatientIdentifier = i.PatientId == null ? _systemPatient?.PatientId : i.PatientId,
                                FileName = i.FileName,
                                Path = i.RelatedPath,
                                TakenDate = i.ImageDate.ToUniversalTime().Ticks,
                                Tags = i.Tags?.Select(t => t.Name).ToList() ?? new List<string>(),
                                Comment = i.Comment,
                                CreateDate = i.CreateDate.ToUniversalTime().Ticks,
                                Hash = FileMD5Hash(i.RelatedPath, i.PatientId == null, false),
                                IsDeleted = i.IsDeleted
                            };
                        }));

                        // Deleted images carry only their identifiers and the deletion flag.
                        imagesDTOs.AddRange(deletedImages.Select(i => new ImagesDTO
                        {
                            Identifier = i.ImageUniqID.ToString(),
                            PatientIdentifier = i.PatientId == null ? _systemPatient.PatientId : i.PatientId,
                            IsDeleted = i.IsDeleted
                        }));

                        //reqeut body
                        var requestBody = JsonConvert.SerializeObject(new SyncRequest(GetDeviceID(conn), GetLastSyncDate(conn))
                        {
                            Data = new SyncDataDTO
                            {
                                Images = imagesDTOs.ToArray()
                            }
                        }, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                        //send

                        var response = _apiProvider.Post<SyncResponse>(APIConstants.SynchPath, requestBody, headers);
                        // The code is checked before Success because a 423 needs a rollback rather
                        // than a skip.
                        var code = response.Code;

                        // The batch stays unmarked and is taken again by the next pass if total
                        // allows one.
                        if (code == SyncProgressCode)
                        {
                            CheckAndRollbackIfNeeded(code, headers);
                            continue;
                        }
                        // A rejected batch stays unsynced and the shared log is not updated for
                        // it.
                        if (!response.Success)
                        {
                            continue;
                        }
                        var syncID = response.SyncID;

                        //get the sync for getting required images

                        var getInfoPath = $"{APIConstants.SynchPath}/{syncID}";
                        // The identifiers in RequiredImages are the images whose bytes are
                        // uploaded below; every other image of the batch is treated as needing no
                        // upload.
                        var getSyncInfoResponse = _apiProvider.Get<BaseResponse<UploadFilesDTO>>(getInfoPath, headers);
                       
                        // While the sync stays open and its required images could not be read, no
                        // image of the batch counts as sent.
                        var totalSent = getSyncInfoResponse.Data == null && response.SyncStatus == SyncStatus.Idle ? new List<PatientImage>() : images;
                        // Uploads happen only when the sync info lists required images, the post
                        // returned a SyncID and the sync is Idle; otherwise the else branch
                        // records that no upload took place.
                        if (getSyncInfoResponse.Data?.RequiredImages!=null && response.SyncID!=null && response.SyncStatus == SyncStatus.Idle)
                        {

                            // Images not listed as required count as sent at once; the listed ones
                            // are marked only after a successful commit.
                            totalSent = images.Where(x => !getSyncInfoResponse.Data.RequiredImages.Contains(x.ImageUniqID)).ToList();
                            List<PatientImage> updatedImages = new List<PatientImage>();
                            //upload images

                            var uploadSyncID = getSyncInfoResponse.Data.SyncID;
                            var path = APIConstants.SyncImagePath + uploadSyncID;
                            var requiredPatientImages = getSyncInfoResponse.Data.RequiredImages.Count();

                            // One upload per required identifier, e.g. 3 required images in the
                            // first batch of 25 report (1/25), (2/25), (3/25).
                            for (int j = 0; j < requiredPatientImages; j++)
                            {
                                index_Count += 1;
                                DataSynced?.Invoke(this, new SyncMessage { Messge = "uploading_images",  Numbers = $"({index_Count}/{total_count})" });


                                var item = getSyncInfoResponse.Data.RequiredImages[j];
                                // First throws when a required identifier has no local row, which
                                // ends this pass through the catch below.
                                var img = conn.PatientImages.First(im => im.ImageUniqID == item);
                                // Bytes come from under UserBasePath for images without a patient
                                // and from under PhotosPath otherwise; a missing file makes
                                // ReadAllBytes throw.
                                var imageBytes = GetByteArray(img.RelatedPath, img.PatientId == null, false);
                                // The upload's own result is not checked; the commit below decides
                                // whether the images count as synced.
                                _apiProvider.Upload<BaseResponse<UploadFileResponse>>(path, headers, imageBytes, item.ToString(), img.FileName);

                                // Saved per image, so the SyncID and message stay recorded even if
                                // a later upload fails.
                                img.SyncID = uploadSyncID;

                                img.Message = $"{getSyncInfoResponse.Code} {getSyncInfoResponse.Message}";
                                conn.SaveChanges();
                                updatedImages.Add(img);
                            }

                            // Closes the upload sync on the server; its result decides the marking
                            // below.
                            var commitTrns = CommitTran(uploadSyncID, headers);

                            // Uploaded images are marked synced and downloaded only on a
                            // successful commit; otherwise they stay unsynced and come back in a
                            // later pass or sync.
                            if (commitTrns != null && commitTrns.Success)
                            {
                                foreach (var newImage in updatedImages)
                                {
                                    newImage.IsSynced = true;
                                    newImage.IsDownloaded = true;
                                    conn.Entry(newImage).State = System.Data.Entity.EntityState.Modified;
                                }
                                conn.SaveChanges();
                            }
                            else
                            {
                                // The commit's code and message reach the user with the current
                                // progress count.
                                DataSynced?.Invoke(this, new SyncMessage { Messge = commitTrns?.Code + " - " + commitTrns?.Message ,  Numbers = $"({index_Count}/{total_count})" });
                            }

                            // The log records the commit result, or says that no commit response
                            // arrived.
                            log.Message = commitTrns != null ? $"{commitTrns.Code} - {commitTrns.Message}" : $"commit response is null";
                            log.SyncEndDateUTC = DateTime.Now.ToUniversalTime();
                        }
                        else
                        {
                            // Reached when nothing was uploaded in this pass, including when the
                            // sync info could not be read.
                            log.Message = $"sync was committed automatically. No images required";
                            log.SyncEndDateUTC = DateTime.Now.ToUniversalTime();
                        }

                        SaveLog(log, conn);

                        // Each image counted as sent is marked synced with the server's SyncID and
                        // saved at once.
                        foreach (var image in totalSent)
                        {
                            image.IsSynced = true;
                            image.IsDownloaded = true;
                            image.IsDownloaded = true;
                            image.SyncID = response.SyncID;
                            image.Message = "no content required";
                            conn.Entry(image).State = EntityState.Modified;
                            conn.SaveChanges();
                        }

                        // Only deleted images that counted as sent are removed from the table;
                        // deleted ones still waiting for an upload or a commit stay flagged.
                        foreach (var deletedImage in deletedImages.Where(totalSent.Contains))
                        {

                            // Removed with plain SQL by identifier, keyed on ImageUniqID.
                            conn.Database.ExecuteSqlCommand("Delete from PatientImages where ImageUniqID=@p0", deletedImage.ImageUniqID);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The shared log gets the exception text and the loop moves on to the next
                        // pass.
                        log.Message = ex.Message;
                        log.SyncEndDateUTC = DateTime.Now.ToUniversalTime();
                        conn.Entry(log).State = EntityState.Modified;
                        SaveLog(log, conn);
                    }
                }
            }
        }

        /// <summary>
        /// Pushes unsynced patient files in batches of 10, uploads the files the server asks for,
        /// commits, then marks sent files and removes deleted ones; one SyncLog row serves all
        /// batches.
        /// </summary>
        private void PostFiles(Dictionary<string, string> headers)
        {
            var countQuery = "Select COUNT(*) from PatientFiles where IsSynced=0 ";
            const int count = 10;

            using (var conn = FenvavoDbService.GetDb())
            {
                // Counted once; files added during the push wait for the next sync.
                var total = conn.Database.SqlQuery<int>(countQuery).First();
                int total_count = total;
                int index_Count = 0;

                // Created once and inserted by the first SaveLog, which happens only after a
                // successful batch or an exception.
                SyncLog log = new SyncLog { SyncStartDateUTC = DateTime.Now.ToUniversalTime(), Type = SyncType.PostFiles, Status = SyncLocalStatus.InProgress };

                while (total > 0)
                {
                    try
                    {
                        // No ordering; accepted files stop matching !IsSynced, so each pass picks
                        // up the next ones.
                        var files = conn.PatientFiles.Where(f => !f.IsSynced)
                       .Take(count)
                       .ToList();
                        // Decremented right after the read, so a pass that throws still counts
                        // toward ending the loop.
                        total -= count;

                        if (files != null)
                        {


                            //each image post with full data and content
                            var filestoDelete = files.Where(i => i.IsDeleted);

                            // Live files carry their metadata and the MD5 of the file under
                            // PhotosPath; a missing Date is sent as 0 ticks.
                            var fileDTOs = files.Where(f => !f.IsDeleted).Select(f => new FileDTO
                            {
                                Identifier = f.ExternalID.ToString(),
                                FileName = f.OriginalFileName,
                                UniqName = f.UniqName,
                                Path = f.Path,
                                Title = f.FileTitle,
                                Description = f.Description,
                                RegistrationDate = f.Date?.ToUniversalTime().Ticks ?? 0,
                                CreateDate = f.CreateDate.ToUniversalTime().Ticks,
                                PatientIdentifier = f.PatientId,
                                Hash = FileMD5Hash(f.FullPath, false, true),
                                IsDeleted = f.IsDeleted

                            }).ToList();


                            // Deleted files carry only their identifiers and the deletion flag.
                            fileDTOs.AddRange(filestoDelete.Select(f => new FileDTO
                            {
                                Identifier = f.ExternalID.ToString(),
                                PatientIdentifier = f.PatientId,
                                IsDeleted = f.IsDeleted
                            }));


                            //reqeut body
                            var requestBody = JsonConvert.SerializeObject(new SyncRequest(GetDeviceID(conn))
                            {
                                Data = new SyncDataDTO
                                {
                                    Files = fileDTOs?.ToArray()
                                }
                            }, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });


                            //send
                            DataSynced?.Invoke(this, new SyncMessage { Messge = "sending_files" });

                            // Unlike the patient and image posts, this request carries only the
                            // device ID, without the last sync date.
                            var response = _apiProvider.Post<SyncResponse>(APIConstants.SynchPath, requestBody, headers);

                            // The batch stays unsynced and is taken again in the next pass if
                            // total allows one.
                            if (response.Code == SyncProgressCode)
                            {
                                CheckAndRollbackIfNeeded(response.Code, headers);
                                continue;
                            }
                            // A rejected batch leaves everything unmarked and the log untouched.
                            if (response.Success)
                            {

                                var updatedFiles = new List<PatientFile>();

                                // Starts as the whole batch; narrowed below when the server lists
                                // required files.
                                var totalSent = files;
                              

                                // skip if no sync is necessary
                                if (response.SyncID!=null && response.SyncStatus == SyncStatus.Idle)
                                {
                                    //get the sync for getting required images

                                    var getInfoPath = $"{APIConstants.SynchPath}/{response.SyncID}";
                                    // Reached only for an Idle sync with a SyncID; other
                                    // successful posts skip straight to marking the whole batch as
                                    // sent.
                                    var getSyncInfoResponse = _apiProvider.Get<BaseResponse<UploadFilesDTO>>(getInfoPath, headers);

                                    var code = getSyncInfoResponse.Code;

                                    // A 423 here rolls back and leaves the batch unsynced for a
                                    // later pass.
                                    if (code == SyncProgressCode)
                                    {
                                        CheckAndRollbackIfNeeded(code, headers);
                                        continue;
                                    }
                                    var syncID = getSyncInfoResponse.Data.SyncID;
                                    // The upload path uses the SyncID from the sync info, the same
                                    // ID that is committed below.
                                    var path = APIConstants.SyncFilePath + syncID;

                                  
                                    // Without a required list nothing is uploaded, but the commit
                                    // below still runs.
                                    if (getSyncInfoResponse.Data?.RequiredFiles!=null)
                                    {
                                        // Files left out of the sync info's list count as sent
                                        // without upload; the list from the post response is not
                                        // used for this.
                                        totalSent = files.Where(x => !getSyncInfoResponse.Data.RequiredFiles.Contains(x.ExternalID)).ToList();
                                        var requiredFilesIDs = new List<string>();
                                        if (getSyncInfoResponse.Data.RequiredFiles != null)
                                            requiredFilesIDs.AddRange(getSyncInfoResponse.Data.RequiredFiles);
                                        if (response.RequiredFiles != null)
                                            requiredFilesIDs.AddRange(response.RequiredFiles);

                                        // Both lists are merged without duplicates, e.g. [a, b]
                                        // from the sync info and [b, c] from the post give three
                                        // uploads: a, b, c.
                                        requiredFilesIDs = requiredFilesIDs.Distinct().ToList();
                                        var total_files = requiredFilesIDs.Count();


                                        for (int j = 0; j < total_files; j++)
                                        {
                                            index_Count += 1;
                                            DataSynced?.Invoke(this, new SyncMessage { Messge = "uploading_files",  Numbers = $"({index_Count}/{total_count})" });

                                            var item = requiredFilesIDs[j];
                                            // Single throws unless exactly one local file has the
                                            // identifier, which ends this pass through the catch.
                                            var file = conn.PatientFiles.Single(f => f.ExternalID == item);
                                            var fileBytes = GetByteArray(file.FullPath, false, true);
                                            // The stored unique name, trimmed, is the name the
                                            // file is uploaded under.
                                            var uploadedFile = _apiProvider.Upload<BaseResponse<UploadFileResponse>>(path, headers, fileBytes, item.ToString(), file.UniqName.Trim());

                                            file.SyncID = syncID;
                                            // IsSuccess records each upload's own result, apart
                                            // from the commit outcome.
                                            file.IsSuccess = uploadedFile.Success;
                                            file.Message = $"{getSyncInfoResponse.Code} {getSyncInfoResponse.Message}";
                                            // Saved per file, so the SyncID and message stay
                                            // recorded if a later upload throws.
                                            conn.SaveChanges();
                                            updatedFiles.Add(file);
                                        }
                                    }

                                    // Commits the sync whether or not files were uploaded.
                                    var commitTrns = CommitTran(syncID, headers);

                                    // Uploaded files are marked synced only on a successful
                                    // commit; otherwise they stay unsynced for a later pass or
                                    // sync.
                                    if (commitTrns != null && commitTrns.Success)
                                    {//mark the files as sycned
                                        foreach (var newFile in updatedFiles)
                                        {
                                            newFile.IsSynced = true;
                                        }
                                        conn.SaveChanges();
                                    }
                                }

                                // These files are marked synced whatever the commit returned,
                                // since none of them needed an upload.
                                foreach (var file in totalSent)
                                {
                                    file.IsSynced = true;
                                    conn.Entry(file).State = EntityState.Modified;
                                }
                                // Deleted files of the batch are removed from the table, whether
                                // or not they were counted as sent.
                                foreach (var file in filestoDelete)
                                {
                                    conn.PatientFiles.Remove(file);
                                }

                                conn.SaveChanges();


                                // The message uses the batch size, not the number of files
                                // actually sent.
                                log.Message = $"{count} files are uploaded";
                                log.Status = SyncLocalStatus.Done;
                                log.SyncEndDateUTC = DateTime.Now.ToUniversalTime();
                                SaveLog(log, conn);

                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The shared log gets the exception text and the loop goes on with the
                        // next pass.
                        log.Message = ex.Message;
                        log.SyncEndDateUTC = DateTime.Now.ToUniversalTime();
                        SaveLog(log, conn);
                    }
                }
            }
        }

        /// <summary>
        /// Pulls all server changes and applies patients, images and files to the database and
        /// disk; returns the response code, 0 when no response came, and rethrows after rollback
        /// when applying fails.
        /// </summary>
        private int GetAllChanges(Dictionary<string, string> headers)
        {

            // Built before the try so the catch can close the same log.
            SyncLog syncLog = new SyncLog();
            syncLog.SyncStartDateUTC = DateTime.Now.ToUniversalTime();
            syncLog.Status = SyncLocalStatus.InProgress;
            syncLog.Type = SyncType.FullSync;

            try
            {
                int syncCode = 0;

                using (var conn = FenvavoDbService.GetDb())
                {
                    conn.SyncLogs.Add(syncLog);

                    // Inserting the log first records the start of the pull before any network
                    // call.
                    conn.SaveChanges();

                    // What the posts of this sync could not send is kept for the next sync: the
                    // clean-up after the pull runs only when nothing was left unsent.
                    bool allSent = conn.Database.SqlQuery<int>("Select (Select COUNT(*) from Patients where IsSynced=0) + (Select COUNT(*) from PatientImages where IsSynced=0) + (Select COUNT(*) from PatientFiles where IsSynced=0)").First() == 0;

                    // The request has no Data; it carries only the device ID and the start of the
                    // last successful sync.
                    string body = JsonConvert.SerializeObject(new SyncRequest(GetDeviceID(conn), GetLastSyncDate(conn)), Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                    var response = _apiProvider.Post<BaseResponse<SyncDataDTO>>(APIConstants.SynchPath, body, headers);

                    if (response != null)
                    {
                        DataSynced?.Invoke(this, new SyncMessage { Messge = "updating_data" });

                        // The log is marked Rollbacked and the code returned; FullDataSync then
                        // posts the rollback through CheckAndRollbackIfNeeded.
                        if (response.Code == SyncProgressCode)
                        {
                            syncLog.Status = SyncLocalStatus.Rollbacked;
                            syncLog.SyncEndDateUTC = DateTime.Now.ToUniversalTime();
                            conn.SaveChanges();
                            return response.Code;
                        }

                        syncCode = response.Code;

                        // Changes are applied only for a successful response with Data; otherwise
                        // only the log is closed.
                        if (response.Success && response.Data != null)
                        {
                            if (response.Data.Patients != null)
                            {
                                foreach (var p in response.Data.Patients)
                                {
                                    // Server patients are matched to local ones by PatientId.
                                    var existingPat = conn.Patients.FirstOrDefault(pt => pt.PatientId == p.Identifier);

                                    // A patient flagged deleted that has no local row takes the
                                    // else branch, so it is stored with IsDeleted true.
                                    if (p.IsDeleted && existingPat != null)
                                    {
                                        //delete with files
                                        DeletePatient(conn, existingPat, true); //delete all folders and files
                                    }
                                    else
                                    {
                                        // Existing rows are tracked and updated in place; new ones
                                        // are added below.
                                        var pat = existingPat ?? new Patient();

                                        // Kept so the patient's folder can be renamed when the
                                        // regenerated name differs.
                                        string previousFolderName = existingPat?.ProfileFolderName;

                                        pat.PatientId = p.Identifier;
                                        pat.FirstName = p.FirstName;
                                        pat.LastName = p.LastName;
                                        // Server dates are UTC ticks; new DateTime(ticks) has no
                                        // kind, and ToLocalTime treats it as UTC, matching the
                                        // ToUniversalTime().Ticks used when sending.
                                        pat.BirthDate = new DateTime(p.DateOfBirth).ToLocalTime();
                                        pat.ProfileFolderName = p.FolderName;
                                        pat.Comment = p.Comment;
                                        pat.CreateDate = new DateTime(p.CreateDate).ToLocalTime();
                                        pat.IsSynced = true;
                                        pat.IsDeleted = p.IsDeleted;
                                        pat.IsSystem = p.IsSystem;
                                        pat.PhotoName = p.PhotoName;

                                        string imgPath = FenvavoService.GetProfileImagePath(pat.PatientId);
                                        // Written only when the server sent a non-empty base64
                                        // picture; otherwise the local picture is left alone.
                                        SaveProfileImage(imgPath, p.ProfPic);

                                        // A system patient gets no folder, history or
                                        // interventions; other rows flagged IsSystem with a
                                        // different PatientId are removed, and this one becomes
                                        // the system patient for the rest of the run.
                                        if (pat.IsSystem)
                                        {
                                            IQueryable<Patient> patients = conn.Patients.Where(sp => sp.IsSystem && sp.PatientId != pat.PatientId);
                                            if (patients != null)
                                            {
                                                conn.Patients.RemoveRange(patients);
                                            }

                                            _systemPatient = pat;
                                            conn.SaveChanges();
                                        }
                                        else
                                        {
                                            //check if this is the existing, already moved folder
                                            if (existingPat == null)
                                            {
                                                conn.Patients.Add(pat);
                                                conn.SaveChanges();
                                            }

                                            // The folder name is regenerated locally from name and
                                            // birth date, replacing the FolderName that came from
                                            // the server.
                                            pat.ProfileFolderName = FenvavoService.GenerateProfileFolderName(pat.FirstName, pat.LastName, pat.BirthDate);

                                            //create profile folders
                                            var patientFolder = Path.Combine(FenvavoService.PhotosPath, pat.ProfileFolder);

                                            // When the name changed, the old folder moves to the
                                            // new name; Directory.Move throws if the target
                                            // already exists, which sends the pull into the catch.
                                            if (previousFolderName != null && previousFolderName != pat.ProfileFolderName)
                                            {
                                                var oldFolder = Path.Combine(FenvavoService.PhotosPath, previousFolderName);

                                                if (Directory.Exists(oldFolder))
                                                    Directory.Move(oldFolder, patientFolder);
                                            }

                                            if (!Directory.Exists(patientFolder))
                                            {
                                                Directory.CreateDirectory(patientFolder);
                                            }
                                            // Each patient folder holds a subfolder for attached
                                            // files.
                                            var filesFolder = patientFolder + "/" + FileHelper.FileFolderName;
                                            if (!Directory.Exists(filesFolder))
                                            {
                                                Directory.CreateDirectory(filesFolder);
                                            }

                                            //delete other data
                                            var existingMedInter = conn.MedicalInterventions.Where(m => m.PatientId == pat.PatientId);

                                            if (existingMedInter != null)
                                                conn.MedicalInterventions.RemoveRange(existingMedInter);

                                            var ExistingHistories = conn.PatientHistories.Where(ph => ph.PatientId == pat.PatientId);
                                            if (ExistingHistories != null)
                                                conn.PatientHistories.RemoveRange(ExistingHistories);

                                            var history = p.History;

                                            //add all data
                                            var dbHistory = new PatientHistory
                                            {
                                                Date = new DateTime(history.RegistrationDate).ToLocalTime(),
                                                Gender = ((Gender)history.Gender).ToString(),
                                                PersonalId = history.PersonalNumber,
                                                Address = history.Address,
                                                Work = history.WorkingPlace,
                                                BloodType = history.BloodGroup,
                                                RHFactor = history.RHFactor,
                                                Allergy = history.Allergy,
                                                SurgicalIntervention = history.SurgicalInterventions,
                                                InfectiousDiseases = history.InfectiousDiseases,
                                                ChronicDiseases = history.ChronicDiseases,
                                                KeloidScars = history.ProneTo,
                                                InsurancePolicyNumber = history.InsurancePolicy,
                                                InsuranceCompany = history.InsuranceCompany,
                                                PatientId = pat.PatientId
                                            };

                                            conn.PatientHistories.Add(dbHistory);

                                            if (p.MedicalInterventions != null)
                                            {
                                                // Each intervention gets a new GUID, since all rows
                                                // are recreated on every pull.
                                                conn.MedicalInterventions.AddRange(p.MedicalInterventions.Select(mi => new MedicalIntervention
                                                {
                                                    Date = new DateTime(mi.interaction_date).ToLocalTime(),
                                                    Operation = mi.medical_intervention,
                                                    Recomendation = mi.recommendation,
                                                    PatientId = pat.PatientId,
                                                    MedicalInterventionId = Guid.NewGuid().ToString()
                                                }));
                                            }

                                            conn.SaveChanges();
                                        }
                                    }
                                }
                            }
                            if (response.Data.Images != null)
                            {
                                // Progress is reported as a one-based index over the image count,
                                // e.g. "(1/12)" through "(12/12)".
                                for (int i = 0, count = response.Data.Images.Count(); i < count; i++)
                                {
                                    int index = i + 1;
                                    DataSynced?.Invoke(this, new SyncMessage { Messge = "downloading_images",  Numbers = $"({index}/{count})" });



                                    ImagesDTO image = response.Data.Images[i];

                                    if (image.IsDeleted)
                                    {
                                        // DeleteImage removes or flags the local row and deletes
                                        // its file.
                                        DeleteImage(conn, image.Identifier);
                                    }
                                    else
                                    {
                                        #region Update or add the image

                                        var existingImage = conn.PatientImages.FirstOrDefault(img => img.ImageUniqID == image.Identifier);

                                        // An unknown or system patient leaves the image without a
                                        // PatientId, so it lives under the import folder.
                                        var person = conn.Patients.FirstOrDefault(p => p.PatientId == image.PatientIdentifier);

                                        if (existingImage != null)
                                        {
                                            // Captured before PatientId and RelatedPath change, so
                                            // DownloadImage can remove the old file from the right
                                            // base folder.
                                            bool isFromImport = existingImage.PatientId == null;
                                            string oldImagePath = existingImage.RelatedPath;
                                            existingImage.Comment = image.Comment;
                                            existingImage.CreateDate = new DateTime(image.CreateDate).ToLocalTime();
                                            existingImage.FileURL = image.FileData;
                                            existingImage.FileName = image.FileName;

                                            existingImage.IsSynced = true;
                                            existingImage.LastModifiedDate = DateTime.Now;
                                            existingImage.PatientId = person == null || person.IsSystem ? null : person.PatientId;
                                            existingImage.ImageDate = new DateTime(image.TakenDate).ToLocalTime();
                                            existingImage.SyncID = response.Data?.SyncID;
                                            existingImage.Message = response.Message;

                                            // Tags and comment are written through FenvavoService
                                            // with the same context, so they are saved with the
                                            // image.
                                            FenvavoService.SetPatientImageTagsAndCommentImpl(existingImage, image.Tags, image.Comment, conn, true);

                                            if (existingImage.PatientId != null && person != null)
                                            {
                                                // Patient images always sit at folder/filename under
                                                // the patient folder; import images keep their
                                                // RelatedPath.
                                                existingImage.RelatedPath = person.ProfileFolderName + "/" + existingImage.FileName;
                                            }
                                            // A missing local file hashes to an empty string, so
                                            // any server hash then forces a download.
                                            string hash = FileMD5Hash(existingImage.RelatedPath, existingImage.PatientId == null, false);

                                            //there might be some case if file is corrupted by some editors or etc.
                                            if (image.Hash == hash)
                                            {
                                                // Matching hashes mean the local file already has
                                                // the server's content, so no download is needed.
                                                existingImage.IsDownloaded = true;
                                            }
                                            else
                                            {
                                                existingImage.IsDownloaded = false;
                                                // The old file is deleted and the server copy
                                                // written; a failed download throws and ends the
                                                // pull through the catch.
                                                DownloadImage(conn, headers, existingImage, oldImagePath, isFromImport);
                                            }

                                            // The thumbnail is rebuilt in either case, since the
                                            // file may have moved or changed.
                                            existingImage.ThumbnailPath = FenvavoService.CreateAndSaveThumb(existingImage.FullPath);
                                            conn.SaveChanges();
                                        }
                                        else
                                        {
                                            // IsDownloaded starts false; DownloadImage sets it
                                            // once the file is written.
                                            var newimge = new PatientImage
                                            {
                                                Comment = image.Comment,
                                                CreateDate = new DateTime(image.CreateDate).ToLocalTime(),
                                                FileURL = image.FileData,
                                                FileName = image.FileName,
                                                ImageUniqID = image.Identifier,
                                                IsDownloaded = false,
                                                IsSynced = true,
                                                LastModifiedDate = DateTime.Now,
                                                PatientId = person == null || person.IsSystem ? null : person.PatientId,
                                                RelatedPath = image.Path,
                                                SyncID = response.Data?.SyncID,
                                                Message = response.Message,
                                                IsDeleted = image.IsDeleted,
                                                ImageDate = new DateTime(image.TakenDate).ToLocalTime()
                                            };

                                            FenvavoService.SetPatientImageTagsAndCommentImpl(newimge, image.Tags, image.Comment, conn, true);

                                            if (newimge.PatientId != null && person != null)
                                            {


                                                // Import images keep the Path sent by the server as
                                                // their RelatedPath.
                                                newimge.RelatedPath = person.ProfileFolderName + "/" + newimge.FileName;
                                            }
                                            // The image is downloaded before it is added, so a
                                            // failed download throws before any row exists.
                                            string imagePath = DownloadImage(conn, headers, newimge);

                                            // The thumbnail comes from the path DownloadImage
                                            // actually wrote.
                                            newimge.ThumbnailPath = FenvavoService.CreateAndSaveThumb(imagePath);

                                            conn.PatientImages.Add(newimge);
                                            conn.SaveChanges();
                                        }
                                        #endregion

                                    }

                                }
                            }


                            //save patient files
                            if (response.Data.Files != null)
                            {
                                // Progress is one-based over the file count, as for images.
                                for (int i = 0, count = response.Data.Files.Count(); i < count; i++)
                                {

                                    int index = i + 1;

                                    DataSynced?.Invoke(this, new SyncMessage { Messge = "downloading_files",  Numbers = $"({index}/{count})" });
                                    var file = response.Data.Files[i];

                                    var person = conn.Patients.FirstOrDefault(p => p.PatientId == file.PatientIdentifier);
                                    // Files whose patient is not stored locally are skipped
                                    // entirely.
                                    if (person != null)
                                    {
                                        // An existing file is always removed, disk copy and row,
                                        // and recreated below when it is not deleted, so an update
                                        // is a replace.
                                        var existingFile = conn.PatientFiles.FirstOrDefault(f => f.ExternalID == file.Identifier);
                                        if (existingFile != null)
                                        {
                                            var path = existingFile.FullPath;
                                            // Only paths that resolve inside PhotosPath are
                                            // deleted from disk.
                                            if (IsInsideFolder(path, FenvavoService.PhotosPath) && File.Exists(path))
                                                File.Delete(path);

                                            conn.PatientFiles.Remove(existingFile);
                                        }

                                        if (!file.IsDeleted)
                                        {

                                             var newfile = new PatientFile
                                            {
                                                CreateDate = new DateTime(file.CreateDate).ToLocalTime(),
                                                FileURL = file.FileData,
                                                Description = file.Description,
                                                FileTitle = file.Title,
                                                Path = person.ProfileFolderName + "/" + FileHelper.FileFolderName + "/" + file.UniqName,
                                                ExternalID = file.Identifier,
                                                LastChangeDate = DateTime.Now,
                                                OriginalFileName = file.FileName,
                                                Date = new DateTime(file.RegistrationDate).ToLocalTime(),
                                                UniqName = file.UniqName,
                                                PatientId = person.PatientId,
                                                IsDeleted = file.IsDeleted,

                                                IsSynced = true,
                                                IsSuccess = true
                                            };

                                            // The stored path is built from the server's UniqName,
                                            // so a name that resolves outside PhotosPath, e.g. one
                                            // with "..", is rejected and the pull rolls back.
                                            if (!IsInsideFolder(newfile.FullPath, FenvavoService.PhotosPath))
                                            {
                                                throw new IOException("Invalid file path: " + file.UniqName);
                                            }

                                            // The row is saved before the download; IsDownloaded
                                            // is set only once the bytes are written.
                                            conn.PatientFiles.Add(newfile);
                                            conn.SaveChanges();

                                            //save it to folder
                                            var savePath = newfile.FullPath;

                                            // A null result leaves the row stored with
                                            // IsDownloaded unset, so the file is missing locally.
                                            var result = _apiProvider.Get(file.FileData, headers);

                                            if (result != null)
                                            {

                                                // SaveFile throws on a non-"200" code, ending the
                                                // pull through the catch.
                                                SaveFile(savePath, null, result);

                                                newfile.IsDownloaded = true;
                                                conn.SaveChanges();
                                            }
                                        }

                                    }



                                }
                            }

                            // Rows flagged deleted are purged and remaining unsynced patients
                            // marked synced only when nothing was left unsent before the pull.
                            if (allSent)
                                conn.Database.ExecuteSqlCommand(@"Delete From Patients where IsDeleted=1;  Delete From PatientImages where IsDeleted=1;  Delete From PatientFiles where IsDeleted=1;  Update Patients set IsSynced=1 where IsSynced=0; ");
                        }

                        // The server message is kept whether or not changes were applied.
                        syncLog.Message = response.Message;
                        // A final DataSynced event with an empty message follows the applied
                        // changes.
                        DataSynced?.Invoke(this, new SyncMessage { Messge = "" });
                    }
                    else
                    {
                        syncLog.Message = "can't get response";
                    }

                    syncLog.SyncEndDateUTC = DateTime.Now.ToUniversalTime();
                    // Success mirrors the response; with no response the pull counts as failed.
                    syncLog.Success = response != null ? response.Success : false;
                    syncLog.Status = SyncLocalStatus.Done;

                    SaveLog(syncLog, conn);
                }

                return syncCode;
            }
            catch (Exception ex)
            {

                // Posted without checking any code, so the server drops whatever sync is open.
                _apiProvider.Post<BaseResponse<string>>(APIConstants.RollbackCurrentTrans, "", headers);

                syncLog.SyncEndDateUTC = DateTime.Now.ToUniversalTime();
                // The full exception text, with its stack trace, goes into the log.
                syncLog.Message = ex != null ? ex.ToString() : null;
                syncLog.Success = false;
                syncLog.Status = SyncLocalStatus.Rollbacked;

                // A new context is needed because the using block disposed the first one; syncLog
                // already has an ID, so SaveLog updates its row.
                using (var conn = FenvavoDbService.GetDb())
                {
                    SaveLog(syncLog, conn);
                }
                // FullDataSync's catch turns this into a DataSynced message.
                throw ex;
            }


        }


        /// <summary>
        /// Fetches deletions made on the server since the last successful sync and applies only
        /// those; returns the response code, or 0 before any successful sync and on error.
        /// </summary>
        private int SyncForDeletedContent(Dictionary<string,string> headers)
        {
            SyncLog syncLog = new SyncLog { SyncStartDateUTC = DateTime.Now.ToUniversalTime(), Status = SyncLocalStatus.InProgress, Type = SyncType.DeleteFiles, TypeDescription = "Sync For Deleted Content" };

            using (var db = FenvavoDbService.GetDb())
            {
                try
                {
                    // Inserted first, so an exception below can still update the row.
                    SaveLog(syncLog, db);

                    // With no successful sync on record there is nothing to delete yet.
                    if (GetLastSyncDate(db) == null)
                    {
                        return 0;
                    }

                    var requestBody = JsonConvert.SerializeObject(new SyncRequest(GetDeviceID(db), GetLastSyncDate(db)), Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                    var response = _apiProvider.Post<BaseResponse<SyncDataDTO>>(APIConstants.SynchPathForDeleted, requestBody, headers);

                    // Writes the request body and the response Data to a log file through
                    // FileHelper.
                    FileHelper.CreateLogFile("SyncForDeletedContent body -response:", requestBody + "--------///////---------" + response.Data);

                    // On 423 the open sync is rolled back and the request sent once more; a second
                    // 423 is not retried.
                    if (response.Code == SyncProgressCode)
                    {
                        CheckAndRollbackIfNeeded(response.Code, headers);

                        response = _apiProvider.Post<BaseResponse<SyncDataDTO>>(APIConstants.SynchPathForDeleted, requestBody, headers);
                    }

                    if (response.Success && response.Data != null)
                    {
                        //patient
                        syncLog.SyncID = response.Data.SyncID;

                        if (response.Data.Patients != null)
                        {
                            // Only entries flagged deleted are applied here; other changes wait
                            // for GetAllChanges.
                            foreach (var p in response.Data.Patients.Where(p => p.IsDeleted))
                            {
                                // Read with plain SQL, so the patient is not tracked until
                                // DeletePatient calls Entry on it.
                                var existingPat = db.Database.SqlQuery<Patient>("Select * from Patients where PatientId = @p0", p.Identifier).FirstOrDefault();

                                if (existingPat != null)
                                {
                                    DeletePatient(db, existingPat, true);
                                }
                            }

                        }
                        //images
                        if (response.Data.Images != null)
                        {
                            foreach (var image in response.Data.Images.Where(i => i.IsDeleted))
                            {
                                // A local image may be removed or only flagged, depending on
                                // whether it was ever synced.
                                DeleteImage(db, image.Identifier);
                            }
                        }
                        //files
                        if (response.Data.Files != null)
                        {
                            foreach (var file in response.Data.Files.Where(f => f.IsDeleted))
                            {
                                // The row and the file on disk are removed.
                                DeleteFile(db, file.Identifier);
                            }
                        }
                    }


                    syncLog.Success = response.Success;
                    syncLog.Message = response.Message;
                    syncLog.SyncEndDateUTC = DateTime.Now.ToUniversalTime();
                    syncLog.Status = SyncLocalStatus.Done;

                    SaveLog(syncLog, db);


                    // FullDataSync stops the run when this is 401.
                    return response.Code;
                }
                catch (Exception ex)
                {
                    //log exception
                    syncLog.SyncEndDateUTC = DateTime.Now.ToUniversalTime();
                    // Errors are only logged; returning 0 lets FullDataSync go on with the pushes.
                    syncLog.Message = ex != null ? ex.ToString() : null;
                    syncLog.Success = false;
                    syncLog.Status = SyncLocalStatus.Rollbacked;
                    SaveLog(syncLog, db);
                }
            }

            return 0;
        }

        #region Image Download
        /// <summary>
        /// Replaces an image file with the server copy: removes the old file, checks the new path,
        /// fetches the bytes, writes them, and marks the image downloaded.
        /// </summary>
        private string DownloadImage(FenvavoDbContext conn, Dictionary<string,string> headers,   PatientImage image, string oldRelPath = null, bool isImport = false)
        {
            if (oldRelPath != null)
            {
                // Import images are resolved from UserBasePath but must lie inside ImportPath
                // before anything is deleted.
                var oldFile = isImport ? Path.Combine(FenvavoService.UserBasePath, oldRelPath) : Path.Combine(FenvavoService.PhotosPath, oldRelPath);

                if (IsInsideFolder(oldFile, isImport ? FenvavoService.ImportPath : FenvavoService.PhotosPath) && File.Exists(oldFile))
                {
                    File.Delete(oldFile);
                }
            }

            var baseFolder = image.PatientId != null ? FenvavoService.PhotosPath : FenvavoService.ImportPath;
            // Patient images go under PhotosPath by RelatedPath, import images under ImportPath by
            // FileName; a null name resolves to the base folder itself, which the check below
            // rejects.
            var newFile = image.PatientId != null ? Path.Combine(FenvavoService.PhotosPath, image.RelatedPath ?? "") : Path.Combine(FenvavoService.ImportPath, image.FileName ?? "");

            // Keeps a server-supplied name from writing outside its base folder.
            if (!IsInsideFolder(newFile, baseFolder))
            {
                throw new IOException("Invalid image path: " + image.FileName);
            }

            var path = APIConstants.GetImageURl + image.ImageUniqID.ToString();

            // The bytes are fetched before the old file is deleted.
            var imageDTO = _apiProvider.Get(path, headers);

            if (File.Exists(newFile))
            {
                File.Delete(newFile);
            }

            Console.WriteLine(newFile);
            // SaveFile throws on a null response or a non-"200" code, so IsDownloaded stays false
            // on failure.
            SaveFile(newFile, null, imageDTO);

             image.IsDownloaded = true;

            // Saves every pending change of the context, not only this image.
            conn.SaveChanges();

            return newFile;

        }

        #endregion

        #region Helper Methods


        #region DTO (from Entity)
        /// <summary>
        /// Builds the outgoing DTO for one patient: deleted patients carry only their ID, the
        /// others their first history row, interventions and profile picture.
        /// </summary>
        private PatientDTO GetPatientDTO(FenvavoDbContext conn, Patient p)
        {
            if (p.IsDeleted)
            {
                return new PatientDTO { Identifier = p.PatientId, IsDeleted = true };
            }

            HistoryDTO history;

            List<MedicalInterventionDTO> interventions = new List<MedicalInterventionDTO>();

            // Only the first history row is sent when several exist.
            var patientHistory = conn.PatientHistories.Where(x => x.PatientId == p.PatientId).FirstOrDefault();

            if (patientHistory != null)
            {
                // An empty gender defaults to Female; otherwise Enum.Parse needs one of Gender's
                // names and throws on any other text.
                var genderValue = string.IsNullOrEmpty(patientHistory.Gender) ? (object)Gender.Female : Enum.Parse(typeof(Gender), patientHistory.Gender);

                history = new HistoryDTO
                {
                    RegistrationDate = patientHistory.Date?.ToUniversalTime().Ticks ?? 0,
                    Gender = (int)genderValue,
                    PersonalNumber = patientHistory.PersonalId,
                    Address = patientHistory.Address,
                    WorkingPlace = patientHistory.Work,
                    BloodGroup = patientHistory.BloodType,
                    RHFactor = patientHistory.RHFactor,
                    Allergy = patientHistory.Allergy,
                    SurgicalInterventions = patientHistory.SurgicalIntervention,
                    InfectiousDiseases = patientHistory.InfectiousDiseases,
                    ChronicDiseases = patientHistory.ChronicDiseases,
                    ProneTo = patientHistory.KeloidScars,
                    InsurancePolicy = patientHistory.InsurancePolicyNumber,
                    InsuranceCompany = patientHistory.InsuranceCompany
                };
                // Interventions are sent only when a history row exists.
                var medintervents = conn.MedicalInterventions.Where(hd => hd.PatientId == patientHistory.PatientId).AsEnumerable();

                interventions.AddRange(medintervents.Select(m => new MedicalInterventionDTO
                {
                    interaction_date = m.Date?.ToUniversalTime().Ticks ?? 0,
                    medical_intervention = m.Operation,
                    recommendation = m.Recomendation
                }));
            }
            else
            {
                // Without history an empty HistoryDTO and an empty intervention list are sent.
                history = new HistoryDTO();
            }


            return new PatientDTO
            {
                Identifier = p.PatientId,
                FirstName = p.FirstName,
                LastName = p.LastName,
                DateOfBirth = p.BirthDate.ToUniversalTime().Ticks,
                ProfPic = GetProfileImage(p.PatientId),
                PhotoName = p.PhotoName == null ? p.PatientId : p.PhotoName,
                FolderName = p.ProfileFolderName,
                Comment = p.Comment,
                CreateDate = p.CreateDate.ToUniversalTime().Ticks,
                IsDeleted = false,
                History = history,
                MedicalInterventions = interventions,
                IsSystem = p.IsSystem
            };
        }


        #endregion


        /// <summary>
        /// Deletes a patient's images, folder and profile picture through FenvavoService; both
        /// calls in this class pass fromServer as true.
        /// </summary>
        private void DeletePatient(FenvavoDbContext conn, Patient existingPat, bool fromServer = false)
        {
            // FenvavoService.DeletePatient deletes the patient with its images through a context of
            // its own, so this one lets go of the patient first.
            conn.Entry(existingPat).State = EntityState.Detached;

            //delete all images

            FenvavoService.DeletePatient(existingPat, true);

            //delete profile image and folder
            FenvavoService.DeletePatientFolderAndProfImg(existingPat);

            if (!fromServer)
            {
                existingPat.IsDeleted = true;
            }
            // Saves any other pending changes of the context.
            conn.SaveChanges();
        }

        /// <summary>
        /// Deletes the image file and removes or flags the row; an unknown identifier does nothing.
        /// </summary>
        private void DeleteImage(FenvavoDbContext conn, string identifier)
        {
            var img = conn.PatientImages.FirstOrDefault(im => im.ImageUniqID == identifier);

            if (img != null)
            {
                //delte file

                var path = img.FullPath;

                // The file is deleted only when it lies inside the folder that matches the image's
                // PatientId.
                if (File.Exists(path) && IsInsideFolder(path, img.PatientId != null ? FenvavoService.PhotosPath : FenvavoService.ImportPath))
                {
                    File.Delete(path);
                }
                //no need to syn
                if (!img.IsSynced && img.SyncID == null && img.FileURL == null)
                    conn.PatientImages.Remove(img);
                else
                {
                    // An image never synced, with no SyncID and no FileURL, is removed outright;
                    // any other is flagged deleted and unsynced, so PostImages sends the deletion.
                    img.IsSynced = false;
                    img.IsDeleted = true;
                }



                conn.SaveChanges();
            }
        }

        private void DeleteFile(FenvavoDbContext conn, string identifier)
        {
            // An unknown identifier does nothing.
            var file = conn.PatientFiles.FirstOrDefault(f => f.ExternalID == identifier);

            if (file != null)
            {
                //delete file
                var path = Path.Combine(FenvavoService.PhotosPath, file.FullPath);

                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                // The row is removed whether or not a file existed on disk.
                conn.PatientFiles.Remove(file);

                conn.SaveChanges();
            }
        }

        /// <summary>
        /// Posts a rollback only for 423; the rollback's own response is ignored.
        /// </summary>
        private void CheckAndRollbackIfNeeded(int httpCode, Dictionary<string,string> headers)
        {
            if (httpCode == SyncProgressCode)
            {
                _apiProvider.Post<BaseResponse<string>>(APIConstants.RollbackCurrentTrans, "", headers);
            }
        }

        /// <summary>
        /// The sync ID is appended to the commit path; callers treat a null result as a failed
        /// commit.
        /// </summary>
        public BaseResponse<string> CommitTran(string syncID, Dictionary<string,string> headers)
        {
            return _apiProvider.Post<BaseResponse<string>>(APIConstants.CommitTrans + syncID, "", headers);
        }

        /// <summary>
        /// Shared by GetLastSuccessSync and GetLastSyncDate, so both pick the same row.
        /// </summary>
        private string LastSuccessSyncQuery => "Select * from SyncLogs where Success=1 and Type=0 Order by ID desc limit 1";
        #region usefull functions

        /// <summary>
        /// Returns SyncRequest date format
        /// </summary>
        /// <param name="conn"></param>
        /// <returns></returns>
        private string GetLastSyncDate(FenvavoDbContext conn)
        {
            // Null when no successful Type 0 sync is logged, which SyncForDeletedContent treats as
            // a first sync.
            var log = conn.Database.SqlQuery<SyncLog>(LastSuccessSyncQuery).FirstOrDefault();
            if (log != null)
            {
                return log.SyncStartDateUTC.DateForAPI();
            }

            return null;
        }

        private string GetDeviceID(FenvavoDbContext conn)
        {
            // Uses the first DoctorInfos row; null when none is stored.
            var doctorInfo = conn.DoctorInfos.FirstOrDefault();

            if (doctorInfo != null)
            {
                return doctorInfo.DeviceIdentificator;
            }

            return null;
        }

        private Patient CreateAndGetSystemPatient(FenvavoDbContext conn)
        {
            // Only non-deleted system patients count; a NULL IsDeleted is treated as not deleted.
            var sys = conn.Database.SqlQuery<Patient>("Select * from Patients where (IsDeleted is null or IsDeleted=0) and IsSystem=1").FirstOrDefault();

            if (sys == null)
            {
                //need to insert

                sys = new Patient
                {
                    PatientId = Guid.NewGuid().ToString(),
                    CreateDate = DateTime.Now,
                    BirthDate = DateTime.Now,
                    IsSystem = true
                };

                conn.Patients.Add(sys);
                conn.SaveChanges();
            }

            return sys;
        }

        private void SaveLog(SyncLog log, FenvavoDbContext conn)
        {
            // A non-positive ID means the log was never stored: it is inserted and gets its ID on
            // SaveChanges; otherwise it is attached as modified and updated.
            if (log.ID <= 0)
            {//new log
                conn.SyncLogs.Add(log);
                conn.SaveChanges();
            }
            else
            {
                conn.Entry(log).State = EntityState.Modified;
                conn.SaveChanges();
            }
        }

        #endregion

        #region File functions
        /// <summary>
        /// Returns the MD5 of a file under UserBasePath or PhotosPath as lowercase hex, or "" when
        /// the file is missing.
        /// </summary>
        private string FileMD5Hash(string filename, bool isImport, bool isFile)
        {
            string filePath = GetCurrentPathForFile(filename, isImport, isFile);

            if (!File.Exists(filePath))
            {
                return string.Empty;
            }

            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                using (var stream = File.OpenRead(filePath))
                {
                    // BitConverter gives "AB-01-…"; removing the dashes and lowering the case
                    // gives "ab01…".
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace(" ", "").Replace("-", "").ToLower();
                }
            }
        }
        /// <summary>
        /// Throws when the file is missing, which ends the current batch through its catch.
        /// </summary>
        private byte[] GetByteArray(string filename, bool isImport, bool isFile)
        {
            return File.ReadAllBytes(GetCurrentPathForFile(filename, isImport, isFile));
        }

        /// <summary>
        /// Import files resolve under UserBasePath, all others under PhotosPath; Path.Combine
        /// returns filename as is when it is already rooted.
        /// </summary>
        private string GetCurrentPathForFile(string filename, bool isImport, bool isFile)
        {
            var filePath = string.Empty;

            if (isImport)
            {
                filePath = Path.Combine(FenvavoService.UserBasePath, filename);
            }
            else
            {
                filePath = Path.Combine(FenvavoService.PhotosPath, filename);
            }
            return filePath;
        }
        #endregion

        #region Profie pic -image
        /// <summary>
        /// Returns the profile picture as base64, or "" when no path or file exists.
        /// </summary>
        private string GetProfileImage(string identifier)
        {
            string filePath = FileService.GetProfileImagePath(identifier);

            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
            {
                return Convert.ToBase64String(File.ReadAllBytes(filePath));
            }

            return "";
        }

        /// <summary>
        /// Writes the picture only for non-empty content; returns "" either way.
        /// </summary>
        private string SaveProfileImage(string imgPath, string content)
        {
            if (!string.IsNullOrEmpty(content))
            {
                SaveFile(imgPath, content, null);
                return "";
            }

            return "";
        }
        #endregion

        /// <summary>
        /// Writes base64 content when given; otherwise writes the fetched bytes, throwing when the
        /// fetch result is missing or its code is not "200".
        /// </summary>
        private string SaveFile(string path, string content, GetImageDTO imageDTO)
        {
            if (content != null)
            {
                // The old file is removed before writing, in both branches.
                RemoveFile(path);
                File.WriteAllBytes(path, Convert.FromBase64String(content));

                return path;
            }

            if (imageDTO == null)
            {
                throw new Exception("Unable to get response. Check internet connection and try again late");
            }

            if (imageDTO.Code != "200")
            {
                throw new Exception(imageDTO.Message);
            }

            RemoveFile(path);
            File.WriteAllBytes(path, imageDTO.Content);
            return path;
        }

        /// <summary>
        /// Tells whether a path resolves inside a base folder, comparing full paths without regard
        /// to case; an empty base means the current directory.
        /// </summary>
        private static bool IsInsideFolder(string path, string baseFolder)
        {
            var root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Deletes the file only when it exists.
        /// </summary>
        private void RemoveFile(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        #endregion
    }
}
