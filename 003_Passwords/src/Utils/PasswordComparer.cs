/*
 * Compares passwords by name against one stored reference password. Compare ignores y and compares
 * x's lower-cased name ordinally with the stored password's lower-cased name. When x is the stored
 * password itself, CompareName is used in place of its name.
 */
using System;
using System.Collections.Generic;

using Passwords.Models;

namespace Passwords.Utils
{
    public class PasswordComparer : IComparer<PasswordContract>
    {
        private string name;
        private PasswordContract password;

        public PasswordContract Password
        {
            get { return this.password; }
            set
            {
                this.password = value;
                // Setting Password caches its lower-cased name and resets CompareName to that
                // value.
                this.name = this.password.Name == null ? null : this.password.Name.ToLowerInvariant();
                this.CompareName = this.name;
            }
        }

        public string CompareName { get; set; }

        public int Compare(PasswordContract x, PasswordContract y)
        {
            if (x == this.password)
            {
                // Example: a CompareName of "Mail" against the cached "mail" compares equal
                // strings and returns 0.
                return string.CompareOrdinal(this.CompareName?.ToLowerInvariant(), this.name);
            }
            else
            {
                return string.CompareOrdinal(x.Name?.ToLowerInvariant(), this.name);
            }
        }
    }
}
