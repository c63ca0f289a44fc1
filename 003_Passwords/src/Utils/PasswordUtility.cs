/*
 * Rates a password's strength and generates random passwords. GetStrength estimates bits as the
 * length times log2 of the combined size of the character classes present, and GetLevelFromValue
 * maps those bits to a level. GeneratePassword draws cryptographically random bytes and maps each
 * one to a character of a map built from the requested Complexity flags. It then replaces one
 * character when needed to force a complex character or a digit.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Passwords.Utils
{
    public static class PasswordUtility
    {
        private const string lower = "abcdefghijklmnopqrstuvwxyz";
        private const string upper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private const string digits = "0123456789";
        private const string complex = ".,;;:#*-+*!%&()?<>=";

        public static int GetStrength(string password)
        {
            if (password == null) { password = string.Empty; }
            int charSetUsed = getCharSetUsed(password);
            int passLength = password.Length;
            // Computes log2(charset^length): "abc1" uses digits and lower case, 36 symbols, so 4 ×
            // 5.17 ≈ 20.7, which rounds to 21. An empty password gives Pow(0, 0) = 1 and so 0.
            double value = Math.Log(Math.Pow(charSetUsed, passLength)) / Math.Log(2);
            return (int)(value + 0.5);
        }

        public static PasswordStrengthLevel GetLevelFromValue(int strength)
        {
            // Bit thresholds are below 32 Weak, below 64 Medium, below 128 Good, otherwise Strong;
            // the 21 from "abc1" is Weak.
            if (strength < 32) { return PasswordStrengthLevel.Weak; }
            if (strength < 64) { return PasswordStrengthLevel.Medium; }
            if (strength < 128) { return PasswordStrengthLevel.Good; }
            return PasswordStrengthLevel.Strong;
        }

        private static int getCharSetUsed(string pass)
        {
            int charsetUsed = 0;

            if (containsNumbers(pass))
                charsetUsed += 10;

            if (containsLowerCaseChars(pass))
                charsetUsed += 26;

            if (containsUpperCaseChars(pass))
                charsetUsed += 26;

            // Adds 31 however many or whichever symbols appear.
            if (containsPunctuation(pass))
                charsetUsed += 31;

            return charsetUsed;
        }

        private static bool containsNumbers(string str)
        {
            Regex numbers = new Regex(@"[\d]");
            return numbers.IsMatch(str);
        }

        private static bool containsLowerCaseChars(string str)
        {
            Regex lowercaseChars = new Regex(@"[a-z]");
            return lowercaseChars.IsMatch(str);
        }

        private static bool containsUpperCaseChars(string str)
        {
            Regex uppercaseChars = new Regex(@"[A-Z]");
            return uppercaseChars.IsMatch(str);
        }

        private static bool containsPunctuation(string str)
        {
            // Matches any non-word character, a literal '|', or an underscore, which \w would
            // otherwise count as a word character.
            Regex punctuation = new Regex(@"[\W|_]");
            return punctuation.IsMatch(str);
        }

        private static bool HasNumbers(Complexity c)
        {
            return (c & Complexity.Digits) != 0;
        }

        private static bool HasUpper(Complexity c)
        {
            return (c & Complexity.Uppercase) != 0;
        }

        private static bool HasLower(Complexity c)
        {
            return (c & Complexity.Lowercase) != 0;
        }

        private static bool HasComplex(Complexity c)
        {
            return (c & Complexity.Complex) != 0;
        }

        public static string GeneratePassword(Complexity complexity, int numChars)
        {
            byte[] randomNumbers = new byte[numChars];
            RNGCryptoServiceProvider rand = new RNGCryptoServiceProvider();
            rand.GetBytes(randomNumbers);

            // Get the number chars available for generation depending on the complexity
            string charMap = GetCharMap(complexity);

            StringBuilder sb = new StringBuilder();

            int nextIndex;
            char next;
            // Each byte picks byte % charMap.Length. With all flags the map has 10 + 52 + 52 + 19
            // = 133 characters, and byte 200 selects index 67, 'F'. When no flag is set the map is
            // empty, and the modulo throws DivideByZeroException.
            for (int n = 0; n < numChars; n++)
            {
                nextIndex = randomNumbers[n] % charMap.Length;
                next = charMap[nextIndex];
                
                sb.Append(next);
            }

            var password = sb.ToString();

            // Replaces one character at a random position rather than inserting one, so the length
            // stays numChars; passwords shorter than 4 characters skip this step.
            if (randomNumbers.Length > 3 && HasComplex(complexity))
            {
                // Ensure to have at least 1 complex character
                if (password.IndexOfAny(complex.ToArray()) < 0)
                {
                    rand.GetBytes(randomNumbers);
                    var insertPos = randomNumbers[0] % password.Length;
                    var insertChar = complex[randomNumbers[1] % complex.Length];
                    sb[insertPos] = insertChar;
                }
            }

            // Does the same replacement for digits, for passwords longer than 2 characters.
            if (randomNumbers.Length > 2 && HasNumbers(complexity))
            {
                // Ensure to have at least 1 number
                if (password.IndexOfAny(digits.ToArray()) < 0)
                {
                    rand.GetBytes(randomNumbers);
                    var insertPos = randomNumbers[0] % password.Length;
                    var insertChar = digits[randomNumbers[1] % digits.Length];
                    sb[insertPos] = insertChar;
                }
            }

            rand.Dispose();
            return sb.ToString();
        }

        private static string GetCharMap(Complexity complexity)
        {
            StringBuilder cmap = new StringBuilder();
            if (HasNumbers(complexity)) { cmap.Append(digits); }
            // Each letter appears twice in the map, which weights letters over digits and over
            // most symbols.
            if (HasLower(complexity)) { cmap.Append(lower); cmap.Append(lower); }
            if (HasUpper(complexity)) { cmap.Append(upper); cmap.Append(upper); }
            if (HasComplex(complexity)) { cmap.Append(complex); }

            return cmap.ToString();
        }
    }
}
