/*
 * Keeps the service's on-disk backup store: a folder of gzip-compressed DataContract files, one
 * .bak per backup named by its Id, plus NamedDevices.dev, which maps device Guids to display
 * names. FromBackupFolder builds the context and makes it the static Current instance that the
 * sync service reads. Devices load before backups, because naming a loaded backup reads the device
 * list and may add to it. State, SyncMode and the current Backup are shared with the service,
 * which sets State on each call so a bound UI can follow progress.
 */
namespace PasswordsService.Models
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.ComponentModel;
	using System.IO;
	using System.IO.Compression;
	using System.Linq;
	using System.Runtime.Serialization;
	using PasswordsService.Exceptions;

	/// <summary>
	/// The last operation the service handled, set through RaiseStateChanged; None means idle.
	/// </summary>
	public enum ServiceState
	{
		None,
		Login,
		Logout,
		GetPasswordCount,
		GetPassword,
		SendPassword,
		GetBackups,
		DeletePassword,
		GetPasswordHash,
		GetCategory,
		GetCategoryCount,
		SendCategory,
		DeleteCategory,
	}

	public enum BackupState
	{
		Empty,
		Uploading,
		Uploaded,
		Deleted
	}

	[DataContract]
	public class NamedDevices
	{
		[DataMember]
		public NamedDevice[] Devices { get; set; }
	}

	[DataContract]
	public class NamedDevice
	{
		[DataMember(Order = 0)]
		public string Name { get; set; }

		[DataMember(Order = 1)]
		public Guid Guid { get; set; }
	}

	public class ServiceStateEventArgs : EventArgs
	{
		public ServiceState State { get; private set; }
		
		public ServiceStateEventArgs(ServiceState state)
		{
			State = state;
		}
	}

	public class BackupContext : INotifyPropertyChanged
	{
		private ObservableCollection<NamedDevice> namedDevices;
		private ObservableCollection<Backup> backups;
		private string backupFolder;
		private ServiceState state;
		private SyncMode syncMode;

		/// <summary>
		/// The last instance made by FromBackupFolder. SyncService reads only this one, so it must
		/// exist before any service call.
		/// </summary>
		public static BackupContext Current { get; private set; }

		public static BackupContext FromBackupFolder(string backupPath)
		{
			BackupContext instance = new BackupContext(backupPath);
			Current = instance;
			return instance;
		}

		private BackupContext(string backupFolder)
		{
			this.backups = new ObservableCollection<Backup>();
			this.namedDevices = new ObservableCollection<NamedDevice>();

			Update(backupFolder);
		}

		/// <summary>
		/// Re-reads everything from the given folder and clears both collections first. Devices
		/// must load before backups, because LoadBackups names each backup from the device list.
		/// </summary>
		public void Update(string backupFolder)
		{
			this.backupFolder = backupFolder;

			LoadNamedDevices();
			LoadBackups();
		}

		public ServiceState State
		{
			get
			{
				return this.state;
			}
			set
			{
				if (this.state != value)
				{
					this.state = value;
					this.OnPropertyChanged("State");
				}
			}
		}

		public SyncMode SyncMode
		{
			get
			{
				return this.syncMode;
			}
			set
			{
				if (this.syncMode != value)
				{
					this.syncMode = value;
					this.OnPropertyChanged("SyncMode");
				}
			}
		}

		/// <summary>
		/// The backup the current session reads from or writes into; Logout sets it back to null.
		/// </summary>
		public Backup Backup { get; set; }

		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;

		#endregion

		#region Properties

		public ObservableCollection<NamedDevice> NamedDevices
		{
			get { return namedDevices; }
		}

		public ObservableCollection<Backup> Backups
		{
			get { return backups; }
		}

		#endregion

		#region Private methods

		private void InitNamedDevices(IEnumerable<NamedDevice> devices)
		{
			if (devices != null)
			{
				foreach (NamedDevice device in devices)
				{
					namedDevices.Add(device);
				}
			}
		}

		/// <summary>
		/// A missing file means no devices. Any read or parse failure is swallowed and leaves the
		/// list empty.
		/// </summary>
		private void LoadNamedDevices()
		{
			try
			{
				namedDevices.Clear();

				String filename = Path.Combine(this.backupFolder, "NamedDevices.dev");
				DataContractSerializer serializer = new DataContractSerializer(typeof(NamedDevices));

				if (File.Exists(filename))
				{
					using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
					{
						using (GZipStream gzip = new GZipStream(fs, CompressionMode.Decompress))
						{
							NamedDevices namedDevices = serializer.ReadObject(gzip) as NamedDevices;
							if (namedDevices != null)
							{
								this.InitNamedDevices(namedDevices.Devices);
							}
						}
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Rewrites the whole file from the current collection each time; any failure surfaces as
		/// SaveNamedDevicesException.
		/// </summary>
		private void SaveNamedDevices()
		{
			try
			{
				String filename = Path.Combine(this.backupFolder, "NamedDevices.dev");
				DataContractSerializer serializer = new DataContractSerializer(typeof(NamedDevices));

				using (FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write))
				{
					using (GZipStream gzip = new GZipStream(fs, CompressionMode.Compress))
					{
						NamedDevices namedDevices = new NamedDevices { Devices = this.namedDevices.ToArray() };
						serializer.WriteObject(gzip, namedDevices);
					}
				}
			}
			catch (Exception ex)
			{
				throw new SaveNamedDevicesException(ex);
			}
		}

		/// <summary>
		/// Creates the folder if it is absent, then reads every .bak file in it. A file that fails
		/// to open or parse is skipped silently, while a failure on the folder itself throws
		/// LoadBackupsException.
		/// </summary>
		private void LoadBackups()
		{
			try
			{
				this.backups.Clear();

				if (!Directory.Exists(backupFolder))
				{
					Directory.CreateDirectory(backupFolder);
				}

				var files = Directory.GetFiles(backupFolder, "*.bak");

				DataContractSerializer serializer = new DataContractSerializer(typeof(Backup));
				List<Backup> list = new List<Backup>(files.Length);

				foreach (String filename in files)
				{
					try
					{
						using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
						{
							using (GZipStream gzip = new GZipStream(fs, CompressionMode.Decompress))
							{
								Backup backup = serializer.ReadObject(gzip) as Backup;
								// If the content is not a Backup, backup is null here, and the
								// resulting exception is caught below, so the file is skipped.
								// Backups that were not imported take their name from the device
								// list, which may register a new device and write the device file.
								if (!backup.IsImported)
								{
									backup.Name = NameFromDeviceId(backup.DeviceId);
								}

								list.Add(backup);
							}
						}
					}
					catch
					{
					}
				}

				BackupComparer comparer = new BackupComparer();
				list.Sort(comparer);

				foreach (Backup backup in list)
				{
					this.backups.Add(backup);
				}
			}
			catch (Exception ex)
			{
				throw new LoadBackupsException(ex);
			}
		}

		#endregion

		/// <summary>
		/// Marks the backup Uploaded before writing, so the state changes even if the write then
		/// fails. The file name comes from Id, so saving again replaces the earlier file.
		/// </summary>
		public void SaveBackup(Backup backup)
		{
			if (backup == null)
			{
				throw new ArgumentNullException("backup");
			}

			try
			{
				backup.State = BackupState.Uploaded;

				String filename = Path.Combine(this.backupFolder, backup.Id.ToString() + ".bak");
				File.Delete(filename);

				DataContractSerializer serializer = new DataContractSerializer(typeof(Backup));
				using (FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write))
				{
					using (GZipStream gzip = new GZipStream(fs, CompressionMode.Compress))
					{
						serializer.WriteObject(gzip, backup);
					}
				}
			}
			catch (Exception ex)
			{
				throw new SaveBackupException(ex, backup);
			}
		}

		/// <summary>
		/// Marks the backup Deleted even when it is not in the collection. The file is removed only
		/// when the in-memory removal succeeded.
		/// </summary>
		public void DeleteBackup(Backup backup)
		{
			if (backup == null)
			{
				throw new ArgumentNullException("backup");
			}

			try
			{
				backup.State = BackupState.Deleted;

				if (this.Backups.Remove(backup))
				{
					String filename = Path.Combine(this.backupFolder, backup.Id.ToString() + ".bak");
					if (File.Exists(filename))
					{
						File.Delete(filename);
					}
				}
			}
			catch (Exception ex)
			{
				throw new DeleteBackupException(ex, backup);
			}
		}

		/// <summary>
		/// Inserted at index 0 to keep the newest-first order. DeviceId and PasswordHash are not
		/// set here, so the caller must set them.
		/// </summary>
		public Backup CreateNewBackup(Guid clientId, Guid deviceId)
		{
        	var backup = new Backup { Id = clientId, State = BackupState.Uploading, Name = NameFromDeviceId(deviceId), DateCreated = DateTime.Now };
			this.backups.Insert(0, backup);
			return backup;
		}

		/// <summary>
		/// An unknown device is registered on first sight. The first is named Phone, and later ones
		/// get one past the current count, so with two known devices the new one is Phone 3. The
		/// device file is saved at once, and DeviceAdded fires with the device as sender.
		/// </summary>
		private String NameFromDeviceId(Guid deviceId)
		{
			var device = this.namedDevices.Where(d => d.Guid == deviceId).FirstOrDefault();
			if (device == null)
			{
				String name = "Phone";
				if (this.namedDevices.Count > 0)
				{
					name += " " + (namedDevices.Count + 1).ToString();
				}

				device = new NamedDevice { Guid = deviceId, Name = name };
				this.namedDevices.Add(device);

				this.RenameDevice(deviceId, name);

				this.SaveNamedDevices();
				OnDeviceAdded(device);
			}

			return device.Name;
		}

		/// <summary>
		/// Renames the device entry and every loaded backup from that device, but does not write
		/// the device file.
		/// </summary>
		public void RenameDevice(Guid deviceId, String name)
		{
			var namedDevice = this.NamedDevices.Where(d => d.Guid == deviceId).FirstOrDefault();
			if (namedDevice != null)
			{
				namedDevice.Name = name;
			}

			foreach (var backup in this.backups)
			{
				if (backup.DeviceId == deviceId)
				{
					backup.Name = name;
				}
			}
		}

		public event EventHandler DeviceAdded;

		private void OnDeviceAdded(NamedDevice device)
		{
			var handler = this.DeviceAdded;
			if (handler != null)
			{
				handler(device, EventArgs.Empty);
			}
		}

		public Backup FindBackup(Guid clientId)
		{
			return this.backups.Where(b => b.Id == clientId).FirstOrDefault();
		}

		/// <summary>
		/// The client argument plays no part; the count comes from the current Backup and is zero
		/// when none is set.
		/// </summary>
		public int CountPasswords(Guid client)
		{
			return this.Backup == null ? 0 : this.Backup.PasswordCount;
		}

		public int CountCategories(Guid client)
		{
			return this.Backup == null ? 0 : this.Backup.Categories.Count;
		}

		public void RaiseStateChanged(ServiceState state)
		{
			this.State = state;
		}

		protected void OnPropertyChanged(string propName)
		{
			PropertyChangedEventHandler handler = this.PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(propName));
			}
		}
	}
}
