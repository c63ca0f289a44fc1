/*
 * WCF service contract for syncing a password store and its categories between a device and the
 * service. A client calls Login with its device and session ids, a hash and a SyncMode. The
 * session id then keys every later count, fetch, send and delete call. Passwords and categories
 * are read one at a time by index, each with a matching count call. Sends and deletes report an
 * UpdateMode for each item.
 */
namespace PasswordsService
{
    using System;
    using System.ServiceModel;
    using Passwords.Models;
    using Passwords.Services;

    [ServiceContract]
    public interface IPasswordSyncService
    {
        [OperationContract]
        string Ping(string value);

        [OperationContract]
        bool Login(Guid deviceId, Guid sessionId, byte[] hash, SyncMode mode);

        /// <summary>
        /// Logout is one-way, so the client gets no reply or fault back from it.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void Logout(Guid client);

        [OperationContract]
        int GetPasswordCount(Guid sessionId);

        [OperationContract]
        PasswordContract GetPassword(Guid sessionId, int index);

        [OperationContract]
        UpdateMode SendPassword(Guid sessionId, PasswordContract password);

        [OperationContract]
        UpdateMode DeletePassword(Guid sessionId, PasswordContract password);

        [OperationContract]
        BackupDataContract[] GetBackups(Guid deviceId, byte[] passwordHash);

        [OperationContract]
        bool SelectBackup(Guid sessionId, int index);

        [OperationContract]
        byte[] GetPasswordHash(Guid sessionId);

        [OperationContract]
        CategoryContract GetCategory(Guid sessionId, int index);

        [OperationContract]
        int GetCategoryCount(Guid sessionId);

        [OperationContract]
        UpdateMode SendCategory(Guid sessionId, CategoryContract category);

        [OperationContract]
        UpdateMode DeleteCategory(Guid sessionId, CategoryContract category);
    }
}
