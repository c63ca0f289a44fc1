/*
 * Describes one backup as a data-contract object for serialization. It carries the passwords,
 * categories, owning device, password hash and creation time, plus display-only members marked to
 * be ignored. Its setters and its add and delete methods raise PropertyChanged for the derived
 * members too, so bound views see Text, the counts and IsUploading follow changes. AppViewModel
 * reads Restore and PasswordHash to decide how a login opens the backup.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using Passwords.Models;

namespace Passwords.Services
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/PasswordsService")]
    public class Backup : INotifyPropertyChanged
    {
        /// <summary>
        /// The DataMember attributes sit on the private fields, so serialization reads and writes
        /// them directly and bypasses the setters and their change notifications.
        /// </summary>
        [DataMember(Name = "Name")]
        private string name;
        [DataMember(Name = "DeviceId")]
        private Guid deviceId;
        [DataMember(Name = "Id")]
        private Guid id;
        [DataMember(Name = "State")]
        private BackupState state;
        [DataMember(Name = "DateCreated")]
        private DateTime dateCreated;
        [DataMember(Name = "Passwords")]
        private ObservableCollection<PasswordContract> passwords;
        [DataMember(Name = "PasswordHash")] 
        private byte[] passwordHash;

        /// <summary>
        /// Not serialized; set locally. At login AppViewModel uses it to choose between restoring
        /// into the current store and opening the backup, and BackupName hides the caption when it
        /// is set.
        /// </summary>
        [IgnoreDataMember] public bool Restore { get; set; }
        [DataMember]
        public ObservableCollection<CategoryContract> Categories { get; set; }

        /// <summary>
        /// Argument 0 is the password count, 1 the category count and 2 the creation date. For
        /// example, 12 passwords and 3 categories give the date, a newline, then "12 passwords and
        /// 3 categories".
        /// </summary>
        private static readonly string formatString = "{2}\n{0} passwords and {1} categories";

        [IgnoreDataMember]
        public string Text
        {
            get { return string.Format(formatString, PasswordCount, CategoryCount, dateCreated, state); }
        }

        [DataMember]
        public string Info { get; set; }

        public byte[] PasswordHash
        {
            get { return passwordHash; }
            set { passwordHash = value; }
        }

        [DataMember]
        public bool IsImported { get; set; }

        public string Name
        {
            get { return name; }
            set
            {
                if (name != value)
                {
                    name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        [IgnoreDataMember]
        public bool IsUploading
        {
            get { return State == BackupState.Uploading; }
        }

        public Guid DeviceId
        {
            get { return deviceId; }
            set { deviceId = value; }
        }

        public Guid Id
        {
            get { return id; }
            set { id = value; }
        }

        public BackupState State
        {
            get { return state; }
            set
            {
                // IsUploading is computed from state, so it is announced alongside State, and Text
                // is announced as well.
                if (value != state)
                {
                    state = value;
                    OnPropertyChanged("State");
                    OnPropertyChanged("IsUploading");
                    OnPropertyChanged("Text");
                }
            }
        }

        public DateTime DateCreated
        {
            get { return dateCreated; }
            set
            {
                if (dateCreated != value)
                {
                    dateCreated = value;
                    OnPropertyChanged("DateCreated");
                }
            }
        }

        public ObservableCollection<PasswordContract> Passwords
        {
            get { return passwords; }
            set { passwords = value; }
        }

        [IgnoreDataMember]
        public int PasswordCount
        {
            get
            {
                // A null collection counts as zero, so Text can be built before any passwords are
                // set.
                if (passwords == null) return 0;
                return passwords.Count;
            }
        }

        [IgnoreDataMember]
        public int CategoryCount
        {
            get
            {
                if (Categories == null) return 0;
                return Categories.Count;
            }
        }

        public void DeletePassword(PasswordContract password)
        {
            // Matches by Guid, not by reference, so another instance describing the same password
            // removes the stored one. Only the first match is removed, and no match changes
            // nothing and raises no event.
            var result = Passwords.Where(p => p.Guid == password.Guid).FirstOrDefault();
            if (result != null)
            {
                Passwords.Remove(result);
                OnPropertyChanged("PasswordCount");
                OnPropertyChanged("Text");
            }
        }

        protected void OnPropertyChanged(string propName)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propName));
        }


        public void AddPassword(PasswordContract password)
        {
            // Passwords must already be non-null, and nothing checks for duplicates. PasswordCount
            // and Text are announced because both depend on the collection size.
            Passwords.Add(password);
            OnPropertyChanged("PasswordCount");
            OnPropertyChanged("Text");
        }

        public void AddCategory(CategoryContract category)
        {
            Categories.Add(category);
            OnPropertyChanged("CategoryCount");
            OnPropertyChanged("Text");
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
