/*
 * Carries an inner exception about loading named devices; its message is empty.
 */
using System;

namespace PasswordsService.Exceptions
{
	public class LoadNamedDevicesException : Exception
	{
		public LoadNamedDevicesException(Exception innerException) : base("", innerException)
		{
		}
	}
}
