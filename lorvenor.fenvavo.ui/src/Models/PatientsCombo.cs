using System;

namespace lorvenor.fenvavo.ui.Models
{
    /// <summary>
    /// One entry of a patient combo box. Id is the patient id and NameAndBirthday the text shown.
    /// </summary>
    public class PatientsCombo
    {
        public string Id { get; set; }

        public string NameAndBirthday { get; set; }

        public string Name { get; set; }

        public DateTime Birthday { get; set; }
    }
}
