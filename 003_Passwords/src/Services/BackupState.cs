using System.ServiceModel;
using System.ServiceModel.Description;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

using Passwords.Models;
using Passwords.DAL;

namespace Passwords.Services {
    #region Service-Client Types
    /// <summary>
    /// Backup status
    /// </summary>
    public enum BackupState {
        /// <summary>
        /// Empty is the default value. Server-side upload states come first, then Deleted, then the
        /// client-side states.
        /// </summary>
        Empty,
        /// <summary>
        /// Server is uploading passwords
        /// </summary>
        Uploading,
        /// <summary>
        /// Server has uploaded passwords
        /// </summary>
        Uploaded,
        Deleted,
        /// <summary>
        /// Client is uploading passwords
        /// </summary>
        Saving,
        /// <summary>
        /// Client has uploaded passwords
        /// </summary>
        Saved
    }

    #endregion
}
