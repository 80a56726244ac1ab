using Newtonsoft.Json;
using System;

namespace lorvenor.fenvavo.data.access.APIModels
{
    /// <summary>
    /// One attached file in a sync batch, linked to its patient by PatientIdentifier.
    /// </summary>
    public class FileDTO
    {
        [JsonProperty("identifier")]
        public string Identifier { get; set; }
        [JsonProperty("patient_identifier")]
        public string PatientIdentifier { get; set; }
        [JsonProperty("hash")]
        public string Hash { get; set; }
        [JsonProperty("file_name")]
        public string FileName { get; set; }
        [JsonProperty("uniq_name")]
        public string UniqName { get; set; }
        [JsonProperty("path")]
        public string Path { get; set; }
        [JsonProperty("title")]
        public string Title { get; set; }
        [JsonProperty("description")]
        public string Description { get; set; }
        /// <summary>
        /// The dates here are Int64 numbers, not DateTime, so JSON numbers pass through
        /// unconverted.
        /// </summary>
        [JsonProperty("registration_date")]
        public Int64 RegistrationDate { get; set; }
        [JsonProperty("create_date")]
        public Int64 CreateDate { get; set; }
        [JsonProperty("is_deleted")]
        public bool IsDeleted { get; set; }
        /// <summary>
        /// FileData is a string, so binary contents must be encoded as text to travel in JSON.
        /// </summary>
        [JsonProperty("file_data")]
        public string FileData { get; set; }
    }
}
