/*
 * Runs SyncService in process, with no WCF host, against a minimal IDataContext holding one
 * password. That context gives every device the same sync password, keeps the last SyncTable
 * saved, and throws on any change, so syncing an unchanged password must not edit the data. The
 * same device logs in twice, reading the password twice in each session, and the table must end
 * with one entry.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security;
using Passwords.DAL;
using Passwords.Models;
using Passwords.Services;
using PasswordsService;
using Xunit;
using static Passwords.Tests.Store;

namespace Passwords.Tests
{
    public class SyncTests
    {
        /// <summary>
        /// The open data as the sync service reads it; the program hands it DataViewModel, which
        /// needs WPF.
        /// </summary>
        private class OpenData : IDataContext
        {
            /// <summary>
            /// Holds whichever table the service saved last; the final assert reads it.
            /// </summary>
            public SyncTable Table;
            public ObservableCollection<PasswordContract> Passwords { get; } = new ObservableCollection<PasswordContract>();
            public ObservableCollection<CategoryContract> Categories { get; } = new ObservableCollection<CategoryContract>();
            public SyncContext SyncContext { get; set; }
            /// <summary>
            /// The login hash below is computed from this same text, so the login succeeds.
            /// </summary>
            public SecureString GetSyncPassword(Guid deviceId, byte[] checksum) { return Secure("secret"); }
            public SyncTable GetSyncTable(Guid deviceId) { return Table; }
            public void SaveSyncTable(SyncTable syncTable) { Table = syncTable; }
            public PasswordContract FindPassword(Guid guid) { return Passwords.FirstOrDefault(p => p.Guid == guid); }
            public CategoryContract FindCategory(string p) { return null; }
            public byte[] GetPasswordHash() { return null; }
            public void UpdateProgress() { }
            /// <summary>
            /// Throwing on every change makes the test fail if syncing an unchanged password tries
            /// to edit the data.
            /// </summary>
            public void AddCategory(CategoryContract category) { throw new NotSupportedException(); }
            public void AddPassword(PasswordContract password) { throw new NotSupportedException(); }
            public void SavePassword(PasswordContract src, string origName) { throw new NotSupportedException(); }
            public void SaveCategory(CategoryContract src, string originalName) { throw new NotSupportedException(); }
            public void DeletePassword(PasswordContract password) { throw new NotSupportedException(); }
            public void DeleteCategory(CategoryContract category) { throw new NotSupportedException(); }
        }

        [Fact]
        public void APhoneThatReadsAPasswordTwiceCanSyncAgain()
        {
            var data = new OpenData();
            var mail = new PasswordContract { Guid = Guid.NewGuid(), Name = "mail" };
            // An empty field list, set directly.
            mail.Fields = new ObservableChildCollection<FieldContract>(mail, new FieldContract[0]);
            data.Passwords.Add(mail);
            var service = new SyncService { DataContext = data };
            var device = Guid.NewGuid();

            // Two rounds with the same device: the second login only succeeds if the first left a
            // usable table.
            for (int i = 0; i < 2; i++)
            {
                var session = Guid.NewGuid();
                Assert.True(service.Login(device, session, DALUtil.ComputeHash("secret"), SyncMode.Sync));
                // The same guid and name as the open copy, so the service reports Unchanged.
                Assert.Equal(UpdateMode.Unchanged, service.SendPassword(session, new PasswordContract { Guid = mail.Guid, Name = "mail" }));
                Assert.Equal(1, service.GetPasswordCount(session));
                // Reading index 0 twice in one session must give the same password both times.
                Assert.Equal("mail", service.GetPassword(session, 0).Name);
                Assert.Equal("mail", service.GetPassword(session, 0).Name);
                service.Logout(session);
            }

            // Both sessions together leave exactly one table entry, keyed by the password's guid
            // as a string.
            Assert.Equal(mail.Guid.ToString(), Assert.Single(data.Table.Items).Id);
        }
    }
}
