/*
 * One field of a password or category entry. Value, MinChars and MaxChars are left out of the
 * serialized form when they hold their default, so a null Value or a zero limit is simply omitted.
 */
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace PasswordsService
{
	[DataContract]
	public class FieldContract
	{
		[DataMember]
		public string Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember(IsRequired = false, EmitDefaultValue = false)]
		public string Value { get; set; }

		[DataMember]
		public int FieldType { get; set; }

		[DataMember(IsRequired = false, EmitDefaultValue = false)]
		public int MinChars { get; set; }

		[DataMember(IsRequired = false, EmitDefaultValue = false)]
		public int MaxChars { get; set; }
	}
}
