/*
 * Wraps any failure from BackupContext.SaveBackup with an empty message, keeping the backup that
 * failed to save.
 */
using System;
using PasswordsService.Models;

namespace PasswordsService.Exceptions
{
	public class SaveBackupException : Exception
	{
		public Backup Backup { get; private set; }

		public SaveBackupException(Exception innerException, Backup backup)
			: base("", innerException)
		{
			Backup = backup;
		}
	}
}
