using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace lorvenor.fenvavo.data.access
{
    public class Patient
    {
        public string PatientId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public DateTime BirthDate { get; set; }
        public DateTime CreateDate { get; set; }
        /// <summary>
        /// Holds only the folder name; ProfileFolder resolves it to a full path.
        /// </summary>
        public string ProfileFolderName { get; set; }
        public string Comment { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsSystem { get; set; }
        public bool IsSynced { get; set; }
        public string PhotoName { get; set; }

        /// <summary>
        /// Not stored; the full path of the profile folder under the photos folder.
        /// </summary>
        [NotMapped]
        public string ProfileFolder
        {
            get
            {
                // Worked out again on every read, so it follows later changes to
                // ProfileFolderName.
                return FenvavoService.GetProfilePath(ProfileFolderName);
            }
        }

        /// <summary>
        /// Not virtual, unlike the collections below, so Entity Framework does not lazy-load it.
        /// </summary>
        public PatientHistory History { get; set; }
        /// <summary>
        /// Virtual lets Entity Framework lazy-load the collection.
        /// </summary>
        public virtual ICollection<PatientImage> Images { get; set; }
        public virtual ICollection<MedicalIntervention> MedicalInterventions { get; set; }
        public virtual ICollection<PatientFile> Files { get; set; }
    }
}
