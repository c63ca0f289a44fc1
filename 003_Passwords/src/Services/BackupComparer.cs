/*
 * Orders backups newest first by comparing their creation dates in reverse.
 */
using System.Collections.Generic;

namespace Passwords.Services
{
  public class BackupComparer : IComparer<Backup>
  {
    public int Compare(Backup x, Backup y)
    {
      // Comparing y to x reverses the order, so later dates sort first.
      return y.DateCreated.CompareTo(x.DateCreated);
    }
  }
}
