/*
 * One password entry as exchanged with devices and stored in a backup. Guid identifies the entry,
 * and Backup.DeletePassword matches on it. The service stores the whole object as received,
 * EncryptedDetails included, without reading its fields.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace PasswordsService
{
    [DataContract]
    public class PasswordContract
    {
        [DataMember]
        public Guid Guid { get; set; }

		[DataMember]
        public string CategoryType { get; set; }

		[DataMember]
		public bool IsSynced { get; set; }

		[DataMember]
        public string Name { get; set; }

		[DataMember]
        public bool IsFavorite { get; set; }

		[DataMember]
        public DateTime Modified { get; set; }

		[DataMember]
        public List<FieldContract> Fields { get; set; }

		[DataMember]
		public List<String> Categories { get; set; }

		[DataMember]
		public Byte[] EncryptedDetails { get; set; }
	}
}
