/*
 * Describes one image in the sync payload: the patient it belongs to through PatientIdentifier,
 * file metadata, tags and a comment, and optionally the content itself in FileData. SyncDataDTO
 * sends these in its images array.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace lorvenor.fenvavo.data.access.APIModels
{
    public class ImagesDTO
    {
        [JsonProperty("identifier")]
        public string Identifier { get; set; }
        
        [JsonProperty("patient_identifier")]
        public string PatientIdentifier { get; set; }

        [JsonProperty("hash")]
        public string Hash { get; set; }
        
        [JsonProperty("file_name")]
        public string FileName { get; set; }

        /// <summary>
        /// A raw 64-bit number, like CreateDate.
        /// </summary>
        [JsonProperty("taken_date")]
        public Int64 TakenDate { get; set; }

        [JsonProperty("is_deleted")]
        public bool IsDeleted { get; set; }

        /// <summary>
        /// Stays null, not an empty list, when the key is absent from the JSON.
        /// </summary>
        [JsonProperty("tags")]
        public List<String> Tags { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }
        
        [JsonProperty("path")]
        public string Path { get; set; }
        
        [JsonProperty("create_date")]
        public Int64 CreateDate { get; set; }
        
        [JsonProperty("file_data")]
        public string FileData { get; set; }
    }
}
