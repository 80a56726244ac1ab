/*
 * Holds one patient's history record as exchanged in JSON, with each property bound to a
 * snake_case key through JsonProperty. PatientDTO carries it in its history field. Almost every
 * value is free text, and this class does no parsing or checking of its own.
 */
using Newtonsoft.Json;
using System;

namespace lorvenor.fenvavo.data.access.APIModels
{
    public class HistoryDTO
    {
        /// <summary>
        /// Kept as a raw 64-bit number; nothing here turns it into a DateTime.
        /// </summary>
        [JsonProperty("registration_date")]
        public Int64 RegistrationDate { get; set; }
        [JsonProperty("section")]
        public string Section { get; set; }
        /// <summary>
        /// A plain int rather than an enum, so any number in the JSON is accepted as is.
        /// </summary>
        [JsonProperty("gender")]
        public int Gender { get; set; }
        [JsonProperty("personal_number")]
        public string PersonalNumber { get; set; }
        [JsonProperty("address")]
        public string Address { get; set; }
        [JsonProperty("working_place")]
        public string WorkingPlace { get; set; }
        [JsonProperty("blood_group")]
        public string BloodGroup { get; set; }
        [JsonProperty("rh_factor")]
        public string RHFactor { get; set; }
        [JsonProperty("allergy")]
        public string Allergy { get; set; }
        [JsonProperty("surgical_interventions")]
        public string SurgicalInterventions { get; set; }
        [JsonProperty("infectious_diseases")]
        public string InfectiousDiseases { get; set; }
        [JsonProperty("chronic_diseases")]
        public string ChronicDiseases { get; set; }
        [JsonProperty("prone_to")]
        public string ProneTo { get; set; }
        [JsonProperty("insurance_policy")]
        public string InsurancePolicy { get; set; }
        [JsonProperty("insurance_companydiseases")]
        public string InsuranceCompany { get; set; }
    }
}
