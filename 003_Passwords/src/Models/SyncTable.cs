/*
 * Data contracts for a per-device synchronization table: a device id plus items, each pairing an
 * id with a sync date.
 */
using System;
using System.Runtime.Serialization;
namespace Passwords.Models
{
    [DataContract]
    public class SyncTable
    {
        [DataMember]
        public Guid DeviceId { get; set; }
        [DataMember]
        public SyncItem[] Items { get; set; }

    }

    [DataContract]
    public class SyncItem
    {
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public DateTime SyncDate { get; set; }
        /// <summary>
        /// Not serialized, so a deserialized item always starts with this false.
        /// </summary>
        [IgnoreDataMember]
        public bool IsAvailable { get; set; }
    }
}
