/*
 * Describes one stored image: its relative path, thumbnail path, optional patient, tags, comment,
 * dates and sync state. FullPath is computed and not stored. It passes RelatedPath to
 * FileHelper.GetAbsolutePath with true when the image has no patient and false when it has one, so
 * the same relative path can resolve to different places.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using lorvenor.fenvavo.data.access.Helpers;


namespace lorvenor.fenvavo.data.access
{
    public class PatientImage
    {
        public int PatientImageId { get; set; }

        public string FileName { get; set; }

        [NotMapped]
        
        public string FullPath
        {
            get
            {
                if (PatientId == null)
                {
                    return FileHelper.GetAbsolutePath(RelatedPath, true);
                }
                else
                {
                    return FileHelper.GetAbsolutePath(RelatedPath, false);
                }
            }
        }

        public string ThumbnailPath { get; set; }

        public string RelatedPath { get; set; }

        public string PatientId { get; set; }
        /// <summary>
        /// The virtual navigation properties let Entity Framework load the related patient and tags
        /// lazily when proxies are enabled.
        /// </summary>
        public virtual Patient Patient { get; set; }

        public string Comment { get; set; }

        // collection navigation
        public virtual ICollection<Tag> Tags { get; set; }
        public DateTime ImageDate { get; set; }
        /// <summary>
        /// Nothing in this class sets CreateDate or ImageUniqID, so they keep their default values
        /// until something assigns them.
        /// </summary>
        public DateTime CreateDate { get; set; }
        public DateTime? LastModifiedDate {set;get;}
        public string ImageUniqID { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsSynced { get; set; }        
        public bool IsSuccess { get; set; }
        public string SyncID { get; set; }
        public string Message { get; set; }
        public string FileURL { get; set; }
        public bool IsDownloaded { get; set; }
    }
}
