/*
 * Tests the backups saved by a shared fixture from both ends: the desktop opening one into a
 * separate store, and a client restoring one through a SyncService on a free loopback port. The
 * fixture wipes the store and settings, logs in with a known password, builds one category and one
 * password, and saves one backup under that password's hash and another under an unrelated hash,
 * so each test can check that only the matching backup is reached. The fixture cleans the store
 * again when disposed.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Threading;
using Passwords.DAL;
using Passwords.Models;
using Passwords.Properties;
using Passwords.Services;
using Passwords.Utils;
using PasswordsService;
using Xunit;
using static Passwords.Tests.Store;

namespace Passwords.Tests
{
    /// <summary>
    /// Saves two backups the way DataViewModel's BackupCommand makes them, before anything reads
    /// SyncContext.Current's backups, which it loads once per process.
    /// </summary>
    public class BackupFixture : IDisposable
    {
        /// <summary>
        /// The master password that both tests log in with or derive the key from.
        /// </summary>
        public readonly SecureString Password = Secure("secret");
        public readonly Backup Mine;

        public BackupFixture()
        {
            // Starts from an empty store and default settings, so data or a hash left by earlier
            // tests can't interfere.
            Clean();
            using (var storage = DALUtil.GetStorage())
            {
                storage.CreateDirectory("Backups");
            }
            using (var context = new DataContext())
            {
                // Storing this hash first is what lets Login with Password succeed and set up the
                // AES key that EncryptFields uses below.
                context.WritePasswordHash(DALUtil.ComputeHash(Password));
                context.Login(Password);
                var category = new CategoryContract { Name = "Web" };
                category.Fields.Add(new FieldContract { Id = "user", Name = "User" });
                var password = SavePassword(context, "mail", "me@example.com");
                Mine = MakeBackup(context, category, password);
                SyncContext.Current.SaveBackup(Mine, BackupState.Saved);
                // The second backup reuses the same data but carries an unrelated hash, so
                // filtering by hash can be checked.
                var other = MakeBackup(context, category, password);
                other.PasswordHash = new byte[] { 1, 2, 3 };
                SyncContext.Current.SaveBackup(other, BackupState.Saved);
            }
        }

        /// <summary>
        /// TransferFields is filled because the contract serializes that array, not Fields;
        /// EncryptFields then writes the password's fields into EncryptedDetails with the store's
        /// key.
        /// </summary>
        private static Backup MakeBackup(DataContext context, CategoryContract category, PasswordContract password)
        {
            category.TransferFields = category.Fields.ToArray();
            ServiceUtil.EncryptFields(password, context.Aes);
            return new Backup
            {
                Id = Guid.NewGuid(),
                DeviceId = Guid.NewGuid(),
                DateCreated = DateTime.Now,
                PasswordHash = context.PasswordHash,
                Categories = new ObservableCollection<CategoryContract> { category },
                Passwords = new ObservableCollection<PasswordContract> { password }
            };
        }

        public void Dispose()
        {
            Clean();
        }
    }

    public class BackupTests : IClassFixture<BackupFixture>
    {
        private readonly BackupFixture fixture;

        public BackupTests(BackupFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void OpeningASavedBackupRestoresItsPasswordsWithFields()
        {
            // SyncContext.Current is shared by the process, so the fixture's backup is picked out
            // by id.
            var backup = SyncContext.Current.Backups.Single(b => b.Id == fixture.Mine.Id);

            // As AppViewModel's login with a backup opened to browse.
            using (var context = new DataContext("open"))
            {
                // With the backup's hash written, only the password the backup was made with is
                // accepted, as the next two asserts show.
                context.WritePasswordHash(backup.PasswordHash);
                Assert.False(context.Login(Secure("wrong")));
                Assert.True(context.Login(fixture.Password));
                var kept = SavePassword(context, "kept", "x");
                // A backup whose encrypted bytes can't be decrypted makes RestoreBackup throw, and
                // the password saved before it is still readable afterwards.
                var broken = new Backup { Categories = new ObservableCollection<CategoryContract>(), Passwords = new ObservableCollection<PasswordContract> { new PasswordContract { Name = "broken", EncryptedDetails = new byte[] { 1, 2, 3 } } } };
                Assert.ThrowsAny<Exception>(() => context.RestoreBackup(broken));
                Assert.Equal("kept", context.ReadPassword(kept.Guid).Name);
                // A real restore replaces the store's contents: afterwards only the backup's one
                // password is left, not "kept".
                context.RestoreBackup(backup);

                var id = context.ReadPasswordIds().Single();
                Assert.Equal("mail", context.ReadPassword(id).Name);
                // The field comes back decrypted under the same master password.
                Assert.Equal("me@example.com", context.ReadPasswordFields(id).Single().Value);
                Assert.Equal("User", context.ReadCategory(context.ReadCategoryIds().Single()).Fields.Single().Name);
            }
        }

        [Fact]
        public void PhoneRestoresTheBackupOfItsPassword()
        {
            // Takes a free port from the system and stores it in the settings that
            // ServiceUtil.ServiceUri builds the address from.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Settings.Default.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var service = new SyncService();
            // IsOpened may not be set yet when Open returns, so this polls up to 100 times at 100
            // ms, about 10 s, until it is opened or faulted; ServiceError explains a failure.
            service.Open();
            for (int i = 0; i < 100 && !service.IsOpened && !service.IsFaulted; i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(service.IsOpened, service.ServiceError);
            var factory = new ChannelFactory<IPasswordSyncService>(new BasicHttpBinding(), ServiceUtil.ServiceUri);
            try
            {
                var phone = factory.CreateChannel();
                var hash = DALUtil.ComputeHash(fixture.Password);
                // Even with the right hash, a login in Sync mode is refused.
                Assert.False(phone.Login(Guid.NewGuid(), Guid.NewGuid(), hash, SyncMode.Sync));

                // Only the first backup carries this hash, so exactly one is listed.
                var found = Assert.Single(phone.GetBackups(Guid.NewGuid(), hash));
                Assert.Equal(1, found.PasswordCount);
                var session = Guid.NewGuid();
                Assert.True(phone.Login(Guid.NewGuid(), session, hash, SyncMode.Restore));
                // Even knowing its id, a restore session can't select the backup of another hash.
                Assert.False(phone.SelectBackup(session, Assert.Single(phone.GetBackups(Guid.NewGuid(), new byte[] { 1, 2, 3 })).Id));
                Assert.True(phone.SelectBackup(session, found.Id));
                Assert.Equal(1, phone.GetCategoryCount(session));
                var category = phone.GetCategory(session, 0);
                Assert.Equal("Web", category.Name);
                // The fields arrive as TransferFields, the array the contract sends.
                Assert.Equal("User", category.TransferFields.Single().Name);
                Assert.Equal(1, phone.GetPasswordCount(session));
                var password = phone.GetPassword(session, 0);
                Assert.Equal("mail", password.Name);
                // Decrypts with a key derived from the master password alone, as a client holding
                // only the password would, which shows the backup keeps the store's encryption.
                using (var aes = new AesManaged())
                {
                    byte[] key, iv;
                    DALUtil.CreateCryptoKey(fixture.Password, out key, out iv);
                    aes.Key = key;
                    aes.IV = iv;
                    Assert.Equal("me@example.com", ServiceUtil.DecryptFields(password, aes).Single().Value);
                }
                phone.Logout(session);
            }
            finally
            {
                // Abort and Close sit in finally so a failed assertion still releases the channel
                // and the port.
                factory.Abort();
                service.Close();
            }
        }
    }
}
