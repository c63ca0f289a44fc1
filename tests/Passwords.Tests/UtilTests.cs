/*
 * Tests for three helpers: name-ordered insertion and re-sorting in observable collections, random
 * password generation, and password strength rating. The ordering test carries one password list
 * and one category list through successive inserts and renames, so each assertion depends on the
 * state left by the steps before it.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Passwords.Models;
using Passwords.Utils;
using Xunit;

namespace Passwords.Tests
{
    public class UtilTests
    {
        [Fact]
        public void ListsStayInNameOrderAfterARename()
        {
            var passwords = new ObservableCollection<PasswordContract>();
            // Names go in out of order, so the assertion below only passes if SortInto places each
            // item at its sorted position rather than appending.
            foreach (var name in new[] { "delta", "Alpha", "charlie", "bravo" })
            {
                passwords.SortInto(new PasswordContract { Name = name });
            }
            Assert.Equal(new[] { "Alpha", "bravo", "charlie", "delta" }, passwords.Select(p => p.Name));

            var renamed = passwords[0];
            renamed.Name = "echo";
            // Reorder takes the entry and its previous name; here the renamed first entry must
            // move to the end.
            passwords.Reorder(renamed, "Alpha");
            Assert.Equal(new[] { "bravo", "charlie", "delta", "echo" }, passwords.Select(p => p.Name));

            // This rename moves the same entry back from the end to a middle slot, between bravo
            // and charlie.
            renamed.Name = "came";
            passwords.Reorder(renamed, "echo");
            Assert.Equal(new[] { "bravo", "came", "charlie", "delta" }, passwords.Select(p => p.Name));

            var categories = new ObservableCollection<CategoryContract>();
            foreach (var name in new[] { "Web", "Bank", "Email" })
            {
                categories.SortInto(new CategoryContract { Name = name });
            }
            // After the sorted inserts, index 0 holds Bank, which the rename then sends past Web.
            var bank = categories[0];
            bank.Name = "Zoo";
            categories.Reorder(bank, "Bank");
            Assert.Equal(new[] { "Email", "Web", "Zoo" }, categories.Select(c => c.Name));

            // An entry without a name sorts first and later inserts pass it.
            categories.SortInto(new CategoryContract());
            categories.SortInto(new CategoryContract { Name = "Bank" });
            // The nameless entry stays ahead of Bank even though Bank was inserted after it.
            Assert.Equal(new[] { null, "Bank", "Email", "Web", "Zoo" }, categories.Select(c => c.Name));
            passwords.SortInto(new PasswordContract());
            passwords.SortInto(new PasswordContract { Name = "alpha" });
            Assert.Equal(new[] { null, "alpha", "bravo" }, passwords.Take(3).Select(p => p.Name));
        }

        [Fact]
        public void GeneratedPasswordsHaveTheAskedLengthAndClasses()
        {
            var mixed = PasswordUtility.GeneratePassword(Complexity.Digits | Complexity.Lowercase, 12);
            Assert.Equal(12, mixed.Length);
            Assert.All(mixed, c => Assert.True(char.IsDigit(c) || char.IsLower(c)));
            // The requested classes must not just be allowed; at least one digit has to appear in
            // twelve characters.
            Assert.Contains(mixed, char.IsDigit);

            var digits = PasswordUtility.GeneratePassword(Complexity.Digits, 6);
            Assert.Matches("^[0-9]{6}$", digits);

            // Generation is random, so the symbol requirement is checked over thirty separate
            // six-character passwords.
            for (int i = 0; i < 30; i++)
            {
                Assert.Matches("[.,;:#*+!%&()?<>=-]", PasswordUtility.GeneratePassword(Complexity.Complex | Complexity.Lowercase, 6));
            }
        }

        [Fact]
        public void StrengthRatesWeakAndStrongPasswordsApart()
        {
            // A null password rates 0 instead of failing.
            Assert.Equal(0, PasswordUtility.GetStrength(null));
            Assert.Equal(PasswordStrengthLevel.Weak, PasswordUtility.GetLevelFromValue(PasswordUtility.GetStrength("abc123")));
            Assert.Equal(PasswordStrengthLevel.Good, PasswordUtility.GetLevelFromValue(PasswordUtility.GetStrength("Tr0ub4dor&3xyzQ")));
            // Going from 15 to 27 characters of the same kind lifts the rating from Good to
            // Strong.
            Assert.Equal(PasswordStrengthLevel.Strong, PasswordUtility.GetLevelFromValue(PasswordUtility.GetStrength("Tr0ub4dor&3xyzQ-Tr0ub4dor&3")));
        }
    }
}
