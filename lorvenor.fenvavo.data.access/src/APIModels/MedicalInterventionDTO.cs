/*
 * Holds one medical intervention; with no JsonProperty attributes, the snake_case property names
 * themselves are the JSON keys.
 */
using Newtonsoft.Json;
using System;

namespace lorvenor.fenvavo.data.access.APIModels
{
    public class MedicalInterventionDTO
    {
        public string medical_intervention { get; set; }
        public string recommendation { get; set; }
        public Int64 interaction_date { get; set; }
        public string identifier { get; set; }
    }
}
