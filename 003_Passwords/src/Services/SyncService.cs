/*
 * Hosts itself as a WCF service through which a device syncs, backs up or restores passwords.
 * Login opens a session by filling the shared SyncContext. Most other calls act on that Context
 * and return a neutral value (0, null, Timeout, false or an empty array) when there is no login.
 * Logout saves an uploaded backup, then disposes and clears the context. The host is built lazily
 * and opened on a separate thread, and a failure to open is reported through IsFaulted,
 * ServiceError and the Faulted event.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security;
using System.ServiceModel;
using System.Threading;
using Passwords.DAL;
using Passwords.Models;
using Passwords.Utils;
using PasswordsService;
using PasswordsService.Models;

namespace Passwords.Services
{
	/// <summary>
	/// Single instance mode is needed to hand this object to ServiceHost; single concurrency makes
	/// WCF run one call at a time, so two calls never touch the shared Context at once.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single)]
	public class SyncService : IPasswordSyncService
	{
		private Thread hostingThread;
		private ServiceHost host;
		private bool isFaulted;
		private string serviceError;
		/// <summary>
		/// Hash from the last successful Login, checked again in SelectBackup.
		/// </summary>
		private byte[] passwordHash;

		public SyncService()
		{
		}

		public string ServiceError
		{
			get
			{
				return this.serviceError;
			}
			set
			{
				if (this.serviceError != value)
				{
					this.serviceError = value;
				}
			}
		}

		public bool IsFaulted
		{
			get
			{
				return this.isFaulted;
			}
			set
			{
				if (this.isFaulted != value)
				{
					this.isFaulted = value;
				}
			}
		}

		public bool IsOpened
		{
			get
			{
				return this.host != null && this.host.State == CommunicationState.Opened;
			}
		}

		/// <summary>
		/// Created on first use and dropped after Close or a failed Open, so the next access builds
		/// a fresh host.
		/// </summary>
		protected ServiceHost Host
		{
			get
			{
				return this.host ?? (this.host = CreateHost());
			}
		}

		protected SyncContext Context { get; private set; }

		public IDataContext DataContext { get; set; }

		#region Service methods


		public string Ping(string value)
		{
			return DateTime.Now + ":" + value;
		}

		public bool Login(Guid deviceId, Guid sessionId, byte[] hash, SyncMode mode)
		{
			if (mode == SyncMode.Sync && DataContext == null)
			{
				return false;
			}

			SecureString password = null;
			if (mode == SyncMode.Sync)
			{
				// Sync mode needs a stored sync password for the device, and the client's hash
				// must equal the hash of that password.
				password = DataContext.GetSyncPassword(deviceId, hash);
				if (password == null)
				{
					return false;
				}
				if (!DALUtil.IsEqual(hash, DALUtil.ComputeHash(password)))
				{
					return false;
				}
			}

			Context = SyncContext.Current;
			Context.DataContext = DataContext;
			Context.SyncMode = mode;
			passwordHash = hash;
			Context.SetPassword(password);
			Context.PrepareSync(deviceId);
			// SecureString.Clear throws on a read-only string, so only a writable one is wiped
			// once the context has used it.
			if (password != null && !password.IsReadOnly())
			{
				password.Clear();
			}
			Context.RaiseStateChanged(ServiceState.Login);

			// Backup mode starts a new backup, and Sync mode reuses the device's sync backup.
			// Restore sets none here and waits for SelectBackup to pick one.
			if (mode != SyncMode.Restore)
			{
				var backup = (mode == SyncMode.Backup) ? Context.CreateNewBackup(sessionId, deviceId) : Context.GetSyncBackup(sessionId, deviceId);
				backup.DeviceId = deviceId;
				backup.PasswordHash = hash;
				Context.Backup = backup;
			}
			return true;
		}

		public void Logout(Guid sessionId)
		{
			if (Context == null)
			{
				return;
			}

			Context.RaiseStateChanged(ServiceState.Logout);
			// Only a Backup session stores its backup as uploaded; in every mode the reference is
			// dropped.
			if (Context.Backup != null)
			{
				if (Context.SyncMode == SyncMode.Backup)
				{
					Context.SaveBackup(Context.Backup, BackupState.Uploaded);
				}
				Context.Backup = null;
			}
			Context.Logout();
			Context.RaiseStateChanged(ServiceState.None);
			Context.Dispose();
			Context = null;
		}

		public int GetPasswordCount(Guid sessionId)
		{
			if (this.Context == null)
			{
				return 0;
			}

			this.Context.RaiseStateChanged(ServiceState.GetPasswordCount);
			SyncMode syncMode = Context.SyncMode;
			// A Backup session offers nothing to read, so the count is 0.
			if (syncMode == SyncMode.Backup)
			{
				return 0;
			}
			else
			{
				return Context.CountPasswords(sessionId);
			}
		}

		public PasswordContract GetPassword(Guid sessionId, int index)
		{
			if (this.Context == null)
			{
				return null;
			}

			this.Context.RaiseStateChanged(ServiceState.GetPassword);
			return Context.GetPassword(index);
		}

		public UpdateMode SendPassword(Guid sessionId, PasswordContract password)
		{
			if (this.Context == null)
			{
				return UpdateMode.Timeout;
			}

			this.Context.RaiseStateChanged(ServiceState.SendPassword);
			SyncMode syncMode = Context.SyncMode;
			// In Restore mode an incoming password is not stored, and the client is told it was
			// deleted.
			if (syncMode == SyncMode.Restore)
			{
				return UpdateMode.Deleted;
			}
			else
			{
				return Context.SendPassword(password);
			}
		}

		public UpdateMode DeletePassword(Guid sessionId, PasswordContract password)
		{
			if (this.Context == null)
			{
				return UpdateMode.Timeout;
			}

			this.Context.RaiseStateChanged(ServiceState.DeletePassword);
			return Context.DeletePassword(password);
		}

		public BackupDataContract[] GetBackups(Guid deviceId, byte[] passwordHash)
		{
			// Works without a Login, straight on SyncContext.Current.
			SyncContext context = SyncContext.Current;
			context.RaiseStateChanged(ServiceState.GetBackups);

			// Id is the index in the whole Backups list, not in the filtered result. With backups
			// [other password, matching], the one returned item has Id 1, which SelectBackup then
			// accepts.
			return context.Backups.Where(b => BackupUtils.EqualsPassword(b.PasswordHash, passwordHash))
								  .Select(b => new BackupDataContract
								  {
									  Info = b.Info,
									  DateCreated = b.DateCreated,
									  Id = context.Backups.IndexOf(b),
									  Name = b.Name,
									  PasswordCount = b.Passwords.Count,
									  CategoryCount = b.Categories.Count,
								  }).ToArray();
		}

		public bool SelectBackup(Guid sessionId, int backupId)
		{
			if (Context == null)
			{
				return false;
			}

			// Only a backup made with the password of the login can be selected.
			if ((Context.Backups.Count > backupId) && (backupId >= 0) && BackupUtils.EqualsPassword(Context.Backups[backupId].PasswordHash, passwordHash))
			{
				Context.Backup = Context.Backups[backupId];
				return true;
			}
			return false;
		}

		public byte[] GetPasswordHash(Guid sessionId)
		{
			if (Context == null)
			{
				// An empty array stands for no session.
				return new byte[0];
			}

			return Context.GetPasswordHash();
		}

		public CategoryContract GetCategory(Guid sessionId, int index)
		{
			if (this.Context == null)
			{
				return null;
			}

			this.Context.RaiseStateChanged(ServiceState.GetCategory);
			return this.Context.GetCategory(index);
		}

		public int GetCategoryCount(Guid sessionId)
		{
			if (this.Context == null)
			{
				return 0;
			}

			this.Context.RaiseStateChanged(ServiceState.GetCategoryCount);
			var syncMode = Context.SyncMode;
			// Same rule as GetPasswordCount: a Backup session offers no categories.
			if (syncMode == SyncMode.Backup)
			{
				return 0;
			}
			return Context.CountCategories(sessionId);
		}

		public UpdateMode SendCategory(Guid sessionId, CategoryContract category)
		{
			if (this.Context == null)
			{
				return UpdateMode.Timeout;
			}

			this.Context.RaiseStateChanged(ServiceState.SendCategory);
			var syncMode = Context.SyncMode;
			if (syncMode == SyncMode.Restore)
			{
				return UpdateMode.Deleted;
			}
			return Context.SendCategory(category);
		}

		public UpdateMode DeleteCategory(Guid sessionId, CategoryContract category)
		{
			// Every category deletion is refused.
			return UpdateMode.Rejected;
		}
		#endregion

		public event EventHandler Faulted;

		private ServiceHost CreateHost()
		{
			var uri = ServiceUtil.ServiceUri;
			var serviceHost = new ServiceHost(this,new Uri(uri));
			serviceHost.Faulted += host_Faulted;
			// Unknown messages are only traced.
			serviceHost.UnknownMessageReceived += (a,b) => Trace.WriteLine("Unknown message received.");
			return serviceHost;
		}

		private void host_Faulted(object sender, EventArgs e)
		{
			this.IsFaulted = true;
			EventHandler fault = Faulted;
			if (fault != null)
			{
				fault(this, e);
			}
		}

		public void Open()
		{
			try
			{
				if (!IsOpened)
				{
					this.IsFaulted = false;
					this.ServiceError = "";
					// The host opens on its own thread. If that fails, the message goes to
					// ServiceError, Faulted is raised and the host is dropped, so a later Open
					// starts over. The outer catch sees only errors from starting the thread.
					var thread = new Thread(delegate(object a) { try { Host.Open(); } catch (Exception ex) { this.ServiceError = ex.Message; host_Faulted(this, EventArgs.Empty); this.host = null; }});
					thread.Start();
					this.hostingThread = thread;
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.Message);
			}
		}

		public void Close()
		{
			this.ServiceError = "";
			if (IsOpened)
			{
				if (Host.State == CommunicationState.Opened)
				{
					Host.Close();
				}
				// Dropping the host lets the next Open build a new one, since a closed ServiceHost
				// cannot be opened again.
				this.host = null;
				this.hostingThread = null;
			}
		}
	}
}
