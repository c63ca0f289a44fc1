/*
 * WCF contract a device uses to back up or restore its data. A session starts with Login, whose
 * SyncMode picks backup or restore. The device then reads passwords and categories by count and
 * zero-based index, or sends them one at a time, and ends the session with Logout. UpdateMode
 * reports the outcome for each item sent or deleted.
 */
using System;
using System.ServiceModel;

namespace PasswordsService
{
	[ServiceContract]
	public interface IPasswordSyncService
	{
		[OperationContract]
		string Ping(string value);

		[OperationContract]
		bool Login(Guid deviceId, Guid sessionId, byte[] hash, SyncMode mode);

		/// <summary>
		/// One-way, so the client gets no reply and no fault from this call.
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

	public enum SyncMode
	{
		Sync,
		Backup,
		Restore
	}

	public enum UpdateMode
	{
		Unchanged,
		Modified,
		Rejected,
		Deleted,
		Timeout
	}
}
