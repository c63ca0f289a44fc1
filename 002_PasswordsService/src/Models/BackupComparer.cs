/*
 * Sorts backups newest first by comparing y's DateCreated with x's.
 */
using System;
using System.Collections.Generic;

namespace PasswordsService.Models
{
	public class BackupComparer : IComparer<Backup>
	{
		public int Compare(Backup x, Backup y)
		{
			return y.DateCreated.CompareTo(x.DateCreated);
		}
	}
}
