using System;
using System.Runtime.Serialization;

namespace Passwords.Models
{
	/// <summary>
	/// The contract namespace and member names must match the service's wire format: the fields
	/// travel as the array TransferFields under the name "Fields".
	/// </summary>
	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/PasswordsService")]
	public class CategoryContract : Entity
	{
		[DataMember(Name = "Name")]
		private string name;

		private ObservableChildCollection<FieldContract> fields;
		private ObservableChildCollection<PasswordContract> passwords;

		[DataMember]
		public string Id { get; set; }

		public string Name
		{
			get
			{
				return this.name;
			}
			set
			{
				if (this.name != value)
				{
					this.name = value;
					OnPropertyChanged("Name");
				}
			}
		}

		[DataMember]
		public DateTime Modified { get; set; }

		[DataMember(Name = "Fields")]
		public FieldContract[] TransferFields { get; set; }

		/// <summary>
		/// Made from TransferFields on first use, since the serializer runs no constructor.
		/// </summary>
		[IgnoreDataMember]
		public ObservableChildCollection<FieldContract> Fields
		{
			get
			{
				return this.fields ?? (this.fields = new ObservableChildCollection<FieldContract>(this, TransferFields ?? new FieldContract[0]));
			}
		}

		[IgnoreDataMember]
		public ObservableChildCollection<PasswordContract> Passwords
		{
			get
			{
				return this.passwords ?? (this.passwords = new ObservableChildCollection<PasswordContract>(this));
			}
		}

		[IgnoreDataMember]
		public bool IsTemplate
		{
			get { return Fields.Count > 0; }
		}

		[IgnoreDataMember]
		public bool IsNew
		{
			get { return string.IsNullOrEmpty(Id); }
		}
	}
}
