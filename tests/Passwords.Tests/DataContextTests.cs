/*
 * Exercises DataContext against a freshly wiped store in each test: first-login behaviour,
 * encrypted fields that read back, seeding of the default templates, and changing the master
 * password. The constructor and Dispose both clean isolated storage and settings, so each test
 * starts with no stored hash and with default settings. Each test opens a second DataContext to
 * check what was actually persisted.
 */
using System;
using System.Linq;
using System.Security;
using Passwords.DAL;
using Passwords.Exceptions;
using Passwords.Models;
using Passwords.Properties;
using Passwords.Utils;
using Xunit;
using static Passwords.Tests.Store;

namespace Passwords.Tests
{
    public class DataContextTests : IDisposable
    {
        public DataContextTests()
        {
            Clean();
        }

        public void Dispose()
        {
            Clean();
        }

        [Fact]
        public void FirstLoginTakesTheEmptyPasswordAndFieldsReadBackDecrypted()
        {
            string id;
            using (var context = new DataContext())
            {
                // Reading before Login throws NotLoggedException.
                Assert.Throws<NotLoggedException>(() => context.ReadPassword(Guid.NewGuid()));
                // With no stored hash, a non-empty password is refused and the empty one is
                // accepted on first login.
                Assert.False(context.Login(Secure("guess")));
                Assert.True(context.Login(new SecureString()));
                var password = SavePassword(context, "mail", "me@example.com");
                // The InputScope saved as Password comes back as IsPassword on the decrypted
                // field.
                password.Fields.Single().InputScope = PhoneInputScopeNameValue.Password;
                context.SavePassword(password, false, false);
                id = password.Guid.ToString();
            }
            using (var context = new DataContext())
            {
                Assert.True(context.Login(new SecureString()));
                Assert.Equal("mail", context.ReadPassword(id).Name);
                var field = context.ReadPasswordFields(id).Single();
                Assert.Equal("me@example.com", field.Value);
                Assert.True(field.IsPassword);

                // After Logout, the context's AES key differs from the one it held while logged
                // in.
                var key = context.Aes.Key;
                Assert.True(context.Logout());
                Assert.NotEqual(key, context.Aes.Key);
            }
        }

        [Fact]
        public void FirstRunSeedsTheDefaultTemplates()
        {
            // Clean reset the settings, so the store counts as empty before seeding.
            Assert.True(Settings.Default.IsDbEmpty);

            DbInitializerUtil.InitializeDb();

            Assert.False(Settings.Default.IsDbEmpty);
            using (var context = new DataContext())
            {
                Assert.True(context.Login(new SecureString()));
                // Each seeded category is a template with fields, and no passwords are seeded.
                var categories = context.ReadCategoryIds().Select(context.ReadCategory).ToList();
                Assert.Contains(categories, c => c.Name == "Web account" && c.IsTemplate);
                Assert.All(categories, c => Assert.NotEmpty(c.Fields));
                Assert.Empty(context.ReadPasswordIds());
            }
        }

        [Fact]
        public void ChangePasswordReencryptsTheStore()
        {
            string id;
            using (var context = new DataContext())
            {
                context.Login(new SecureString());
                var password = SavePassword(context, "mail", "me@example.com");
                password.CategoryIds = new[] { "web" };
                context.SavePassword(password, false, false);
                id = password.Guid.ToString();

                // The current password is still empty here. "abc" is refused as TooShort while
                // "newpass", seven characters, succeeds; "same" to "same" gives NoMatch although
                // "same" is not the current password, so that check comes before the check of the
                // current password.
                Assert.Equal(PasswordError.TooShort, context.ChangePassword(new SecureString(), Secure("abc")));
                Assert.Equal(PasswordError.WrongPassword, context.ChangePassword(Secure("wrong"), Secure("newpass")));
                Assert.Equal(PasswordError.NoMatch, context.ChangePassword(Secure("same"), Secure("same")));
                Assert.Equal(PasswordError.Success, context.ChangePassword(new SecureString(), Secure("newpass")));
            }
            using (var context = new DataContext())
            {
                // After the change, the old empty password fails and the new one opens the same
                // data.
                Assert.False(context.Login(new SecureString()));
                Assert.True(context.Login(Secure("newpass")));
                Assert.Equal("mail", context.ReadPassword(id).Name);
                Assert.Equal("me@example.com", context.ReadPasswordFields(id).Single().Value);

                // The overload taking strings returns a bool rather than a PasswordError; the
                // category ids survive the re-encryption.
                Assert.True(context.ChangePassword("newpass", "otherpass"));
                Assert.Equal(new[] { "web" }, context.ReadPassword(id).CategoryIds);

                // Passwords that differ only in characters outside the ANSI code page still differ.
                Assert.Equal(PasswordError.Success, context.ChangePassword(Secure("otherpass"), Secure("\u5bc6\u5bc6\u5bc6\u5bc6")));
                Assert.Equal(PasswordError.Success, context.ChangePassword(Secure("\u5bc6\u5bc6\u5bc6\u5bc6"), Secure("\u5bc6\u5bc6\u4ec6\u4ec6")));
                Assert.True(context.Login(Secure("\u5bc6\u5bc6\u4ec6\u4ec6")));
            }
        }
    }
}
