namespace Passwords.Models
{
	/// <summary>
	/// The input scopes a field can have; the numbers are the phone's, so FieldType travels
	/// unchanged. Memo has no phone counterpart.
	/// </summary>
	public enum PhoneInputScopeNameValue
	{
		Default = 0,
		Url = 1,
		EmailUserName = 4,
		EmailSmtpAddress = 5,
		Date = 22,
		Digits = 28,
		Number = 29,
		Password = 31,
		TelephoneNumber = 32,
		Time = 36,
		Text = 49,
		EmailNameOrAddress = 60,
		Memo = 1000
	}
}
