/*
 * Data contract summarizing one backup: its id, name, creation date, password and category counts,
 * and info text. DataContractSerializer matches members by name and by the contract namespace, so
 * renaming either breaks existing serialized data.
 */
using System;
using System.Runtime.Serialization;

namespace Passwords.Models
{
    // http://msdn.microsoft.com/en-us/library/aa264462%28v=vs.60%29.aspx <- Naming Conventions
    // http://msdn.microsoft.com/en-us/library/xzf533w0.aspx <- XML Serialization

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/PasswordsService")]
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
