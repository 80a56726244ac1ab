using System;

namespace lorvenor.fenvavo.data.access
{
    /// <summary>
    /// One history per patient, keyed by the patient's id.
    /// </summary>
    public class PatientHistory
    {
        /// <summary>
        /// Key to the patient; a pull from the server removes all of a patient's histories and adds
        /// one, so one row per patient is kept.
        /// </summary>
        public string PatientId { get; set; }
        public DateTime? Date { get; set; }
        public string Gender { get; set; }
        public string PersonalId { get; set; }
        public string Address { get; set; }
        public string Work { get; set; }
        public string BloodType { get; set; }
        public string RHFactor { get; set; }
        public string Allergy { get; set; }
        public string SurgicalIntervention { get; set; }
        public string InfectiousDiseases { get; set; }
        public string ChronicDiseases { get; set; }
        public string KeloidScars { get; set; }
        public string InsurancePolicyNumber { get; set; }
        public string InsuranceCompany { get; set; }
    }
}
