/*
 * Extension helpers for secrets held in SecureString. Each one copies the characters into
 * unmanaged memory and reads them as bytes, then overwrites both the unmanaged buffer and the
 * managed byte copy before it returns or throws. A password can be hashed with HMAC-SHA256 under a
 * fixed key, compared byte by byte, or stretched with Rfc2898DeriveBytes over a fixed salt and
 * 1000 iterations into a 32-byte key and a 16-byte IV. The byte encoding chosen for the password
 * (UTF-8, ANSI or UTF-16) feeds the derivation, so it must stay the same to reproduce an earlier
 * key. GetStorage picks an isolated storage store.
 */
using System;
using System.Text;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.IO.IsolatedStorage;

namespace Passwords.DAL
{
    // http://msdn.microsoft.com/en-us/library/system.security.securestring.aspx
    // http://msdn.microsoft.com/en-gb/library/system.security.cryptography.hmacsha256.aspx
    // http://msdn.microsoft.com/de-de/library/ms995355.aspx
    // http://social.msdn.microsoft.com/Forums/en-US/csharpgeneral/thread/142823fd-2465-40cf-9014-a636a2ac59e1
    //     com.symantec.passwordhash2
    internal static class DALUtil
    {
        /// <summary>
        /// Copies the secret into an unmanaged buffer and builds a managed string from it; the
        /// finally block zero-frees the buffer even if PtrToStringUni throws.
        /// </summary>
        public static string AsString(this SecureString secure)
        {
            IntPtr valuePtr = IntPtr.Zero;
            try
            {
                valuePtr = Marshal.SecureStringToCoTaskMemUnicode(secure);
                return Marshal.PtrToStringUni(valuePtr);
            }
            finally
            {
                if (valuePtr != IntPtr.Zero)
                {
                    Marshal.ZeroFreeCoTaskMemUnicode(valuePtr);
                }
            }
        }

        /// <summary>
        /// Hashes the UTF-16 bytes of the secret, two per character (5 characters give 10 bytes),
        /// with HMAC-SHA256 and returns 32 bytes. Both the unmanaged copy and passBytes are cleared
        /// in finally, whether or not hashing succeeded.
        /// </summary>
        public static byte[] ComputeHash(this SecureString password)
        {
            int chars = password.Length * 2;
            byte[] passBytes = new byte[chars];
            byte[] hash = null;
            IntPtr str = IntPtr.Zero;
            try
            {
                str = Marshal.SecureStringToGlobalAllocUnicode(password);
                Marshal.Copy(str, passBytes, 0, chars);

                using (var hmac = new HMACSHA256(Encoding.Unicode.GetBytes("<HMAC_KEY>")))
                {
                    hash = hmac.ComputeHash(passBytes);
                }
            }
            finally
            {
                if (str != IntPtr.Zero)
                {
                    Marshal.ZeroFreeGlobalAllocUnicode(str);
                }

                for (int i = 0; i < chars; i++) passBytes[i] = 0;
            }

            return hash;
        }

        /// <summary>
        /// Uses the same key and the same UTF-16 encoding as the SecureString overload, so equal
        /// text yields an equal hash from both; null is hashed like the empty string.
        /// </summary>
        public static byte[] ComputeHash(this string password)
        {
            if (password == null) { password = string.Empty; }

            using (var hmac = new HMACSHA256(Encoding.Unicode.GetBytes("<HMAC_KEY>")))
            {
                return hmac.ComputeHash(Encoding.Unicode.GetBytes(password));
            }
        }

        /// <summary>
        /// Returns true for two nulls, or for arrays of equal length with equal bytes; it stops at
        /// the first differing byte.
        /// </summary>
        public static bool IsEqual(byte[] a, byte[] b)
        {
            if (a == null && b == null) { return true; }
            if (a == null || b == null) { return false; }
            if (a.Length != b.Length) { return false; }

            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i]) { return false; }
            }

            return true;
        }

        // Uses: a salted password stored hash with 1000 iterations as Cryptokey and the salted value as Crypto IV
        public static void CreateCryptoKey(string password, out byte[] cryptoKey, out byte[] cryptoIV)
        {
            // Password Key Derivation
            // See http://msdn.microsoft.com/en-us/library/system.security.cryptography.rfc2898derivebytes.aspx
            Rfc2898DeriveBytes deriveBytes = new Rfc2898DeriveBytes(password, Encoding.Unicode.GetBytes("PasswordsSaltValue"), 1000); // See "The default iteration count is 1000." in http://msdn.microsoft.com/en-us/library/system.security.cryptography.rfc2898derivebytes.aspx
            // The string constructor encodes the password as UTF-8. GetBytes continues one output
            // stream, so the key is bytes 0 to 31 and the IV bytes 32 to 47; swapping these two
            // calls swaps the values.
            cryptoKey = deriveBytes.GetBytes(32);   // default len is 32 bytes
            cryptoIV = deriveBytes.GetBytes(16); // default len is 16 bytes
        }

        /// <summary>
        /// Derives the key and IV from the ANSI bytes of the secret and copies password.Length
        /// bytes, so a 6-character password feeds 6 bytes. For ASCII text these bytes match the
        /// UTF-8 bytes used by the string overload, giving the same key and IV.
        /// </summary>
        public static void CreateCryptoKey(SecureString password, out byte[] cryptoKey, out byte[] cryptoIV)
        {
            IntPtr str = IntPtr.Zero;
            byte[] pass = null;
            try
            {
                str = Marshal.SecureStringToGlobalAllocAnsi(password);
                var chars = password.Length;
                pass = new byte[chars];
                Marshal.Copy(str, pass, 0, chars);

                var deriveBytes = new Rfc2898DeriveBytes(
                     pass, // keyword
                     Encoding.Unicode.GetBytes("PasswordsSaltValue"),
                     1000
                 ); // See "The default iteration count is 1000." in http://msdn.microsoft.com/en-us/library/system.security.cryptography.rfc2898derivebytes.aspx
                cryptoKey = deriveBytes.GetBytes(32);   // default len is 32 bytes
                cryptoIV = deriveBytes.GetBytes(16); // default len is 16 bytes
            }
            finally
            {
                // Clears the managed copy before freeing the unmanaged one; pass stays null if the
                // conversion threw, and the check skips it then.
                if (pass != null)
                {
                    for (int i = 0; i < pass.Length; i++) { pass[i] = 0; }
                }

                if (str != IntPtr.Zero)
                {
                    Marshal.ZeroFreeGlobalAllocAnsi(str);
                }
            }
        }

        /// <summary>
        /// Same derivation but over UTF-16 bytes, two per character, so "ab" feeds 4 bytes and
        /// yields a different key and IV than the ANSI overload for the same text.
        /// </summary>
        public static void CreateCryptoKeyUni(SecureString password, out byte[] cryptoKey, out byte[] cryptoIV)
        {
            IntPtr str = IntPtr.Zero;
            byte[] pass = null;
            try
            {
                str = Marshal.SecureStringToGlobalAllocUnicode(password);
                var chars = password.Length * 2;
                pass = new byte[chars];
                Marshal.Copy(str, pass, 0, chars);

                var deriveBytes = new Rfc2898DeriveBytes(
                     pass, // keyword
                     Encoding.Unicode.GetBytes("PasswordsSaltValue"),
                     1000
                 ); // See "The default iteration count is 1000." in http://msdn.microsoft.com/en-us/library/system.security.cryptography.rfc2898derivebytes.aspx
                cryptoKey = deriveBytes.GetBytes(32);   // default len is 32 bytes
                cryptoIV = deriveBytes.GetBytes(16); // default len is 16 bytes
            }
            finally
            {
                if (pass != null)
                {
                    for (int i = 0; i < pass.Length; i++) { pass[i] = 0; }
                }

                if (str != IntPtr.Zero)
                {
                    Marshal.ZeroFreeGlobalAllocUnicode(str);
                }
            }
        }

        /// <summary>
        /// Overwrites the array in place with zeros; a null array is ignored.
        /// </summary>
        internal static void Zero(this byte[] key)
        {
            if (key != null)
            {
                for (int i = 0; i < key.Length; i++) { key[i] = 0; }
            }
        }

        /// <summary>
        /// Differing lengths return false before any unmanaged copy is made. Both byte copies and
        /// both buffers are cleared in finally, also when the comparison returns early.
        /// </summary>
        internal static bool IsEqual(SecureString a, SecureString b)
        {
            if (a.Length != b.Length) { return false; }

            // Compared as UTF-16, so characters outside the ANSI code page stay apart.
            var chars = a.Length * 2;
            var aa = new byte[chars];
            var bb = new byte[chars];

            var astr = IntPtr.Zero;
            var bstr = IntPtr.Zero;
            try
            {
                astr = Marshal.SecureStringToGlobalAllocUnicode(a);
                bstr = Marshal.SecureStringToGlobalAllocUnicode(b);

                Marshal.Copy(astr, aa, 0, chars);
                Marshal.Copy(bstr, bb, 0, chars);

                return IsEqual(aa, bb);
            }
            finally
            {
                if (astr != IntPtr.Zero) { Marshal.ZeroFreeGlobalAllocUnicode(astr); }
                if (bstr != IntPtr.Zero) { Marshal.ZeroFreeGlobalAllocUnicode(bstr); }
                aa.Zero();
                bb.Zero();
            }
        }

        /// <summary>
        /// Gets the IsolatedStorage
        /// </summary>
        /// <returns>Either the UserStore for the (Silverlight) application or for the domain</returns>
        public static IsolatedStorageFile GetStorage()
        {
            // Prefers the per-application store and falls back to the per-domain store only when
            // requesting the first one throws IsolatedStorageException.
            try
            {
                return IsolatedStorageFile.GetUserStoreForApplication();
            }
            catch (IsolatedStorageException) // without permission "System.Security.Permissions.StorageIOPermission"
            {
                return IsolatedStorageFile.GetUserStoreForDomain();
            }
        }
    }
}
