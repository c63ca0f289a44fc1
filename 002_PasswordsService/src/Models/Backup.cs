/*
 * A backup of one device's passwords and categories, stored by DataContract serialization and
 * shown in a UI through change notifications. Name, State and DateCreated raise PropertyChanged
 * only when the value actually changes. AddPassword and DeletePassword raise it for the derived
 * PasswordCount, while AddCategory raises no event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace PasswordsService.Models
{
	[DataContract]
	public class Backup : INotifyPropertyChanged
	{
		private string name;
		private Guid deviceId;
		private Guid id;
		private BackupState state;
		private DateTime dateCreated;
		private List<PasswordContract> passwords;
		private byte[] passwordHash;

		/// <summary>
		/// DataContractSerializer does not run constructors, so a loaded backup's lists come only
		/// from the stored data; these empty lists serve new backups.
		/// </summary>
		public Backup()
		{
			this.passwords = new List<PasswordContract>();
			this.Categories = new List<CategoryContract>();
		}

		[DataMember]
		public string Info { get; set; }

		[DataMember]
		public bool IsImported { get; set; }

		/// <summary>
		/// The hash the device logged in with; GetBackups and SelectBackup compare it byte for
		/// byte, so only a session with the same hash can see this backup.
		/// </summary>
		[DataMember]
		public byte[] PasswordHash
		{
			get { return this.passwordHash; }
			set { this.passwordHash = value; }
		}

		[DataMember]
		public string Name
		{
			get
			{
				return this.name;
			}
			set
			{
				if (name != value)
				{
					this.name = value;
					this.OnPropertyChanged("Name");
				}
			}
		}

		[DataMember]
		public Guid DeviceId
		{
			get { return this.deviceId; }
			set { this.deviceId = value; }
		}

		[DataMember]
		public Guid Id
		{
			get { return this.id; }
			set { this.id = value; }
		}

		[DataMember]
		public BackupState State
		{
			get
			{
				return this.state;
			}
			set
			{
				if (value != state)
				{
					this.state = value;
					this.OnPropertyChanged("State");
				}
			}
		}

		[DataMember]
		public DateTime DateCreated
		{
			get
			{
				return this.dateCreated;
			}
			set
			{
				if (this.dateCreated != value)
				{
					this.dateCreated = value;
					this.OnPropertyChanged("DateCreated");
				}
			}
		}

		[DataMember]
		public List<CategoryContract> Categories { get; set; }

		[DataMember]
		public List<PasswordContract> Passwords
		{
			get
			{
				return this.passwords;
			}
			set
			{
				this.passwords = value;
			}
		}

		/// <summary>
		/// Not stored, but computed from the list, so it always matches Passwords.
		/// </summary>
		[IgnoreDataMember]
		public int PasswordCount
		{
			get { return this.Passwords.Count; }
		}

		[IgnoreDataMember]
		public int CategoryCount
		{
			get { return this.Categories.Count; }
		}

		/// <summary>
		/// Matches by Guid rather than by reference, because the argument arrives as a separately
		/// deserialized object. It removes only the first match and does nothing when there is
		/// none.
		/// </summary>
		public void DeletePassword(PasswordContract password)
		{
			PasswordContract contract = this.Passwords.Where(p => p.Guid == password.Guid).FirstOrDefault();
			if (contract != null)
			{
				this.Passwords.Remove(contract);
				OnPropertyChanged("PasswordCount");
			}
		}

		protected void OnPropertyChanged(string propName)
		{
			PropertyChangedEventHandler handler = this.PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(propName));
			}
		}

		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;

		#endregion

		public void AddPassword(PasswordContract password)
		{
			this.Passwords.Add(password);
			OnPropertyChanged("PasswordCount");
		}

		public void AddCategory(CategoryContract category)
		{
			this.Categories.Add(category);
		}
	}
}
