/*
 * Runs one sync or backup session with a remote client, and keeps the in-memory backups and named
 * devices mirrored to gzip-compressed DataContractSerializer files in isolated storage. In sync
 * mode the order of calls matters. PrepareSync first loads the device's previous sync table. The
 * Get and Count methods then hand out local passwords and categories, record their ids and prune
 * stale local items, and the Send methods merge incoming items by their Modified time. Logout
 * finally stamps the recorded ids and saves them as the new table. Outside sync mode the same
 * calls read from or add to the current Backup. Local data changes run synchronously on the UI
 * dispatcher, and State, Index and Count drive a progress text raised through PropertyChanged.
 */
namespace Passwords.Services
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Compression;
    using System.IO.IsolatedStorage;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Security;
    using System.Windows;
    using Passwords.DAL;
    using Passwords.Exceptions;
    using Passwords.Models;
    using Passwords.Properties;
    using Passwords.Utils;

    public class SyncContext : INotifyPropertyChanged
    {
        /// <summary>
        /// Subfolder of isolated storage that holds the *.bak backup files and the named device
        /// file. LoadBackups creates it when it is missing, which later saves depend on.
        /// </summary>
        private const string backupFolder = "Backups";

        /// <summary>
        /// Shared instance behind Current. It is created on first access with no data context
        /// attached.
        /// </summary>
        private static SyncContext current;

        /// <summary>
        /// Table of the device being synced. PrepareSync sets it and Logout rewrites it.
        /// DeleteNonExistingPasswords and DeleteNonExistingCategories read its items, so
        /// PrepareSync must run before them.
        /// </summary>
        private SyncTable syncTable;
        /// <summary>
        /// Entries of the previous sync keyed by id and built from syncTable.Items. These are the
        /// same objects as in that table, so flagging them as available is seen by the delete
        /// checks.
        /// </summary>
        private Dictionary<string, SyncItem> syncedItems;
        /// <summary>
        /// Ids handed out by GetPassword and GetCategory during this session. Logout stores them as
        /// the new table.
        /// </summary>
        private List<SyncItem> syncItems;
        private string syncText;
        /// <summary>
        /// Total and current position shown in the sync text. GetPassword and GetCategory set both
        /// on each call.
        /// </summary>
        private int count;
        private int index;
        private IDataContext dataContext;
        private ObservableCollection<NamedDevice> namedDevices;
        private ObservableCollection<Backup> backups;
        private ServiceState state;
        private SyncMode syncMode;

        /// <summary>
        /// Occurs when property changed
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises after device was added
        /// </summary>
        public event EventHandler DeviceAdded;

        /// <summary>
        /// Gets the sync context
        /// </summary>
        public static SyncContext Current
        {
            get
            {
                // Created lazily with a null data context. A context is attached later through the
                // DataContext property.
                return current ?? (current = new SyncContext(null));
            }
        }

        /// <summary>
        /// Gets the device id
        /// </summary>
        public Guid DeviceId
        {
            get
            {
                Guid id = Settings.Default.DeviceId;
                // An empty stored Guid means no id has been assigned yet, so a new one is
                // generated and saved to settings. If saving throws, the new id is still returned
                // but not stored, and a later call generates a different one.
                if (id == Guid.Empty)
                {
                    id = Guid.NewGuid();
                    try
                    {
                        Settings.Default.DeviceId = id;
                        Settings.Default.Save();
                    }
                    catch (Exception)
                    {
                        if (System.Diagnostics.Debugger.IsAttached)
                        {
                            System.Diagnostics.Debugger.Break();
                        }
                    }
                }

                return id;
            }
        }

        /// <summary>
        /// Gets or sets the sync text
        /// </summary>
        public string SyncText
        {
            get { return this.syncText; }
            set
            {
                // Like the other setters here, this raises PropertyChanged only when the value
                // actually changes, so assigning an equal value again triggers no binding update.
                if (this.syncText != value)
                {
                    this.syncText = value;
                    this.OnPropertyChanged("SyncText");
                }
            }
        }

        /// <summary>
        /// Gets or sets the index
        /// </summary>
        public int Index
        {
            get { return this.index; }
            set
            {
                if (this.index != value)
                {
                    index = value;
                    this.OnPropertyChanged("Index");
                }
            }
        }

        /// <summary>
        /// Gets or sets the count
        /// </summary>
        public int Count
        {
            get { return this.count; }
            set
            {
                if (this.count != value)
                {
                    count = value;
                    this.OnPropertyChanged("Count");
                }
            }
        }

        /// <summary>
        /// Gets or sets the debugger
        /// </summary>
        public bool Debugger { get; set; }

        /// <summary>
        /// Gets the aes
        /// </summary>
        protected System.Security.Cryptography.AesManaged Aes { get; private set; }

        /// <summary>
        /// Gets the main dispatcher
        /// </summary>
        protected System.Windows.Threading.Dispatcher Dispatcher
        {
            // The application-wide dispatcher. It needs a running WPF Application.
            get { return System.Windows.Application.Current.Dispatcher; }
        }

        /// <summary>
        /// Gets or sets a data context
        /// </summary>
        public IDataContext DataContext
        {
            get
            {
                return dataContext;
            }

            set
            {
                // Keeps the link both ways. The old context loses its back-reference before the
                // new one receives this instance, so only the current context points here through
                // this setter.
                if (this.dataContext != value)
                {
                    if (this.dataContext != null)
                    {
                        this.dataContext.SyncContext = null;
                    }

                    this.dataContext = value;

                    if (this.dataContext != null)
                    {
                        this.dataContext.SyncContext = this;
                    }
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether sync
        /// </summary>
        public bool Sync
        {
            // Sync mode reads from and writes to the local data context; every other mode works
            // only on Backup.
            get { return this.SyncMode == SyncMode.Sync; }
        }

        /// <summary>
        /// Gets or sets the state
        /// </summary>
        public ServiceState State
        {
            get { return this.state; }
            set
            {
                if (this.state != value)
                {
                    // The sync text is rebuilt before State's own change event is raised, so a
                    // listener reacting to State already finds the matching SyncText.
                    this.state = value;
                    this.UpdateSyncText();
                    this.OnPropertyChanged("State");
                }
            }
        }

        /// <summary>
        /// Gets or sets the sync mode
        /// </summary>
        public SyncMode SyncMode
        {
            get { return this.syncMode; }
            set
            {
                if (this.syncMode != value)
                {
                    syncMode = value;
                    this.OnPropertyChanged("SyncMode");
                }
            }
        }

        /// <summary>
        /// Gets or sets the backup
        /// </summary>
        public Backup Backup { get; set; }

        /// <summary>
        /// Gets the devices
        /// </summary>
        public ObservableCollection<NamedDevice> NamedDevices
        {
            get
            {
                // The collection is assigned before LoadNamedDevices runs, so code reached during
                // the load sees an existing collection instead of starting a second load.
                if (namedDevices == null)
                {
                    namedDevices = new ObservableCollection<NamedDevice>();
                    LoadNamedDevices();
                }

                return namedDevices;
            }
        }

        /// <summary>
        /// Gets the backups
        /// </summary>
        public ObservableCollection<Backup> Backups
        {
            get
            {
                // Assigned before LoadBackups for the same reason. NameFromDeviceId calls
                // RenameDevice, which reads Backups while loading is in progress; it gets this
                // still empty collection (loaded entries are only added at the end) rather than
                // recursing.
                if (backups == null)
                {
                    backups = new ObservableCollection<Backup>();
                    LoadBackups();
                }

                return backups;
            }
        }

        /// <summary>
        /// Dispose the object
        /// </summary>
        public void Dispose()
        {
            // Detaching through the property also clears the data context's reference back to this
            // instance.
            DataContext = null;
            if (Aes != null)
            {
                Aes.Dispose();
                Aes = null;
            }
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~SyncContext()
        {
            this.Dispose();
        }

        private SyncContext(IDataContext dataContext)
        {
            DataContext = dataContext;
            // With the null context passed by Current, Update does nothing.
            Update();
        }

        /// <summary>
        /// Updates
        /// </summary>
        public void Update()
        {
            if (dataContext != null)
            {
                dataContext.UpdateProgress();
            }
        }

        private void PrepareCategories()
        {
            // Takes the category snapshot only once, while Backup.Categories is still null, as on
            // a backup from GetSyncBackup. Local categories not seen in this sync are pruned
            // first, so they are never sent to the client.
            if (DataContext != null && this.Backup != null)
            {
                if (this.Backup.Categories == null)
                {
                    this.DeleteNonExistingCategories();
                    this.Backup.Categories = new ObservableCollection<CategoryContract>(DataContext.Categories);
                }
            }
        }

        private void PreparePasswords()
        {
            if (DataContext != null && this.Backup != null)
            {
                if (this.Backup.Passwords == null)
                {
                    // Stale passwords and categories are removed before the snapshot is taken. The
                    // client therefore receives only local items that survived the pruning.
                    this.DeleteNonExistingPasswords();
                    this.DeleteNonExistingCategories();
                    this.Backup.Passwords = new ObservableCollection<PasswordContract>(DataContext.Passwords);
                }
            }
        }

        /// <summary>
        /// Invokes an action in UI thread
        /// </summary>
        /// <param name="a">an action to invoke</param>
        public void Invoke(Action a)
        {
            // Dispatcher.Invoke is synchronous: the caller waits until the action finishes on the
            // UI thread. DataContext changes are therefore complete when the calling Send or
            // Delete method returns.
            Application.Current.Dispatcher.Invoke(a);
        }

        private void InitNamedDevices(IEnumerable<NamedDevice> devices)
        {
            // A null device list is treated as empty.
            if (devices != null)
            {
                foreach (NamedDevice d in devices)
                {
                    namedDevices.Add(d);
                }
            }
        }

        private void LoadNamedDevices()
        {
            // Same file name as SaveNamedDevices. Both read or write a gzip-compressed
            // NamedDevices graph.
            const string file = "NamedDevices.dev";
            try
            {
                // Cleared first so that a reload replaces the list. Any failure during the load is
                // swallowed and leaves whatever was added before it.
                this.namedDevices.Clear();
                using (IsolatedStorageFile isoFile = DALUtil.GetStorage())
                {
                    string path = Path.Combine(backupFolder, file);
                    DataContractSerializer serializer = new DataContractSerializer(typeof(NamedDevices));
                    if (isoFile.FileExists(path))
                    {
                        using (Stream stream = isoFile.OpenFile(path, FileMode.Open, FileAccess.Read))
                        using (GZipStream zipStream = new GZipStream(stream, CompressionMode.Decompress))
                        {
                            // A root of another type becomes null through the as cast and adds
                            // nothing.
                            NamedDevices devices = serializer.ReadObject(zipStream) as NamedDevices;
                            if (devices != null)
                            {
                                InitNamedDevices(devices.Devices);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void SaveNamedDevices()
        {
            const string file = "NamedDevices.dev";
            try
            {
                string path = Path.Combine(backupFolder, file);
                DataContractSerializer serializer = new DataContractSerializer(typeof(NamedDevices));
                using (IsolatedStorageFile isoFile = DALUtil.GetStorage())
                {
                    // FileMode.Create truncates an existing file, so the whole device list is
                    // rewritten on every save.
                    using (Stream stream = isoFile.OpenFile(path, FileMode.Create, FileAccess.Write))
                    using (GZipStream zipStream = new GZipStream(stream, CompressionMode.Compress))
                    {
                        NamedDevices devices = new NamedDevices { Devices = namedDevices.ToArray() };
                        serializer.WriteObject(zipStream, devices);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure surfaces as SaveNamedDevicesException, which wraps the original
                // exception.
                throw new SaveNamedDevicesException(ex);
            }
        }

        private void LoadBackups()
        {
            try
            {
                backups.Clear();

                using (IsolatedStorageFile isoFile = DALUtil.GetStorage())
                {
                    // Creating the folder here also lets later SaveBackup and SaveNamedDevices
                    // calls open files under it.
                    if (!isoFile.DirectoryExists(backupFolder))
                    {
                        isoFile.CreateDirectory(backupFolder);
                    }

                    string pattern = Path.Combine(backupFolder, "*.bak");
                    // GetFileNames returns bare file names, so the folder is combined back in
                    // below before each file is opened.
                    string[] names = isoFile.GetFileNames(pattern);
                    DataContractSerializer serializer = new DataContractSerializer(typeof(Backup));
                    List<Backup> loadedBackups = new List<Backup>(names.Length);
                    foreach (string file in names)
                    {
                        try
                        {
                            string path = Path.Combine(backupFolder, file);
                            using (Stream stream = isoFile.OpenFile(path, FileMode.Open, FileAccess.Read))
                            using (GZipStream zipStream = new GZipStream(stream, CompressionMode.Decompress))
                            {
                                // A file whose root is not a Backup yields null and then throws at
                                // IsImported. The inner catch turns that into a trace line, so one
                                // unreadable file does not stop the others from loading.
                                Backup backup = serializer.ReadObject(zipStream) as Backup;
                                // Imported backups keep their stored name. All others take the
                                // current name of their device, which can register that device as
                                // a new one.
                                if (!backup.IsImported)
                                {
                                    backup.Name = this.NameFromDeviceId(backup.DeviceId);
                                }
                                loadedBackups.Add(backup);
                            }
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine("Could not read backup");
                            Trace.WriteLine(ex.Message);
                        }
                    }

                    // The backups are sorted in a plain list and then added in one pass, so
                    // observers of the collection only ever see the final order.
                    BackupComparer comparer = new BackupComparer();
                    loadedBackups.Sort(comparer);
                    foreach (Backup backup in loadedBackups)
                    {
                        backups.Add(backup);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures outside a single file, such as storage or folder errors, become
                // LoadBackupsException.
                throw new LoadBackupsException(ex);
            }
        }

        /// <summary>
        /// Saves a backup to isolated storage
        /// </summary>
        /// <param name="backup"></param>
        public void SaveBackup(Backup backup, BackupState state = BackupState.Uploaded)
        {
            if (backup == null)
            {
                throw new ArgumentNullException("backup");
            }

            try
            {
                // The state is set before writing so the stored file carries it. When no state is
                // passed it defaults to Uploaded.
                backup.State = state;
                // The file name is the backup id plus ".bak", which matches LoadBackups' pattern
                // and DeleteBackup's path. Saving twice under one id replaces the file.
                string path = Path.Combine(backupFolder, backup.Id.ToString() + ".bak");
                using (IsolatedStorageFile isoFile = DALUtil.GetStorage())
                {
                    if (isoFile.FileExists(path))
                    {
                        isoFile.DeleteFile(path);
                    }

                    DataContractSerializer serializer = new DataContractSerializer(typeof(Backup));
                    using (Stream stream = isoFile.OpenFile(path, FileMode.Create, FileAccess.Write))
                    using (GZipStream zipStream = new GZipStream(stream, CompressionMode.Compress))
                    {
                        serializer.WriteObject(zipStream, backup);
                    }
                }
            }
            catch (Exception ex)
            {
                // The backup is passed with the exception so the caller knows which one failed.
                throw new SaveBackupException(ex, backup);
            }
        }

        /// <summary>
        /// Deletes a backup from isolated storage
        /// </summary>
        /// <param name="backup"></param>
        public void DeleteBackup(Backup backup)
        {
            if (backup == null)
            {
                throw new ArgumentNullException("backup");
            }

            try
            {
                // State becomes Deleted even when the backup is not in Backups. The file is
                // removed only if removal from the collection succeeded, so a backup missing from
                // the collection keeps its file.
                backup.State = BackupState.Deleted;
                if (this.Backups.Remove(backup))
                {
                    string path = Path.Combine(backupFolder, backup.Id.ToString() + ".bak");
                    using (IsolatedStorageFile isoFile = DALUtil.GetStorage())
                    {
                        if (isoFile.FileExists(path))
                        {
                            isoFile.DeleteFile(path);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DeleteBackupException(ex, backup);
            }
        }

        /// <summary>
        /// Create a new backup in memory
        /// </summary>
        /// <param name="clientId">id of the backup</param>
        /// <param name="deviceId">id of the device</param>
        /// <returns>a new backup</returns>
        public Backup CreateNewBackup(Guid clientId, Guid deviceId)
        {
            Backup backup = new Backup
            {
                Id = clientId,
                State = BackupState.Uploading,
                Name = NameFromDeviceId(deviceId),
                DateCreated = DateTime.Now,
                Categories = new ObservableCollection<CategoryContract>(),
                Passwords = new ObservableCollection<PasswordContract>()
            };

            // Inserted at position 0 on the UI thread, so the newest backup appears first whatever
            // order BackupComparer gave the loaded ones. The returned backup starts with empty
            // collections and state Uploading.
            Application.Current.Dispatcher.Invoke(
                new Action(() =>
                {
                    Backups.Insert(0, backup);
                }));
            return backup;
        }

        private string NameFromDeviceId(Guid deviceId)
        {
            // A device id seen for the first time is registered here, saved, and announced through
            // DeviceAdded.
            NamedDevice d = NamedDevices.Where(device => device.Guid == deviceId).FirstOrDefault();
            if (d == null)
            {
                string name = string.Empty;
                // This machine's id gets the machine name. Any other device gets "Phone", numbered
                // by list size once at least one device is known. Example: with two named devices
                // the new one is "Phone 3"; with an empty list it is plain "Phone".
                if (deviceId == DeviceId)
                {
                    name = Environment.MachineName;
                }
                else
                {
                    name = "Phone";
                    if (NamedDevices.Count > 0)
                    {
                        name += " " + (namedDevices.Count + 1).ToString();
                    }
                }

                d = new NamedDevice { Guid = deviceId, Name = name };
                namedDevices.Add(d);
                // Applies the new name to already loaded backups of that device. The device list
                // is then saved and DeviceAdded raised.
                RenameDevice(deviceId, name);
                SaveNamedDevices();
                OnDeviceAdded(d);
            }

            return d.Name;
        }

        /// <summary>
        /// Rename a device
        /// </summary>
        public void RenameDevice(Guid deviceId, string name)
        {
            // Only the first entry with this id is renamed, but every backup carrying the id gets
            // the new name.
            var d = namedDevices.Where(device => device.Guid == deviceId).FirstOrDefault();
            if (d != null)
            {
                d.Name = name;
            }

            // Reading Backups here can start the lazy backup load.
            foreach (var backup in this.Backups)
            {
                if (backup.DeviceId == deviceId)
                {
                    backup.Name = name;
                }
            }
        }

        private void OnDeviceAdded(NamedDevice device)
        {
            EventHandler handler = this.DeviceAdded;
            if (handler != null)
            {
                // The sender passed to handlers is the new device, not this context.
                handler(device, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Return a backup with specific id or null
        /// </summary>
        /// <param name="clientId"></param>
        public Backup FindBackup(Guid clientId)
        {
            // Returns the first backup with a matching id, or null when there is none.
            return this.Backups.Where(b => b.Id == clientId).FirstOrDefault();
        }

        /// <summary>
        /// Counts passwords of a session on client side
        /// </summary>
        /// <param name="client">client id</param>
        /// <returns>a count of passwords</returns>
        public int CountPasswords(Guid client)
        {
            // In sync mode this is where the local password snapshot is taken and stale passwords
            // are pruned. It therefore has to follow the client's SendPassword calls that flag ids
            // as available. Outside sync mode Backup is read as it is.
            if (Sync)
            {
                this.PreparePasswords();
            }

            // Without a session backup the count is 0.
            if (this.Backup == null)
            {
                return 0;
            }

            return Backup.PasswordCount;
        }

        /// <summary>
        /// Counts categories of a session on client side
        /// </summary>
        /// <param name="client">client id</param>
        /// <returns>a count of categories</returns>
        public int CountCategories(Guid client)
        {
            if (Sync)
            {
                // Same order rule as CountPasswords: categories are pruned using the availability
                // flags set by earlier SendCategory calls.
                this.PrepareCategories();
            }

            if (this.Backup == null)
            {
                return 0;
            }

            return Backup.Categories.Count;
        }

        /// <summary>
        /// Raises state changed
        /// </summary>
        /// <param name="state"></param>
        public void RaiseStateChanged(ServiceState state)
        {
            // Goes through the State setter, so the sync text is refreshed and a change event is
            // raised only when the state differs.
            this.State = state;
        }

        /// <summary>
        /// Gets a password in sync mode
        /// </summary>
        public PasswordContract GetPassword(int index)
        {
            Backup backup = this.Backup;
            if (backup != null)
            {
                // Progress is updated before the range check, so a request past the end still
                // moves the progress text and then returns null.
                Count = backup.PasswordCount;
                Index = index;
                UpdateSyncText();
                // Valid indexes run from 0 to Passwords.Count - 1. With 5 passwords, index 5 or -1
                // returns null.
                if (backup.Passwords.Count > index && index >= 0)
                {
                    PasswordContract password = backup.Passwords[index];
                    // An item asked for again is listed once, since the saved table is keyed by id.
                    if (Sync && !syncItems.Exists(i => i.Id == password.Guid.ToString()))
                    {
                        syncItems.Add(new SyncItem { Id = password.Guid.ToString() });
                    }
                    // if sync encrypt all fields
                    if (Sync)
                    {
                        // Encryption uses the Aes set by SetPassword, so SetPassword must run
                        // before a sync. The password object from the backup collection is the one
                        // passed in.
                        ServiceUtil.EncryptFields(password, this.Aes);
                    }
                    return password;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets a category in sync mode
        /// </summary>
        public CategoryContract GetCategory(int index)
        {
            Backup backup = this.Backup;
            if (backup != null)
            {
                Count = backup.CategoryCount;
                Index = index;
                UpdateSyncText();
                if (backup.Categories.Count > index && index >= 0)
                {
                    CategoryContract category = backup.Categories[index];
                    // Categories are recorded by their string Id while passwords use their Guid
                    // text, so the saved table holds both kinds of id.
                    if (Sync && !syncItems.Exists(i => i.Id == category.Id))
                    {
                        syncItems.Add(new SyncItem { Id = category.Id });
                    }
                    // TransferFields is refilled with an array of the current Fields on every
                    // call.
                    category.TransferFields = category.Fields.ToArray();
                    return category;
                }
            }
            return null;
        }

        /// <summary>
        /// Sends a client password for sync or just adds a password to a backup
        /// </summary>
        /// <returns>new updatting mode</returns>
        public UpdateMode SendPassword(PasswordContract password)
        {
            if (Sync)
            {
                // Sync mode merges the incoming password into local data, comparing Modified times
                // to decide the result.
                if (DataContext == null)
                {
                    return UpdateMode.Rejected;
                }

                // Marks the id from the previous table as seen, so DeleteNonExistingPasswords
                // keeps the local copy.
                SyncItem item = GetSyncItem(password.Guid.ToString());
                if (item != null)
                {
                    item.IsAvailable = true;
                }

                PasswordContract sourcePassword = DataContext.FindPassword(password.Guid);
                if (sourcePassword == null)
                {
                    // Missing locally: if the last sync stamped this id at or after the incoming
                    // Modified, the local copy was deleted since then and the client is told to
                    // delete it. Example: SyncDate 12:01 and incoming Modified 11:30 gives
                    // Deleted; Modified 12:30 adds the password locally.
                    bool isDeleted = IsIdSynced(password.Guid.ToString(), password.Modified);
                    if (isDeleted)
                    {
                        return UpdateMode.Deleted;
                    }

                    // Fields are decrypted with Aes before the password is added, the reverse of
                    // the encryption in GetPassword.
                    DataUtil.UpdateFields(password, ServiceUtil.DecryptFields(password, this.Aes));
                    Invoke(() => DataContext.AddPassword(password));
                    return UpdateMode.Unchanged;
                }
                else if (sourcePassword.Modified >= password.Modified)
                {
                    // A local copy that is as new or newer wins, and nothing changes locally.
                    return  UpdateMode.Unchanged;
                }
                else if (Settings.Default.SyncUpdatePassword)
                {
                    // The name is taken before DataUtil.CopyFrom runs, so SavePassword receives
                    // the name the record had before the update.
                    string origName = sourcePassword.Name;
                    DataUtil.CopyFrom(sourcePassword, password);
                    Invoke(() =>
                    {
                        DataUtil.UpdateFields(sourcePassword, ServiceUtil.DecryptFields(password, Aes));
                        DataContext.SavePassword(sourcePassword, origName);
                    });
                }
                // Modified is returned whenever the incoming copy is newer, including when
                // SyncUpdatePassword is off and nothing was written.
                return UpdateMode.Modified;
            }
            else
            {
                Backup backup = this.Backup;
                if (backup != null)
                {
                    // Outside sync the password only goes into the session backup.
                    backup.AddPassword(password);
                    return UpdateMode.Unchanged;
                }
                else
                {
                    return UpdateMode.Rejected;
                }
            }
        }

        private bool IsIdSynced(string id, DateTime modified)
        {
            SyncItem item;
            // An id absent from the previous table counts as not synced. Otherwise the result is
            // true when SyncDate is at or after modified; equal times, such as 12:01 and 12:01,
            // also give true.
            if (!syncedItems.TryGetValue(id, out item))
            {
                return false;
            }

            return item.SyncDate >= modified;
        }

        /// <summary>
        /// Deletes a password from a server (or backup)
        /// </summary>
        /// <param name="password">password to delete</param>
        /// <returns>UpdateMode</returns>
        public UpdateMode DeletePassword(PasswordContract password)
        {
            Backup backup = this.Backup;
            if (backup != null)
            {
                // The password is removed from the backup first. In sync mode without a data
                // context, Rejected is returned after that removal has already happened.
                backup.DeletePassword(password);

                if (Sync)
                {
                    if (DataContext == null)
                    {
                        return UpdateMode.Rejected;
                    }
                    PasswordContract pw = DataContext.FindPassword(password.Guid);
                    if (pw != null)
                    {
                        // A local copy that is found is deleted on the UI thread. When none exists
                        // the result is still Deleted.
                        Invoke(() => DataContext.DeletePassword(pw));
                    }
                }
                return UpdateMode.Deleted;
            }
            else
            {
                return UpdateMode.Rejected;
            }
        }

        /// <summary>
        /// Sends a client category for sync or just adds a category to a backup
        /// </summary>
        /// <returns>new updatting mode</returns>
        public UpdateMode SendCategory(CategoryContract category)
        {
            if (Sync)
            {
                if (DataContext == null)
                {
                    return UpdateMode.Rejected;
                }
                // Flags the id from the previous table as seen, as SendPassword does.
                SyncItem item = GetSyncItem(category.Id);
                if (item != null)
                {
                    item.IsAvailable = true;
                }
                CategoryContract sourceCategory = DataContext.FindCategory(category.Id);
                if (sourceCategory == null)
                {
                    bool isDeleted = IsIdSynced(category.Id, category.Modified);
                    if (isDeleted)
                    {
                        return UpdateMode.Deleted;
                    }

                    // Unlike passwords, categories are added as they arrive, without any
                    // decryption.
                    Invoke(() => DataContext.AddCategory(category));
                    return UpdateMode.Unchanged;
                }
                else if (sourceCategory.Modified >= category.Modified)
                {
                    return UpdateMode.Unchanged;
                }
                else if (Settings.Default.SyncUpdateCategory)
                {
                    // The name is captured before the copy so SaveCategory receives the category's
                    // previous name.
                    string originalName = sourceCategory.Name;
                    Invoke(() =>
                    {
                        // Both the copy into the local category and the save run together on the
                        // UI thread.
                        DataUtil.CopyTo(category, sourceCategory);
                        DataContext.SaveCategory(sourceCategory, originalName);
                    });
                }
                return UpdateMode.Modified;
            }
            else
            {
                Backup backup = this.Backup;
                if (backup != null)
                {
                    backup.AddCategory(category);
                    return UpdateMode.Unchanged;
                }
                else
                {
                    return UpdateMode.Rejected;
                }
            }
        }

        private SyncItem GetSyncItem(string id)
        {
            SyncItem item;
            // Only the previous table is searched, so ids that are new in this session give null.
            if (syncedItems.TryGetValue(id, out item))
            {
                return item;
            }

            return null;
        }

        /// <summary>
        /// Calculates hash of passwords
        /// </summary>
        /// <returns>a hash code of receiving passwords</returns>
        public byte[] GetPasswordHash()
        {
            if (Sync)
            {
                // Null is returned when there is no data context or no backup to hash.
                if (DataContext == null)
                {
                    return null;
                }
                return DataContext.GetPasswordHash();
            }
            else
            {
                Backup backup = this.Backup;
                if (backup == null)
                {
                    return null;
                }

                return backup.PasswordHash;
            }
        }

        /// <summary>
        /// Gets a sync backup with raw passwords and categories
        /// </summary>
        public Backup GetSyncBackup(Guid sessionId, Guid deviceId)
        {
            // Each call creates a fresh id. Categories and Passwords are left unset, so
            // PrepareCategories and PreparePasswords fill them from the data context on the first
            // count.
            Backup backup = new Backup { DeviceId = deviceId, Name = "Sync" };
            backup.Id = Guid.NewGuid();
            backup.DateCreated = DateTime.Now;
            return backup;
        }

        /// <summary>
        /// Sets the service password
        /// </summary>
        /// <param name="password">a password used in encryption, it must be a secure string</param>
        public void SetPassword(SecureString password)
        {
            if (password == null)
            {
                // A null password leaves the current Aes unchanged.
                return;
            }

            Aes = new System.Security.Cryptography.AesManaged();
            byte[] salt, key;
            // Key and salt are derived from the password, and the salt becomes the IV. The client
            // must use the same derivation for the two sides to encrypt and decrypt compatibly.
            DALUtil.CreateCryptoKey(password, out key, out salt);

            Aes.Key = key;
            Aes.IV = salt;
        }

        private void UpdateSyncText()
        {
            this.SyncText = GetSyncText();
        }

        private string GetSyncText()
        {
            // Index is the raw argument of GetPassword or GetCategory. Example: index 0 with count
            // 10 shows "Sending password 0 of 10...".
            switch (this.state)
            {
                case ServiceState.Logout:
                    return "Logout...";
                case ServiceState.DeleteCategory:
                    return "Deleting category...";
                case ServiceState.DeletePassword:
                    return "Deleting password...";
                case ServiceState.GetBackups:
                    return "Get backups...";
                case ServiceState.GetCategory:
                    return string.Format("Sending category {0} of {1}", this.index, this.count);
                case ServiceState.GetCategoryCount:
                    return "Counting categories...";
                case ServiceState.GetPassword:
                    return string.Format("Sending password {0} of {1}...", this.index, this.count);
                case ServiceState.GetPasswordCount:
                    return "Counting passwords...";
                case ServiceState.SendCategory:
                    return "Receving category...";
                case ServiceState.SendPassword:
                    return "Receving password...";
                // States not listed give an empty text.
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Prepares for a new sync
        /// </summary>
        public void PrepareSync(Guid deviceId)
        {
            // Outside sync mode nothing is prepared.
            if (Sync)
            {
                if (DataContext == null)
                {
                    throw new ArgumentNullException("DataContext");
                }

                // A fresh list each session, so only ids requested in this session are saved at
                // Logout.
                syncItems = new List<SyncItem>();
                syncTable = DataContext.GetSyncTable(deviceId);
                if (syncTable == null)
                {
                    // A device with no stored table gets an empty one, so Logout still has a table
                    // to save.
                    syncTable = new SyncTable { DeviceId = deviceId };
                }

                if (syncTable.Items != null)
                {
                    // Duplicate ids among the stored items make ToDictionary throw
                    // ArgumentException.
                    syncedItems = syncTable.Items.ToDictionary(
                        (k) => k.Id,
                        (v) => v);
                }
                else
                {
                    syncedItems = new Dictionary<string, SyncItem>();
                }
            }
        }

        /// <summary>
        /// Performs clean up actions
        /// </summary>
        public void Logout()
        {
            // Requires PrepareSync to have run in this sync session; outside sync mode nothing is
            // saved.
            if (Sync)
            {
                if (syncTable == null)
                {
                    throw new ArgumentNullException("syncTable");
                }

                if (DataContext == null)
                {
                    throw new ArgumentNullException("DataContext");
                }


                // Stamped one minute ahead of now. Example: a sync ending at 12:00 stores 12:01,
                // so an item with Modified 12:00:30 still counts as synced in IsIdSynced and the
                // prune checks, while one modified at 12:02 counts as newer.
                DateTime syncDate = DateTime.Now + TimeSpan.FromMinutes(1);
                // The table is replaced by this session's ids, so ids from the previous table that
                // were not handed out are dropped.
                syncTable.Items = syncItems.ToArray();
                foreach (SyncItem item in syncTable.Items)
                {
                    item.SyncDate = syncDate;
                }
                DataContext.SaveSyncTable(syncTable);
            }
        }

        private void DeleteNonExistingPasswords()
        {
            // Pruning runs only when a previous table exists and SyncDeletePassword is enabled.
            if (syncTable.Items == null || !Settings.Default.SyncDeletePassword)
            {
                return;
            }

            // A local password is deleted when its id was in the last table, the client did not
            // report it this session, and it has not changed locally since that sync. Example:
            // SyncDate 12:01 with local Modified 11:00 is deleted; with local Modified 12:05 it is
            // kept.
            PasswordContract[] passwordForDeleting = syncTable.Items
                .Join(
                    DataContext.Passwords,
                    (item) => item.Id,
                    (password) => password.Guid.ToString(),
                    (item, password) => new { item, password })
                    .Where(a => !a.item.IsAvailable && a.password != null && a.password.Modified <= a.item.SyncDate)
                    .Select(a => a.password)
                    .ToArray();
            // Matches are first collected into an array, so the deletions do not change
            // DataContext.Passwords while it is being enumerated.
            foreach (PasswordContract password in passwordForDeleting)
            {
                Invoke(() => { DataContext.DeletePassword(password); });
            }
        }

        private void DeleteNonExistingCategories()
        {
            if (syncTable.Items == null || !Settings.Default.SyncDeleteCategory)
            {
                return;
            }

            // Same rule as for passwords, matched on the category's string Id and controlled by
            // SyncDeleteCategory.
            CategoryContract[] categoryForDeleting = syncTable.Items
                .Join(
                    DataContext.Categories,
                    (item) => item.Id,
                    (category) => category.Id,
                    (item, category) => new { item, category })
                    .Where(a => !a.item.IsAvailable && a.category != null && a.category.Modified <= a.item.SyncDate)
                    .Select(a => a.category)
                    .ToArray();
            foreach (CategoryContract category in categoryForDeleting)
            {
                Invoke(() => { DataContext.DeleteCategory(category); });
            }
        }

        /// <summary>
        /// callback
        /// </summary>
        /// <param name="propName"></param>
        protected void OnPropertyChanged(string propName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                // This context is the sender, and propName names the property that changed.
                handler(this, new PropertyChangedEventArgs(propName));
            }
        }
    }
}
