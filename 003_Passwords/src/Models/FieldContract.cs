/*
 * Serializable field of a password entry: a name, a value and an integer type that maps to a phone
 * input scope, with change notifications for bindings. Setting FieldType keeps IsPassword in step,
 * and IsPassword decides whether a Value change also announces a new Strength. After
 * deserialization the same flag is rebuilt from the raw field.
 */
using System.Runtime.Serialization;
using Passwords.Utils;

namespace Passwords.Models
{
	/// <summary>
	/// DataContractSerializer matches elements by this namespace, so changing it stops existing
	/// data in this format from mapping onto the class.
	/// </summary>
	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/PasswordsService")]
	public class FieldContract : Entity
	{
		[DataMember(Name = "Name")]
		private string name;

		[DataMember(Name = "Value")]
		private string value;

		[DataMember(Name = "FieldType")]
		private int fieldType;

		/// <summary>
		/// Not serialized; derived from fieldType in the FieldType setter and in OnDeserialized.
		/// </summary>
		private bool isPassword;

		[IgnoreDataMember]
		public double Strength
		{
			get
			{
				// Computed on every read; nothing is cached.
				return PasswordUtility.GetStrength(this.value);
			}
		}

		[IgnoreDataMember]
		public bool IsPassword
		{
			get
			{
				return this.isPassword;
			}
			private set
			{
				if (this.isPassword != value)
				{
					this.isPassword = value;
					OnPropertyChanged("IsPassword");
				}
			}
		}

		[IgnoreDataMember]
		public PhoneInputScopeNameValue InputScope
		{
			get
			{
				return (PhoneInputScopeNameValue)FieldType;
			}
			set
			{
				FieldType = (int)value;
			}
		}

		[IgnoreDataMember]
		public bool IsCustom { get; set; }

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
				}
				OnPropertyChanged("Name");
			}
		}

		public string Value
		{
			get
			{
				return this.value;
			}
			set
			{
				if (this.value != value)
				{
					this.value = value;
				}
				OnPropertyChanged("Value");
				if (this.isPassword)
				{
					OnPropertyChanged("Strength");
				}
			}
		}

		public int FieldType
		{
			get
			{
				return this.fieldType;
			}
			set
			{
				if (this.fieldType != value)
				{
					this.fieldType = value;
					OnPropertyChanged("FieldType");
					OnPropertyChanged("InputScope");
					// Runs after the notifications above; IsPassword raises its own change only if
					// the flag flips, for example from any other type to Password.
					IsPassword = (value == (int)PhoneInputScopeNameValue.Password);
				}
			}
		}

		/// <summary>
		/// EmitDefaultValue false leaves a 0 out of the output, and a missing element reads back as
		/// 0.
		/// </summary>
		[DataMember(IsRequired = false, EmitDefaultValue = false)]
		public int MinChars { get; set; }

		[DataMember(IsRequired = false, EmitDefaultValue = false)]
		public int MaxChars { get; set; }

		public override string ToString()
		{
			// Produces text such as "User=x   (id=7)".
			return string.Format("{0}={1}   (id={2})", Name, Value, Id);
		}

		/// <summary>
		/// The serializer sets fieldType without the FieldType setter, so IsPassword follows it here.
		/// </summary>
		[OnDeserialized]
		private void OnDeserialized(StreamingContext context)
		{
			this.isPassword = this.fieldType == (int)PhoneInputScopeNameValue.Password;
		}
	}

	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/PasswordsService")]
	public class FieldCollection
	{
		[DataMember]
		public FieldContract[] Fields { get; set; }
	}
}
