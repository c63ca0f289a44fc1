/*
 * Declares the contract for a store of passwords and categories: find, add, save and delete for
 * each, and observable collections of both. It also exposes a password hash, per-device sync
 * passwords and sync tables, and a shared sync context.
 */
using System;
using System.Collections.ObjectModel;
using System.Security;
using Passwords.Models;

namespace Passwords.Services {
    public interface IDataContext {
        CategoryContract FindCategory(string id);
        void AddCategory(CategoryContract category);
        void AddPassword(PasswordContract password);
        PasswordContract FindPassword(Guid guid);
        void SavePassword(PasswordContract src, string origName);
        void SaveCategory(CategoryContract src, string originalName);

        /// <summary>
        /// ObservableCollection raises change notifications, so views bound to these collections
        /// see additions and removals.
        /// </summary>
        ObservableCollection<PasswordContract> Passwords { get; }
        ObservableCollection<CategoryContract> Categories { get; }

        byte[] GetPasswordHash();
        void DeletePassword(PasswordContract password);
        void DeleteCategory(CategoryContract category);
        SecureString GetSyncPassword(Guid deviceId, byte[] checksum);
        SyncContext SyncContext { get; set; }
        void UpdateProgress();
        SyncTable GetSyncTable(Guid deviceId);
        void SaveSyncTable(SyncTable syncTable);
    }
}
