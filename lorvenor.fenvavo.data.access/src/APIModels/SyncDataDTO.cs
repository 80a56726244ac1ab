/*
 * Bundles the data of one sync exchange: the sync id and status, patients, images and files, plus
 * the lists of required images and files.
 */
using Newtonsoft.Json;
using System;

namespace lorvenor.fenvavo.data.access.APIModels
{
    public class SyncDataDTO
    {
        [JsonProperty("sync_id")]
        public string SyncID { get; set; }
        [JsonProperty("sync_status")]
        public string SyncStatus { get; set; }

        /// <summary>
        /// These are Guid arrays, so any entry that is not a valid GUID makes deserialization fail.
        /// </summary>
        [JsonProperty("required_images")]
        public Guid[] RequiredImages { get; set; }
        [JsonProperty("required_files")]
        public Guid[] RequiredFiles { get; set; }

        [JsonProperty("patients")]
        public PatientDTO[] Patients { get; set; }
        [JsonProperty("images")]
        public ImagesDTO[] Images { get; set; }
        [JsonProperty("files")]
        public FileDTO[] Files { get; set; }

    }
}
