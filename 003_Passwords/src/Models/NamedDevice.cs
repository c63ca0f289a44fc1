/*
 * Serializable pairing of a device name with its Guid; Order puts Name before Guid in the output.
 */
using System;
using System.Runtime.Serialization;

namespace Passwords.Models
{
	[DataContract]
	public class NamedDevice
	{
		public NamedDevice()
		{ }

		[DataMember(Order = 0)]
		public string Name { get; set; }

		[DataMember(Order = 1)]
		public Guid Guid { get; set; }
	}
}
