using System;
using Passwords.Services;

namespace Passwords.Exceptions
{
    /// <summary>
    /// Carries the backup that could not be saved, so the caller can retry or keep it.
    /// </summary>
    public class SaveBackupException : Exception
    {
        /// <summary>
        /// Gets the backup.
        /// </summary>
        /// <value>The backup.</value>
        public Backup Backup { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SaveBackupException"/> class.
        /// </summary>
        /// <param name="innerException">The inner exception.</param>
        /// <param name="backup">The backup.</param>
        public SaveBackupException(Exception innerException, Backup backup)
            : base("CannotSaveBackup", innerException)
        {
            Backup = backup;
        }
    }
}
