/*
 * Summary of one stored backup returned to clients by GetBackups; its Id holds the backup's
 * position in the context's list, not its Guid.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace PasswordsService
{
	[DataContract]
	public class BackupDataContract
	{
		[DataMember]
		public int Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public DateTime DateCreated { get; set; }

		[DataMember]
		public int PasswordCount { get; set; }

		[DataMember]
		public int CategoryCount { get; set; }

		[DataMember]
		public string Info { get; set; }
	}
}
