using System;

namespace Passwords.Exceptions
{
	/// <summary>
	/// Thrown when the data store is read or written before a successful login.
	/// </summary>
	public class NotLoggedException : Exception
	{
		public NotLoggedException()
			: base("NotLogged")
		{
		}
	}
}
