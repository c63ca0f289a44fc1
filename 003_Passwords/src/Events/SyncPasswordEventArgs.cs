/*
 * Hands a sync password, held as a SecureString, to event handlers, which cannot replace it.
 */
using System;
using System.Security;

namespace Passwords.Events
{
	public class SyncPasswordEventArgs : EventArgs
	{
		public SecureString Password { get; private set; }

		public SyncPasswordEventArgs(SecureString password)
		{
			Password = password;
		}
	}
}
