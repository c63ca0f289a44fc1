/*
 * Serializable category sent to and from devices; a backup stores each one whole and hands it back
 * by index.
 */
using System;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace PasswordsService
{
	[DataContract]
	public class CategoryContract
	{
		[DataMember]
		public string Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public FieldContract[] Fields { get; set; }

		[DataMember]
		public DateTime Modified { get; set; }
	}
}
