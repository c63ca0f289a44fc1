/*
 * Compares two hashes byte by byte; a null on either side never counts as equal, even when both
 * are null.
 */
namespace PasswordsService.Models
{
	public static class BackupUtils
	{
		public static bool EqualsPassword(byte[] a, byte[] b)
		{
			if (a == null || b == null)
			{
				return false;
			}

			if (a.Length != b.Length)
			{
				return false;
			}

			for (int i = 0; i < a.Length; i++)
			{
				if (a[i] != b[i])
				{
					return false;
				}
			}

			// OK
			return true;
		}
	}
}
