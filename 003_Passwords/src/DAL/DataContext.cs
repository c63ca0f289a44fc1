using Passwords.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Windows;
using Passwords.Exceptions;
using Passwords.Services;

namespace Passwords.DAL
{
    /// <summary>
    /// Reads and writes one user's categories, passwords, field sets and sync tables as files in
    /// isolated storage under a root folder. Password and field files are encrypted with the AES
    /// key derived at login, while category and sync files are stored as plain serialized data.
    /// </summary>
    public class DataContext : IDisposable
    {
        /// <summary>
        ///  The name of main directory for synchronized data.
        /// </summary>
        private const string SyncFolder = "Sync";
        /// <summary>
        /// The name of directory for temporary data.
        /// </summary>
        private const string TempFolder = "Temp";
        /// <summary>
        ///  The name of main directory for application data.
        /// </summary>
        private const string PasswordsFolder = "Passwords";
        /// <summary>
        ///  The name of directory that contains passwords categories.
        /// </summary>
        private const string CategoriesFolder = "Categories";
        /// <summary>
        ///  The name of directory that contains password fields.
        /// </summary>
        private const string FieldsFolder = "Fields";
        /// <summary>
        /// The name of a file for storing password's hash value.
        /// </summary>
        private const string PasswordHashFile = "PasswordHash.bin";
        /// <summary>
        ///  Default extension for password's files (*.bin).
        /// </summary>
        private const string PasswordExt = ".bin";
        /// <summary>
        ///  Default extension for category's files (*.bin).
        /// </summary>
        private const string CategoryExt = ".bin";
        /// <summary>
        ///  Default extension for fields' files (*.bin).
        /// </summary>
        private const string FieldExt = ".bin";
        /// <summary>
        ///  Default extension for synchronization's files (*.sync).
        /// </summary>
        private const string SyncExt = ".sync";
        /// <summary>
        /// The hash value of the current password.
        /// </summary>
        private byte[] passwordHash;
        /// <summary>
        /// The isolated storage that holds the application data.
        /// </summary>
        private IsolatedStorageFile storage;
        /// <summary>
        /// The serializer for reading and writing password's data.
        /// </summary>
        private DataContractSerializer passwordSerializer;
        /// <summary>
        /// The serializer for reading and writing category's data.
        /// </summary>
        private DataContractSerializer categorySerializer;
        /// <summary>
        /// The serializer for reading and writing password's fields.
        /// </summary>
        private DataContractSerializer fieldsSerializer;
        /// <summary>
        /// The serializer for reading and writing synchronization's data.
        /// </summary>
        private DataContractSerializer syncSerializer;
        /// <summary>
        /// The name of the base directory of the data.
        /// </summary>
        private string Root = "Current";
        /// <summary>
        /// The cryptography class that will use during reading from
        /// or writing to passwords' streams.
        /// </summary>
        public AesManaged Aes = new AesManaged();

        /// <summary>
        /// Initializes a new instance of the <see cref="DataContext"/> class.
        /// </summary>
        public DataContext()
            : this("Current")
        {
            
        }

        /// <summary>
        /// All folder paths are fixed here relative to the given root, so a context built on "Temp"
        /// reads the moved copy of the data without touching the current root.
        /// </summary>
        public DataContext(string baseFolderName)
        {
            Root = baseFolderName;
            // The storage is owned by this instance and is released in Dispose.
            this.storage = DALUtil.GetStorage();
            this.passwordSerializer = new DataContractSerializer(typeof(PasswordContract));
            this.categorySerializer = new DataContractSerializer(typeof(CategoryContract));
            this.fieldsSerializer = new DataContractSerializer(typeof(FieldCollection));
            this.CurrentPasswordHashFile = Path.Combine(this.Root, PasswordHashFile);
            this.CurrentCategoriesFolder = Path.Combine(this.Root, CategoriesFolder);
            this.CurrentSyncFolder = Path.Combine(this.Root, SyncFolder);
            this.CurrentPasswordsFolder = Path.Combine(this.Root, PasswordsFolder);
            this.CurrentFieldsFolder = Path.Combine(this.Root, FieldsFolder);
        }

        /// <summary>
        /// Releases the password copy, the AES object and the storage. Aes is set to null
        /// afterwards, so any read or write after disposal fails.
        /// </summary>
        public void Dispose()
        {
            // Called first so that an explicit Dispose keeps the finalizer from running the same
            // cleanup again.
            GC.SuppressFinalize(this);
            if (Password != null)
            {
                Password.Dispose();
                Password = null;
            }
            if (Aes != null)
            {
                Aes.Dispose();
            }
            Aes = null;
            if (storage != null)
            {
                storage.Dispose();
                storage = null;
            }
        }

        /// <summary>
        /// The finalizer routes through Dispose so the managed objects are released even when the
        /// caller never disposes.
        /// </summary>
        ~DataContext()
        {
            Dispose();
        }
        /// <summary>
        /// Gets the serializer for reading and writing syncronization's data.
        /// </summary>
        protected DataContractSerializer SyncSerializer
        {
            get
            {
                // The sync serializer is created on first use, since many contexts never touch
                // sync data.
                return this.syncSerializer ?? (this.syncSerializer = new DataContractSerializer(typeof(SyncTable)));
            }
        }
        /// <summary>
        /// Gets a current password.
        /// </summary>
        public SecureString Password
        {
            get;
            private set;
        }
        /// <summary>
        /// Gets the password hash value.
        /// </summary>
        public byte[] PasswordHash
        {
            get { return this.passwordHash; }
        }
        /// <summary>
        /// Gets the current directory that contains passwords categories.
        /// </summary>
        protected string CurrentCategoriesFolder
        {
            get;
            private set;
        }
        /// <summary>
        /// Gets the current directory that contains passwords.
        /// </summary>
        protected string CurrentPasswordsFolder
        {
            get;
            private set;
        }
        /// <summary>
        /// Gets the current directory that contains password fields.
        /// </summary>
        protected string CurrentFieldsFolder
        {
            get;
            private set;
        }
        /// <summary>
        /// Gets the full path of the password hash file.
        /// </summary>
        protected string CurrentPasswordHashFile
        {
            get;
            private set;
        }
        /// <summary>
        /// Gets the full path of the directory that contains synchronization information.
        /// </summary>
        protected string CurrentSyncFolder
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is logged.
        /// </summary>
        public bool IsLogged { get; private set; }

        /// <summary>
        /// Reads all available categories' ids.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<string> ReadCategoryIds()
        {
            // Unlike the single-item readers, which throw when nobody is logged in, this returns
            // null, so callers must check for null before enumerating.
            if (!this.IsLogged)
            {
                return null;
            }
            string path = Path.Combine(this.CurrentCategoriesFolder, "*" + CategoryExt);
            var files = this.storage.GetFileNames(path);
            // Ids are the file names without the ".bin" extension, so an id returned here can be
            // passed straight to ReadCategory.
            return (from s in files
                    select Path.GetFileNameWithoutExtension(s));
        }
        /// <summary>
        /// Reads all available password's ids.
        /// </summary>
        /// <returns>A collection of password's ids.</returns>
        public IEnumerable<string> ReadPasswordIds()
        {
            if (!this.IsLogged)
            {
                return null;
            }
            string path = Path.Combine(CurrentPasswordsFolder, "*" + PasswordExt);
            var files = storage.GetFileNames(path);
            return (from s in files
                    select Path.GetFileNameWithoutExtension(s));
        }
        /// <summary>
        /// Reads the password with given guid from the current data source.
        /// </summary>
        /// <param name="guid">The guid of the password to read.</param>
        /// <returns>The password with given guid, otherwise <c>null</c>.</returns>
        public PasswordContract ReadPassword(Guid guid)
        {
            return ReadPassword(guid.ToString());
        }
        /// <summary>
        /// Reads the password with given id from the current data source.
        /// </summary>
        /// <param name="passwordId">The id of the password to read.</param>
        /// <returns>The password with given id, otherwise <c>null</c>.</returns>
        /// <exception cref="ArgumentNullException"><c>passwordId</c> is null.</exception>
        public PasswordContract ReadPassword(string passwordId)
        {
            // Throws when nobody is logged in, because decryption needs the key that Login sets.
            if (!this.IsLogged)
            {
                throw new NotLoggedException();
            }
            if (String.IsNullOrEmpty(passwordId))
            {
                throw new ArgumentNullException("passwordId");
            }
            string fileName = Path.Combine(CurrentPasswordsFolder, passwordId + PasswordExt);
            if (!storage.FileExists(fileName))
            {
                return null;
            }
            // Any read failure, including decryption with the wrong key or a corrupt file, is
            // logged and turned into null, the same result as a missing file.
            try
            {
                using (Stream stream = storage.OpenFile(fileName, FileMode.Open, FileAccess.Read))
                using (ICryptoTransform transform = Aes.CreateDecryptor())
                using (CryptoStream crypto = new CryptoStream(stream, transform, CryptoStreamMode.Read))
                {
                    // The file is decrypted with the key and IV set at login, so it only reads
                    // with the same master password that was active when it was written.
                    return passwordSerializer.ReadObject(crypto) as PasswordContract;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
                return null;
            }
        }
        /// <summary>
        /// Reads the password's category with given id from the current data source.
        /// </summary>
        /// <param name="categoryId">The id(file's name without extension) of the category to read.</param>
        /// <returns>The password's category with given name, otherwise <c>null</c>.</returns>
        /// <exception cref="ArgumentNullException"><c>categoryId</c> is null.</exception>
        public CategoryContract ReadCategory(string categoryId)
        {
            if (!this.IsLogged)
            {
                throw new NotLoggedException();
            }
            if (String.IsNullOrEmpty(categoryId))
            {
                throw new ArgumentNullException("categoryId");
            }
            string path = Path.Combine(CurrentCategoriesFolder, categoryId + CategoryExt);
            if (!storage.FileExists(path))
            {
                return null;
            }
            // Category files are read without decryption because SaveCategory writes them
            // unencrypted.
            try
            {
                using (var file = storage.OpenFile(path, FileMode.Open, FileAccess.Read))
                {
                    return categorySerializer.ReadObject(file) as CategoryContract;
                }
            }
            catch (Exception e)
            {
                Trace.Write(e.Message);
                return null;
            }
        }
        /// <summary>
        /// Reads the fields of the password with given id from the current data source.
        /// </summary>
        /// <param name="passwordId">The id of the password to read.</param>
        /// <returns>The fields of the password with given id.</returns>
        /// <exception cref="ArgumentNullException"><c>passwordId</c> is null.</exception>
        public IEnumerable<FieldContract> ReadPasswordFields(string passwordId)
        {
            if (!this.IsLogged)
            {
                throw new NotLoggedException();
            }
            if (String.IsNullOrEmpty(passwordId))
            {
                throw new ArgumentNullException("passwordId");
            }
            // The field file has the same name as the password file but lives in the Fields
            // folder.
            string path = Path.Combine(CurrentFieldsFolder, passwordId + FieldExt);
            if (!storage.FileExists(path))
            {
                return null;
            }
            // Unlike ReadPassword, a read or decryption error here is rethrown instead of being
            // turned into null.
            try
            {
                using (var file = storage.OpenFile(path, FileMode.Open, FileAccess.Read))
                using (var transform = Aes.CreateDecryptor())
                using (CryptoStream crypto = new CryptoStream(file, transform, CryptoStreamMode.Read))
                {
                    var value = fieldsSerializer.ReadObject(crypto) as FieldCollection;
                    // If the stream does not hold a FieldCollection, value is null and this line
                    // throws.
                    return value.Fields;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Saves the specified password data to the underlying data store.
        /// </summary>
        /// <param name="password">The password data to save.</param>
        /// <param name="bodyOnly"><see langword="true"/> if the should saved only
        /// non encrypted properties.</param>
        /// <param name="createCategoryIds">Specifies if password's categories
        /// should be generated.</param>
        /// <exception cref="ArgumentNullException"><c>password</c> is null.</exception>
        public bool SavePassword(PasswordContract password, bool bodyOnly = false, bool createCategoryIds = true)
        {
            if (!this.IsLogged)
            {
                throw new NotLoggedException();
            }
            if (password == null)
            {
                throw new ArgumentNullException("password");
            }
            // A new password gets its Guid here, before the Guid is used to build the file name.
            if (password.Guid == Guid.Empty)
            {
                password.Guid = Guid.NewGuid();
            }
            password.Modified = DateTime.Now;
            string passwordId = password.Guid.ToString();
            string fileName = Path.Combine(CurrentPasswordsFolder, passwordId + PasswordExt);

            // CategoryIds is normally rebuilt from the Categories objects. The copy and restore
            // paths pass false so that ids already loaded from storage are kept.
            if (createCategoryIds)
            {
                password.CategoryIds = (from c in password.Categories
                                        select c.Id).ToArray();
            }

            // FileMode.Create overwrites an existing file, so saving twice with the same Guid
            // replaces the earlier data.
            using (var stream = storage.OpenFile(fileName, FileMode.Create, FileAccess.Write))
            using (var transform = Aes.CreateEncryptor())
            using (CryptoStream crypto = new CryptoStream(stream, transform, CryptoStreamMode.Write))
            {
                passwordSerializer.WriteObject(crypto, password);
            }
            // With bodyOnly, the field file is left as it is, so callers that pass true must write
            // the fields themselves, as ChangePassword does.
            if (!bodyOnly)
            {
                var fieldCollection = new FieldCollection { Fields = password.Fields.ToArray() };
                SavePasswordFields(passwordId, fieldCollection);
            }
            // IsModified is cleared once the password is written, on either path.
            password.IsModified = false;
            return true;
        }
        /// <summary>
        /// Saves the specified password fields to the underlying data store.
        /// </summary>
        /// <param name="passwordId">The id of the password.</param>
        /// <param name="fields">The fields to save.</param>
        private void SavePasswordFields(string passwordId, FieldCollection fields)
        {
            string fileName = Path.Combine(CurrentFieldsFolder, passwordId + FieldExt);
            using (var stream = storage.OpenFile(fileName, FileMode.Create, FileAccess.Write))
            using (var transform = Aes.CreateEncryptor())
            using (CryptoStream crypto = new CryptoStream(stream, transform, CryptoStreamMode.Write))
            {
                this.fieldsSerializer.WriteObject(crypto, fields);
            }
        }
        /// <summary>
        /// Saves the specified password category.
        /// </summary>
        /// <param name="category">The category to save.</param>
        /// <exception cref="NotLoggedException"> No user is logged.</exception>
        /// <exception cref="ArgumentNullException"><c>category</c> is null.</exception>
        public bool SaveCategory(CategoryContract category)
        {
            if (!this.IsLogged)
            {
                throw new NotLoggedException();
            }
            if (category == null)
            {
                throw new ArgumentNullException("category");
            }
            if (String.IsNullOrEmpty(category.Id))
            {
                category.Id = Guid.NewGuid().ToString();
            }
            string categoryId = category.Id;
            string fileName = Path.Combine(CurrentCategoriesFolder, categoryId + CategoryExt);
            // Category files are written as plain serialized data, without the AES stream used for
            // passwords.
            using (var stream = storage.OpenFile(fileName, FileMode.Create, FileAccess.Write))
            {
                categorySerializer.WriteObject(stream, category);
            }
            category.IsModified = false;
            return true;
        }
        /// <summary>
        /// Deletes the password from the current data source.
        /// </summary>
        /// <param name="guid">The guid of the password to delete.</param>
        public bool DeletePassword(Guid guid)
        {
            return DeletePassword(guid.ToString());
        }
        /// <summary>
        /// Deletes the password from the current data source.
        /// </summary>
        /// <param name="passwordId">The id of the password to delete.</param>
        /// <exception cref="ArgumentNullException"><c>passwordId</c> is null.</exception>
        public bool DeletePassword(string passwordId)
        {
            if (!this.IsLogged)
            {
                throw new NotLoggedException();
            }
            if (String.IsNullOrEmpty(passwordId))
            {
                throw new ArgumentNullException("passwordId");
            }
            string pathDataFile = Path.Combine(CurrentPasswordsFolder, passwordId + PasswordExt);
            string pathDetailsFile = Path.Combine(CurrentFieldsFolder, passwordId + FieldExt);
            // The field file is deleted before the data file. No existence check is made here,
            // unlike DeleteCategory.
            storage.DeleteFile(pathDetailsFile);
            storage.DeleteFile(pathDataFile);
            return true;
        }
        /// <summary>
        /// Deletes the category from the current data source.
        /// </summary>
        /// <param name="categoryId">The id(file's name) of the category to delete.</param>
        /// <exception cref="ArgumentNullException"><c>categoryId</c> is null.</exception>
        public bool DeleteCategory(string categoryId)
        {
            if (!this.IsLogged)
            {
                throw new NotLoggedException();
            }
            if (String.IsNullOrEmpty(categoryId))
            {
                throw new ArgumentNullException("categoryId");
            }
            string path = Path.Combine(CurrentCategoriesFolder, categoryId + CategoryExt);
            if (storage.FileExists(path))
            {
                storage.DeleteFile(path);
            }
            return true;
        }
        /// <summary>
        /// Logs the specified user.
        /// </summary>
        /// <param name="password">The user's password.</param>
        /// <returns><see langword="true"/> if user is successful logged, otherwise <see langword="false"/>.</returns>
        public bool Login(SecureString password)
        {
            // Disposes any earlier password before keeping a read-only copy of the new one. The
            // caller keeps ownership of the SecureString it passed in.
            if (Password != null)
            {
                Password.Dispose();
            }
            Password = password.Copy();
            Password.MakeReadOnly();
            // The hash is compared with the stored hash. When no hash file exists, the stored
            // value is the hash of an empty string, so an empty password logs in to a new store.
            this.passwordHash = DALUtil.ComputeHash(password);
            var savedHash = this.ReadPasswordHash();
            this.IsLogged = DALUtil.IsEqual(savedHash, this.passwordHash);
            if (this.IsLogged)
            {
                byte[] key, iv;
                // The key and IV are derived from the password only after the hash matches, so a
                // failed login leaves the previous key in place.
                DALUtil.CreateCryptoKey(password, out key, out iv);
                this.Aes.Key = key;
                this.Aes.IV = iv;
                // Folders are created on login so that later reads and writes find their
                // directories.
                this.CreateFolders();
            }
            return this.IsLogged;
        }
        /// <summary>
        /// Logs the specified user.
        /// </summary>
        /// <param name="password">The user's password.</param>
        /// <returns><see langword="true"/> if user is successful logged, otherwise <see langword="false"/>.</returns>
        public bool Login(string password)
        {
            // This overload does not update the Password property, so Password keeps whatever
            // value it had before.
            this.passwordHash = DALUtil.ComputeHash(password);
            var savedHash = this.ReadPasswordHash();
            IsLogged = DALUtil.IsEqual(savedHash, this.passwordHash);
            if (this.IsLogged)
            {
                byte[] key, iv;
                DALUtil.CreateCryptoKey(password, out key, out iv);
                Aes.Key = key;
                Aes.IV = iv;
                CreateFolders();
            }
            return this.IsLogged;
        }
        private void CreateFolders()
        {
            if (!storage.DirectoryExists(Root))
            {
                storage.CreateDirectory(Root);
            }
            if (!storage.DirectoryExists(CurrentCategoriesFolder))
            {
                storage.CreateDirectory(CurrentCategoriesFolder);
            }
            if (!storage.DirectoryExists(CurrentPasswordsFolder))
            {
                storage.CreateDirectory(CurrentPasswordsFolder);
            }
            if (!storage.DirectoryExists(CurrentFieldsFolder))
            {
                storage.CreateDirectory(CurrentFieldsFolder);
            }
        }

        /// <summary>
        /// Returns the hash of an empty string when no hash file exists, which is what lets a first
        /// login use an empty password.
        /// </summary>
        private byte[] ReadPasswordHash()
        {
            if (!storage.FileExists(CurrentPasswordHashFile))
            {
                return DALUtil.ComputeHash(string.Empty);
            }
            using (Stream stream = storage.OpenFile(CurrentPasswordHashFile, FileMode.Open))
            {
                // The whole file is read. Casting the length to int assumes the hash file is
                // small.
                int count = (int) stream.Length;
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    return reader.ReadBytes(count);
                }
            }


        }

        private void WritePasswordHash(string password)
        {
            var sha = DALUtil.ComputeHash(password);         
            using (Stream stream = storage.OpenFile(CurrentPasswordHashFile, FileMode.Create))
            {
                stream.Write(sha,0,sha.Length);
            }
        }

        private void WritePasswordHash(SecureString password)
        {
            var sha = DALUtil.ComputeHash(password);
            WritePasswordHash(sha);
        }

        /// <summary>
        /// CreateFolders runs first so the root exists before the hash file is written inside it.
        /// </summary>
        public void WritePasswordHash(byte[] hash)
        {
            CreateFolders();
            using (Stream stream = storage.OpenFile(CurrentPasswordHashFile, FileMode.Create))
            {
                stream.Write(hash, 0, hash.Length);
            }
        }
        /// <summary>
        /// Logs out the current user.
        /// </summary>
        /// <returns><see langword="true"/> if user is successfuly logged out, otherwise <see langword="false"/>.</returns>
        public bool Logout()
        {
            // The Key and IV getters return copies, so Clear zeroes the AES object's own key and IV;
            // a new one takes its place for the next login.
            this.Aes.Clear();
            this.Aes = new AesManaged();
            this.IsLogged = false;
            return true;
        }

        /// <summary>
        /// Re-encrypts all data under the new password. The current root is moved to Temp, read
        /// with the old key, and written back under the new key into a fresh root. On any exception
        /// the new root is deleted and Temp is moved back, then the exception is rethrown.
        /// </summary>
        public PasswordError ChangePassword(SecureString oldPassword, SecureString newPassword)
        {
            // New passwords shorter than 4 characters are rejected before anything on disk is
            // changed.
            if (newPassword.Length < 4)
            {
                return PasswordError.TooShort;
            }
            // If the new password equals the old one, nothing is changed and NoMatch is returned.
            if (!DALUtil.IsEqual(oldPassword, newPassword))
            {
                //verify password
                var oldHash = DALUtil.ComputeHash(oldPassword);
                var savedHash = this.ReadPasswordHash();
                if (!DALUtil.IsEqual(oldHash, savedHash))
                {
                    return PasswordError.WrongPassword;
                }
                // Any leftover Temp folder is removed first, because MoveDirectory would fail if
                // the target already existed.
                this.ClearTempFolder();
                //rename directories
                if (storage.DirectoryExists(Root))
                {
                    storage.MoveDirectory(Root, TempFolder);
                }
                try
                {
                    
                    //verify user
                    using (DataContext temp = new DataContext(TempFolder))
                    {
                        // Logging in to the moved copy checks that the old key still decrypts the
                        // data before anything new is written.
                        if (temp.Login(oldPassword))
                        {
                            //create directories
                            this.CreateFolders();

                            //writes new password hash
                            this.WritePasswordHash(newPassword);
                            // Logging in with the new password sets the key that all the saves
                            // below will encrypt with.
                            if (!this.Login(newPassword))
                            {
                                return PasswordError.NoMatch;
                            }
                            //copy categories
                            foreach (var cid in temp.ReadCategoryIds())
                            {
                                var c = temp.ReadCategory(cid);
                                if (c != null)
                                {
                                    this.SaveCategory(c);
                                }
                            }
                            var fieldCollection = new FieldCollection();
                            //copy passwords
                            foreach (var pid in temp.ReadPasswordIds())
                            {
                                var p = temp.ReadPassword(pid);
                                // Only the body is saved here, and the stored category ids are
                                // kept. The fields are read and written separately below so they
                                // are re-encrypted under the new key.
                                this.SavePassword(p, bodyOnly:true, createCategoryIds:false);
                                // ReadPasswordFields returns null when the field file is missing;
                                // ToArray then throws, which triggers the restore in the catch
                                // block.
                                fieldCollection.Fields = temp.ReadPasswordFields(pid).ToArray();
                                this.SavePasswordFields(pid, fieldCollection);
                            }
                            //delete temp
                            ClearTempFolder();
                            return PasswordError.Success;
                        }
                        else
                        {
                            return PasswordError.WrongPassword;
                        }
                    }
                }
                catch (Exception)
                {
                    // Rollback: the partly written new root is removed and the old data is moved
                    // back into place, still under the old password.
                    DeleteDatabase();
                    storage.MoveDirectory(TempFolder, Root);
                    throw;
                }
            }
            else
            {
                return PasswordError.NoMatch;
            }
        }

        /// <summary>
        /// Same re-encryption flow as the SecureString overload, but it reports only success or
        /// failure and has no minimum length check.
        /// </summary>
        public bool ChangePassword(string oldPassword, string newPassword)
        {
            if (oldPassword != newPassword)
            {
                //verify password
                var oldHash = DALUtil.ComputeHash(oldPassword);
                var savedHash = this.ReadPasswordHash();
                if (!DALUtil.IsEqual(oldHash, savedHash))
                {
                    return false;
                }
                this.ClearTempFolder();
                //rename directories
                if (storage.DirectoryExists(Root))
                {
                    storage.MoveDirectory(Root, TempFolder);
                }
                try
                {
                    
                    //verify user
                    using (DataContext temp = new DataContext(TempFolder))
                    {
                        if (temp.Login(oldPassword))
                        {
                            //create directories
                            this.CreateFolders();

                            //writes new password hash
                            this.WritePasswordHash(newPassword);
                            // If this login fails, the method falls through and returns false,
                            // while the data stays moved under Temp.
                            if (this.Login(newPassword))
                            {
                                //copy categories
                                foreach (var cid in temp.ReadCategoryIds())
                                {
                                    var c = temp.ReadCategory(cid);
                                    // Unlike the SecureString overload, there is no null check, so
                                    // a category that cannot be read makes SaveCategory throw, and
                                    // the rollback runs.
                                    this.SaveCategory(c);
                                }
                                var fieldCollection = new FieldCollection();
                                //copy passwords
                                foreach (var pid in temp.ReadPasswordIds())
                                {
                                    var p = temp.ReadPassword(pid);
                                    // The stored category ids are kept, as in the SecureString
                                    // overload; the Categories objects are not loaded here.
                                    this.SavePassword(p, bodyOnly: true, createCategoryIds: false);
                                    fieldCollection.Fields = temp.ReadPasswordFields(pid).ToArray();
                                    this.SavePasswordFields(pid, fieldCollection);
                                }
                                //delete temp
                                ClearTempFolder();
                                return true;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    DeleteDatabase();
                    storage.MoveDirectory(TempFolder, Root);
                    throw;
                }
            }
            return false;
        }

        /// <summary>
        /// Deletes the contents of Temp before the folder itself, since DeleteDirectory requires an
        /// empty directory.
        /// </summary>
        private void ClearTempFolder()
        {
            if (storage.DirectoryExists(TempFolder))
            {
                this.DeleteFolders(TempFolder);
                storage.DeleteDirectory(TempFolder);
            }
        }

        public void DeleteDatabase()
        {
            if (storage.DirectoryExists(Root))
            {
                this.DeleteFolders(Root);
                storage.DeleteDirectory(Root);
            }
        }

        /// <summary>
        /// Empties a folder depth-first: subfolders are emptied and removed, then the files are
        /// deleted. The folder itself is kept.
        /// </summary>
        private void DeleteFolders(string path)
        {
            string pathPattern = Path.Combine(path, "*");
            if (storage.DirectoryExists(path))
            {
                var directories = storage.GetDirectoryNames(pathPattern);
                foreach (var item in directories)
                {
                    string pathDirectory = Path.Combine(path, item);
                    DeleteFolders(pathDirectory);
                    storage.DeleteDirectory(pathDirectory);
                }
                var files = storage.GetFileNames(pathPattern);
                foreach (var item in files)
                {
                    string pathFile = Path.Combine(path, item);
                    storage.DeleteFile(pathFile);
                }
            }
        }

        /// <summary>
        /// Replaces the whole store with the backup contents. The password hash from the backup is
        /// written, but the key in use is whatever Login set, so saves and field decryption use the
        /// current session key.
        /// </summary>
        public void RestoreBackup(Backup backup)
        {
            if (backup == null)
            {
                throw new ArgumentNullException("backup");
            }
            // All fields are decrypted first, so a backup that fails to decrypt throws before the
            // existing data is wiped; a failure while writing still leaves only part of the data.
            var fields = backup.Passwords.Select(this.DecryptFields).ToArray();
            this.DeleteDatabase();
            this.CreateFolders();
            this.WritePasswordHash(backup.PasswordHash);
            foreach (var c in backup.Categories)
            {
                SaveCategory(c);
            }
            int index = 0;
            foreach (PasswordContract p in backup.Passwords)
            {
                // DecryptFields returns null when there are no encrypted details.
                p.Fields = new ObservableChildCollection<FieldContract>(p, fields[index++]);
                this.SavePassword(p, bodyOnly: false, createCategoryIds: false);
            }

        }

        /// <summary>
        /// Decrypts a field array from the password's EncryptedDetails using the current key.
        /// Returns null when there are no details; a decryption failure is thrown.
        /// </summary>
        private IEnumerable<FieldContract> DecryptFields(PasswordContract password)
        {
            if (password == null)
            {
                throw new ArgumentNullException("password");
            }
            if (password.EncryptedDetails == null)
            {
                return null;
            }
            var serializer = new DataContractSerializer(typeof(FieldContract[]));
            try
            {
                using (MemoryStream stream = new MemoryStream(password.EncryptedDetails))
                {
                    stream.Position = 0;
                    using (ICryptoTransform transform = this.Aes.CreateDecryptor())
                    using (Stream crypto = new CryptoStream(stream, transform, CryptoStreamMode.Read))
                    {
                        return serializer.ReadObject(crypto) as FieldContract[];
                    }
                }
            }
            catch
            {
                // Breaks into an attached debugger on a decrypt failure, then passes the error on.
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }
                throw;
            }
        }

        /// <summary>
        /// Returns null when there is no sync folder or no table for this device. There is no login
        /// check, because sync files are not encrypted.
        /// </summary>
        public SyncTable GetSyncTable(Guid deviceId)
        {
            if (!storage.DirectoryExists(CurrentSyncFolder))
            {
                return null;
            }
            string path = Path.Combine(CurrentSyncFolder, deviceId.ToString() + SyncExt);
            if (!storage.FileExists(path))
            {
                return null;
            }
            using (Stream stream = storage.OpenFile(path, FileMode.Open))
            {
                return SyncSerializer.ReadObject(stream) as SyncTable;
            }
        }
        /// <summary>
        /// Saves the synchronization table.
        /// </summary>
        /// <param name="table">The table.</param>
        public void SaveSyncTable(SyncTable table)
        {
            // The sync folder is created on demand, because CreateFolders does not create it.
            if (!storage.DirectoryExists(CurrentSyncFolder))
            {
                storage.CreateDirectory(CurrentSyncFolder);
            }
            // Each device has one file named after its id, so saving again replaces that device's
            // table.
            string path = Path.Combine(this.CurrentSyncFolder, table.DeviceId.ToString() + SyncExt);
            using (var stream = storage.OpenFile(path, FileMode.Create, FileAccess.Write))
            {
                SyncSerializer.WriteObject(stream, table);
            }

        }
    }
}
