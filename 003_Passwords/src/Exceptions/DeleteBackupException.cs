/*
 * Wraps an inner exception together with the Backup it concerns. The message is left empty, so
 * handlers read InnerException for the detail.
 */
using System;

using Passwords.Services;

namespace Passwords.Exceptions
{
    public class DeleteBackupException : Exception
    {
        public Backup Backup { get; private set; }

        public DeleteBackupException(Exception innerException, Backup backup)
            : base("", innerException)
        {
            this.Backup = backup;
        }
    }
}
