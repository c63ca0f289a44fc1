/*
 * Hosts SyncService at a free loopback port over a fresh temporary backup folder and drives it
 * through a BasicHttpBinding channel as a client would. BackUp runs a whole backup session and
 * waits for its .bak file; the tests then check how devices are named, how restores are limited by
 * hash, that sync logins are refused and that deleting a backup removes its file. Each test gets
 * its own folder, host and channel, torn down in Dispose, and tests in the assembly run one at a
 * time.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using PasswordsService;
using PasswordsService.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backups.Tests
{
    /// <summary>
    /// Plays the phone against the service hosted as the Backups program hosts it.
    /// </summary>
    public class SyncServiceTests : IDisposable
    {
        /// <summary>
        /// A unique folder per test instance, so backups from one test never show up in another.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "backups-tests-" + Guid.NewGuid());
        private readonly BackupContext context;
        private readonly ServiceHost host;
        private readonly ChannelFactory<IPasswordSyncService> factory;
        private readonly IPasswordSyncService phone;

        public SyncServiceTests()
        {
            // The assertions on context.NamedDevices and context.Backups expect this instance to
            // see what the hosted service does.
            context = BackupContext.FromBackupFolder(folder);
            // Port 0 makes the system pick a free port; the listener is stopped at once so the
            // ServiceHost can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var address = "http://localhost:" + port + "/PasswordsService";
            host = new ServiceHost(typeof(SyncService), new Uri(address));
            host.Open();
            // The plain HTTP binding matches the default endpoint that a ServiceHost adds for an
            // http base address.
            factory = new ChannelFactory<IPasswordSyncService>(new BasicHttpBinding(), address);
            phone = factory.CreateChannel();
        }

        public void Dispose()
        {
            // Abort rather than Close, so a faulted channel can't throw during cleanup; the
            // recursive delete then removes every .bak file.
            factory.Abort();
            host.Close();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Logs in under a new session in Backup mode, sends one category with one field and one
        /// password, and logs out. It then polls up to 100 times at 50 ms, about 5 s, for the file
        /// named after the session, and waits 200 ms more so the writer can finish. Returns the
        /// session id, which names the file.
        /// </summary>
        private Guid BackUp(Guid deviceId, byte[] hash, string passwordName)
        {
            var session = Guid.NewGuid();
            Assert.True(phone.Login(deviceId, session, hash, SyncMode.Backup));
            phone.SendCategory(session, new CategoryContract { Id = "web", Name = "Web", Fields = new[] { new FieldContract { Id = "user", Name = "User" } } });
            // A backup session answers Unchanged for a password it takes.
            Assert.Equal(UpdateMode.Unchanged, phone.SendPassword(session, new PasswordContract { Guid = Guid.NewGuid(), Name = passwordName, CategoryType = "web", EncryptedDetails = new byte[] { 1, 2, 3 } }));
            phone.Logout(session);
            var file = Path.Combine(folder, session + ".bak");
            for (int i = 0; i < 100 && !File.Exists(file); i++)
            {
                Thread.Sleep(50);
            }
            Thread.Sleep(200);
            Assert.True(File.Exists(file));
            return session;
        }

        [Fact]
        public void BackupSessionWritesBakFileAndNamesNewDevices()
        {
            // The same hash both times but a new device id each time, so each backup brings an
            // unknown device.
            BackUp(Guid.NewGuid(), new byte[] { 1 }, "mail");
            BackUp(Guid.NewGuid(), new byte[] { 1 }, "bank");

            // Unknown devices are named in order of arrival: the first gets Phone, the second
            // Phone 2.
            Assert.Equal(new[] { "Phone", "Phone 2" }, context.NamedDevices.Select(d => d.Name).ToArray());
            // A context built anew from the same folder reads both .bak files and the saved device
            // names back.
            var reloaded = BackupContext.FromBackupFolder(folder);
            Assert.Equal(2, reloaded.Backups.Count);
            Assert.Equal(new[] { "Phone 2", "Phone" }, reloaded.Backups.Select(b => b.Name).ToArray());
            Assert.Equal(2, reloaded.NamedDevices.Count);
        }

        [Fact]
        public void RestoreSessionServesOnlyTheBackupsOfTheHash()
        {
            // Two backups under different hashes; a restore may only reach the one that matches
            // its hash.
            BackUp(Guid.NewGuid(), new byte[] { 7, 7 }, "mail");
            BackUp(Guid.NewGuid(), new byte[] { 9 }, "other");

            // GetBackups filters by hash: {7,7} finds one backup, {8} finds none.
            var backups = phone.GetBackups(Guid.NewGuid(), new byte[] { 7, 7 });
            var found = Assert.Single(backups);
            Assert.Equal(1, found.PasswordCount);
            Assert.Empty(phone.GetBackups(Guid.NewGuid(), new byte[] { 8 }));

            var session = Guid.NewGuid();
            Assert.True(phone.Login(Guid.NewGuid(), session, new byte[] { 7, 7 }, SyncMode.Restore));
            // Selecting the backup of another hash fails even with its real id.
            Assert.False(phone.SelectBackup(session, Assert.Single(phone.GetBackups(Guid.NewGuid(), new byte[] { 9 })).Id));
            Assert.True(phone.SelectBackup(session, found.Id));
            Assert.Equal(1, phone.GetCategoryCount(session));
            var category = phone.GetCategory(session, 0);
            Assert.Equal("Web", category.Name);
            Assert.Equal("user", Assert.Single(category.Fields).Id);
            Assert.Equal(1, phone.GetPasswordCount(session));
            var password = phone.GetPassword(session, 0);
            Assert.Equal("mail", password.Name);
            Assert.Equal(new byte[] { 1, 2, 3 }, password.EncryptedDetails);
            // An index past the end gives null rather than throwing.
            Assert.Null(phone.GetPassword(session, 1));
            // An id that matches no backup is refused.
            Assert.False(phone.SelectBackup(session, 5));
            // In a restore session, a sent password is answered with Deleted.
            Assert.Equal(UpdateMode.Deleted, phone.SendPassword(session, new PasswordContract { Name = "x" }));
            phone.Logout(session);
        }

        [Fact]
        public void SyncLoginIsRefusedAndPingAnswers()
        {
            // A login in Sync mode returns false here, while Ping still answers with a reply
            // ending in ":" and the text sent.
            Assert.False(phone.Login(Guid.NewGuid(), Guid.NewGuid(), new byte[] { 1 }, SyncMode.Sync));
            Assert.EndsWith(":hello", phone.Ping("hello"));
        }

        [Fact]
        public void DeleteBackupRemovesItAndItsFile()
        {
            // DeleteBackup drops the backup from the list, removes its file and marks the object
            // itself as Deleted.
            var id = BackUp(Guid.NewGuid(), new byte[] { 1 }, "mail");
            var backup = context.Backups.Single();

            context.DeleteBackup(backup);

            Assert.Empty(context.Backups);
            Assert.False(File.Exists(Path.Combine(folder, id + ".bak")));
            Assert.Equal(BackupState.Deleted, backup.State);
        }
    }
}
