/*
 * Seeds the database on first run. When the IsDbEmpty setting is true, it deserializes a Backup
 * from the EmptyDb resource string, logs in with an empty SecureString and restores that backup.
 * It then clears the setting and saves it, so later starts skip this step. Any failure is
 * swallowed, with a break into an attached debugger, and leaves IsDbEmpty true.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Security;
using System.Text;
using Passwords.DAL;
using Passwords.Services;

namespace Passwords.Utils
{
    public static class DbInitializerUtil
    {
        public static void InitializeDb()
        {
            if (Properties.Settings.Default.IsDbEmpty)
            {
                try
                {
                    using (var context = new DataContext())
                    {
                        var backup = GetDefaultDb();
                        if (backup == null)
                        {
                            // A resource that does not deserialize to a Backup becomes an
                            // exception here, so it goes down the same swallowed path.
                            throw new ArgumentNullException("backup");
                        }

                        // Login comes before RestoreBackup on the same context.
                        context.Login(new SecureString());
                        context.RestoreBackup(backup);
                    }

                    // Reached only after the context has been disposed without any exception.
                    Properties.Settings.Default.IsDbEmpty = false;
                    Properties.Settings.Default.Save();
                }
                catch (Exception)
                {
                    if (System.Diagnostics.Debugger.IsAttached)
                    {
                        System.Diagnostics.Debugger.Break();
                    }
                }
            }
        }

        private static Backup GetDefaultDb()
        {
            // The resource string is turned into bytes with Encoding.Default before the serializer
            // reads it.
            using (var stream = new MemoryStream(Encoding.Default.GetBytes(Properties.Resources.EmptyDb)))
            {
                stream.Position = 0;
                var serializer = new DataContractSerializer(typeof(Backup));
                // The as cast yields null when the root object is not a Backup.
                return serializer.ReadObject(stream) as Backup;
            }
        }
    }
}
