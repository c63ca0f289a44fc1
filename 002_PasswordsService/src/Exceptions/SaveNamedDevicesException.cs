/*
 * Wraps any failure while writing the named-device file; its message is empty.
 */
using System;

namespace PasswordsService.Exceptions
{
	public class SaveNamedDevicesException : Exception
	{
		public SaveNamedDevicesException(Exception innerException) : base("", innerException)
		{
		}
	}
}
