/*
 * Wraps a failure met while loading backups as its inner exception.
 */
using System;

namespace Passwords.Exceptions
{
	public class LoadBackupsException : Exception
	{
		public LoadBackupsException(Exception innerException)
			: base("", innerException)
		{
		}
	}
}
