/*
 * Carries one patient in the sync payload: identity and flags, basic personal fields, a nested
 * HistoryDTO and a list of MedicalInterventionDTO entries. SyncDataDTO sends an array of these,
 * and all dates are raw 64-bit numbers.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace lorvenor.fenvavo.data.access.APIModels
{
    public class PatientDTO
    {
        [JsonProperty("identifier")]
        public string Identifier { get; set; }
        [JsonProperty("is_deleted")]
        public bool IsDeleted { get; set; }
        [JsonProperty("is_system")]
        public bool IsSystem { get; set; }
        [JsonProperty("first_name")]
        public string FirstName { get; set; }
        [JsonProperty("last_name")]
        public string LastName { get; set; }
        [JsonProperty("date_of_birth")]
        public Int64 DateOfBirth { get; set; }
        [JsonProperty("prof_picture")]
        public string ProfPic { get; set; }
        /// <summary>
        /// The setter is internal, so other assemblies can only read this value; the JsonProperty
        /// attribute still lets Json.NET fill it when deserializing.
        /// </summary>
        [JsonProperty("photo_name")]
        public string PhotoName { get; internal set; }
        [JsonProperty("folder_name")]
        public string FolderName { get; set; }
        [JsonProperty("comment")]
        public string Comment { get; set; }
        [JsonProperty("create_date")]
        public Int64 CreateDate { get; set; }
        
        [JsonProperty("history")]
        public HistoryDTO History { get; set; }

        [JsonProperty("medical_interventions")]
        public List<MedicalInterventionDTO> MedicalInterventions { get; set; }

    }
}
