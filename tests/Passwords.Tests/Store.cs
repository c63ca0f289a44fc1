using System.Security;
using Passwords.DAL;
using Passwords.Models;
using Passwords.Properties;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Passwords.Tests
{
    /// <summary>
    /// Test helpers: passwords as SecureStrings, and cleaning what the tests write to isolated
    /// storage and to the user's settings.
    /// </summary>
    internal static class Store
    {
        public static SecureString Secure(string text)
        {
            var secure = new SecureString();
            foreach (char c in text)
            {
                secure.AppendChar(c);
            }
            return secure;
        }

        public static void Clean()
        {
            using (var storage = DALUtil.GetStorage())
            {
                storage.Remove();
            }
            Settings.Default.Reset();
        }

        public static PasswordContract SavePassword(DataContext context, string name, string value)
        {
            var password = new PasswordContract { Name = name, CategoryIds = new string[0] };
            // Set rather than loaded: loading fields goes through the WPF view model.
            password.Fields = new ObservableChildCollection<FieldContract>(password, new[] { new FieldContract { Id = "user", Name = "User", Value = value } });
            context.SavePassword(password, false, false);
            return password;
        }
    }
}
