/*
 * Describes one file attached to a patient: its title, description, stored path or contents,
 * download state and sync state. FullPath is not stored in the database; it resolves the stored
 * Path through FenvavoService.GetFilePath. Each new instance gets the current local time as
 * CreateDate and a fresh GUID string as ExternalID.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace lorvenor.fenvavo.data.access
{
    public class PatientFile 
    {       
        public int PatientFileId {set;get;}
        public string PatientId {set;get;}
        public virtual Patient Patient { set; get; }
        public DateTime? Date {set; get;}
        public string FileTitle{set;get;}
        public string UniqName { set;get;}
        public string Description { set; get; }

        public string OriginalFileName { set; get; }

        [NotMapped]
        public string FullPath
        {
            get
            {
                return FenvavoService.GetFilePath(Path);
            }
        }

        public string Path { set; get; }

        public byte[] Contents { set; get; }

        /// <summary>
        /// These sync fields have internal setters, so only code inside this assembly can change
        /// them. Outside code can still set FileURL and IsDownloaded.
        /// </summary>
        public bool IsDeleted { get; internal set; }
        public string SyncID { get; internal set; }
        public string Message { get; internal set; }
        public string ExternalID { get; internal set; }
        public DateTime CreateDate { get; internal set; }
        public string FileURL { get; set; }
        public bool IsDownloaded { get; set; }
        public bool IsSuccess { get; internal set; }
        public bool IsSynced { get; internal set; }
        public DateTime LastChangeDate { get; internal set; }


        public PatientFile()
        {
            this.CreateDate = DateTime.Now;
            this.ExternalID = Guid.NewGuid().ToString();
        }

    }

}
