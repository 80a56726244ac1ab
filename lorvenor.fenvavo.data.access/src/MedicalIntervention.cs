using System;

namespace lorvenor.fenvavo.data.access
{
    /// <summary>
    /// One operation and its recommendation, tied to a patient through PatientId.
    /// </summary>
    public class MedicalIntervention
    {
        public string MedicalInterventionId { get; set; }
        public DateTime? Date { get; set; }
        public string Operation { get; set; }
        public string Recomendation { get; set; }
        public string PatientId { get; set; }
    }
}
