using System;
using System.Collections.Generic;
using Avalonia.Media.Imaging;
using LiteDB;

namespace Evbetro.HubSynchronization.LiteDbModel
{
    /// <summary>
    /// Package document with a tree of folders below it; the image bitmap has no ignore attribute,
    /// unlike the ones in Module.
    /// </summary>
    public class Package
    {
        #region Details

        /// <summary>
        /// Document ID
        /// </summary>
        public ObjectId Id { get; set; }

        /// <summary>
        /// Package ID
        /// </summary>
        public string PackageID { get; set; }

        /// <summary>
        /// To mark if the Package is active
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// Title of the Package
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Area of the Package
        /// </summary>
        public string AreaId { get; set; }

        /// <summary>
        /// Speciality of the Package
        /// </summary>
        public string SpecialityId { get; set; }

        /// <summary>
        /// Description of the Package
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// URL of the Image
        /// </summary>
        public string ImageURL { get; set; }

        /// <summary>
        /// When was the Record Created?
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// When was the Record Last Updated?
        /// </summary>
        public DateTime UpdatedOn { get; set; }

        /// <summary>
        /// Created By
        /// </summary>
        public string CreatedBy { get; set; }

        /// <summary>
        /// Updated By
        /// </summary>
        public string UpdatedBy { get; set; }

        /// <summary>
        /// Image Source
        /// </summary>
        public Bitmap ImageBitmap { get; set; }

        /// <summary>
        /// Order
        /// </summary>
        public int Order { get; set; }
        
        /// <summary>
        /// Expiration date of the package
        /// </summary>
        [BsonField("expires_on")]
        public DateTime? ExpiresOn { get; set; }
    
        /// <summary>
        /// Convenience property to check if the package has expired
        /// </summary>
        [BsonIgnore]
        public bool IsExpired => ExpiresOn.HasValue && 
                               ExpiresOn.Value.ToUniversalTime() <= DateTime.UtcNow;
        #endregion

        #region Folders

        /// <summary>
        /// List of Child Folders
        /// </summary>
        public List<PackageFolder> Children { get; set; } = new();

        #endregion
    }

    /// <summary>
    /// Nested tree node; NodeType is kept as text here, not the enum that Folder uses.
    /// </summary>
    public class PackageFolder
    {
        #region Details

        /// <summary>
        /// Document ID
        /// </summary>
        public ObjectId Id { get; set; }

        /// <summary>
        /// Folder ID
        /// </summary>
        public string PackageFolderID { get; set; }

        /// <summary>
        /// Title of the Folder
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Type (Folder:1/Practical:2)
        /// </summary>
        public string NodeType { get; set; }
        
        /// <summary>
        /// Order
        /// </summary>
        public int Order { get; set; }

        #endregion

        #region Folders

        /// <summary>
        /// List of Child Folders
        /// </summary>
        public List<PackageFolder> Children { get; set; } = new();

        /// <summary>
        /// List of Practicals
        /// </summary>
        public List<Practical> Practicals { get; set; } = new();

        #endregion
    }
}
