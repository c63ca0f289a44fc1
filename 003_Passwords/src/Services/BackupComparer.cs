using System.Collections.Generic;

namespace Passwords.Services
{
  /// <summary>
  /// Sorts backups newest first.
  /// </summary>
  public class BackupComparer : System.Collections.Generic.IComparer<Backup>
  {
    public int Compare(Passwords.Services.Backup x, Passwords.Services.Backup y)
    {
      // y is compared with x, reversing the order so newer dates come first.
      return y.DateCreated.CompareTo(x.DateCreated);
    }
  }
}
