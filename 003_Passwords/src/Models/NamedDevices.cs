/*
 * A serializable data contract holding the array of named devices.
 */
using System.Runtime.Serialization;

namespace Passwords.Models
{
	[DataContract]
	public class NamedDevices
	{
		[DataMember]
		public NamedDevice[] Devices { get; set; }
	}
}
