/*
 * Wraps a failure while reading the backup folder; the message is empty.
 */
using System;

namespace PasswordsService.Exceptions
{
	public class LoadBackupsException : Exception
	{
		public LoadBackupsException(Exception innerException) : base("", innerException)
		{
		}
	}
}
