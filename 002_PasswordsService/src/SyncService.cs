/*
 * Implements the sync contract as one shared instance, so all calls reach the same object and the
 * same BackupContext.Current. In Backup mode, Login creates a fresh backup that SendPassword and
 * SendCategory fill. In Restore mode, the device lists backups by hash, selects one and reads it
 * by index. Logout saves and clears whatever backup is current.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Security.Cryptography;
using PasswordsService.Models;

namespace PasswordsService
{
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
	public class SyncService
		: IPasswordSyncService
	{
		/// <summary>
		/// The hash given at Login; SelectBackup accepts only backups made with it, and Logout
		/// clears it.
		/// </summary>
		private byte[] passwordHash;

		private BackupContext Context
		{
			get { return BackupContext.Current; }
		}

		#region IPasswordSyncService Members

		public string Ping(string value)
		{
			return DateTime.Now + ":" + value;
		}

		/// <summary>
		/// Sync mode is refused with false and changes nothing. In Backup mode, the session Guid
		/// becomes the new backup's Id, and so its file name when Logout saves it.
		/// </summary>
		public bool Login(Guid deviceId, Guid sessionId, byte[] hash, SyncMode mode)
		{
			if (mode == SyncMode.Sync)
			{
				return false;
			}

			Context.SyncMode = mode;
			passwordHash = hash;
			Context.RaiseStateChanged(ServiceState.Login);

            if (mode == SyncMode.Backup)
            {
            	var backup = Context.CreateNewBackup(sessionId, deviceId);
				backup.DeviceId = deviceId;
				backup.PasswordHash = hash;

            	Context.Backup = backup;
            }

			return true;
		}

		/// <summary>
		/// Saving happens between the Logout and None states. A save failure throws
		/// SaveBackupException and leaves Backup set and State at Logout.
		/// </summary>
		public void Logout(Guid sessionId)
		{
			Context.RaiseStateChanged(ServiceState.Logout);
			passwordHash = null;

            if (this.Context.Backup != null)
            {
            	Context.SaveBackup(Context.Backup);
                Context.Backup = null;
            }

            Context.RaiseStateChanged(ServiceState.None);
		}

        /// <summary>
        /// In Backup mode the count is zero, so the device is offered nothing to download.
        /// </summary>
        public int GetPasswordCount(Guid sessionId)
        {
            Context.RaiseStateChanged(ServiceState.GetPasswordCount);

			var mode = Context.SyncMode;
			if (mode == SyncMode.Backup)
			{
				return 0;
			}
            
			return Context.CountPasswords(sessionId);
        }

		/// <summary>
		/// An index past the end, or no current backup, returns null. A negative index reaches the
		/// list indexer, which throws.
		/// </summary>
		public PasswordContract GetPassword(Guid sessionId, int index)
		{
			Context.RaiseStateChanged(ServiceState.GetPassword);

            var backup = Context.Backup;

			if (backup != null)
            {
            	if (backup.Passwords.Count > index)
            	{
            		return backup.Passwords[index];
            	}
            }

			return null;
		}

		/// <summary>
		/// In Restore mode the item is refused with Deleted. Otherwise it is appended without
		/// checking for an entry with the same Guid, and Unchanged reports that it was taken.
		/// </summary>
		public UpdateMode SendPassword(Guid sessionId, PasswordContract password)
		{
			Context.RaiseStateChanged(ServiceState.SendPassword);

			var mode = Context.SyncMode;
			if (mode == SyncMode.Restore)
			{
				return  UpdateMode.Deleted;
			}

			var backup = Context.Backup;
			if (backup != null)
			{
				backup.AddPassword(password);
				return UpdateMode.Unchanged;
			}

			return UpdateMode.Rejected;
		}

		/// <summary>
		/// Removes by Guid and reports Deleted whether or not an entry matched.
		/// </summary>
		public UpdateMode DeletePassword(Guid sessionId, PasswordContract password)
		{
			Context.RaiseStateChanged(ServiceState.DeletePassword);

			var backup = Context.Backup;
			if (backup != null)
			{
				backup.DeletePassword(password);
				return UpdateMode.Deleted;
			}

			return UpdateMode.Rejected;
		}

		/// <summary>
		/// Lists only backups whose stored hash equals the given one. Id is each backup's position
		/// in the newest-first list, which is what SelectBackup expects; deviceId plays no part.
		/// </summary>
		public BackupDataContract[] GetBackups(Guid deviceId, byte[] passwordHash)
		{
			Context.RaiseStateChanged(ServiceState.GetBackups);

		    return
		        (from backup in Context.Backups
                 where BackupUtils.EqualsPassword(backup.PasswordHash, passwordHash)
		         select new BackupDataContract
                 {
                    Info = backup.Info,
		         	DateCreated = backup.DateCreated,
                    Id = Context.Backups.IndexOf(backup),
                    Name = backup.Name,
		         	PasswordCount = backup.Passwords.Count,
		         	CategoryCount = backup.Categories.Count
                 }).ToArray();
		}

        /// <summary>
        /// For example, with three backups, index 2 is accepted only if its hash matches the Login
        /// hash, while 3 or -1 returns false.
        /// </summary>
        public bool SelectBackup(Guid sessionId, int backupId)
        {
            // Only a backup made with the password of the login can be selected.
            if (Context.Backups.Count > backupId && backupId >= 0 && BackupUtils.EqualsPassword(Context.Backups[backupId].PasswordHash, passwordHash))
            {
            	Context.Backup = Context.Backups[backupId];
            	return true;
            }
        	
			return false;
        }

		public byte[] GetPasswordHash(Guid sessionId)
        {
			return Context.Backup?.PasswordHash;
		}

		public CategoryContract GetCategory(Guid sessionId, int index)
		{
			Context.RaiseStateChanged(ServiceState.GetCategory);

			var backup = Context.Backup;

			if (backup != null)
			{
				if (backup.Categories.Count > index)
				{
					return backup.Categories[index];
				}
			}

			return null;
		}

		public int GetCategoryCount(Guid sessionId)
		{
			Context.RaiseStateChanged(ServiceState.GetCategoryCount);

			var mode = Context.SyncMode;
			if (mode == SyncMode.Backup)
			{
				return 0;
			}

			return Context.CountCategories(sessionId);
		}

		public UpdateMode SendCategory(Guid sessionId, CategoryContract category)
		{
			Context.RaiseStateChanged(ServiceState.SendCategory);

			var mode = Context.SyncMode;
			if (mode == SyncMode.Restore)
			{
				return UpdateMode.Deleted;
			}

			var backup = Context.Backup;
			if (backup != null)
			{
				backup.AddCategory(category);
				return UpdateMode.Unchanged;
			}

			return UpdateMode.Rejected;
		}

		/// <summary>
		/// Always returns Rejected, so categories are never removed.
		/// </summary>
		public UpdateMode DeleteCategory(Guid sessionId, CategoryContract category)
		{
			return UpdateMode.Rejected;
		}

		#endregion
	}
}
