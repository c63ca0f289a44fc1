/*
 * Wraps any failure from BackupContext.DeleteBackup with an empty message, keeping the backup that
 * failed.
 */
using System;
using PasswordsService.Models;

namespace PasswordsService.Exceptions
{
	public class DeleteBackupException : Exception
	{
		public Backup Backup { get; private set; }

		public DeleteBackupException(Exception innerException, Backup backup) : base("", innerException)
		{
			Backup = backup;
		}
	}
}
