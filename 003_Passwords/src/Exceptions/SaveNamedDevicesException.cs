/*
 * Wraps a failure met while saving named devices as its inner exception.
 */
using System;

namespace Passwords.Exceptions
{
	public class SaveNamedDevicesException : Exception
	{
		public SaveNamedDevicesException(Exception innerException)
			: base("", innerException)
		{
		}
	}
}
