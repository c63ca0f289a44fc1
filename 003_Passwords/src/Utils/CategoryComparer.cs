/*
 * Compares categories by name against one stored reference category. Compare ignores y and
 * compares x's lower-cased name ordinally with the stored category's lower-cased name. When x is
 * the stored category itself, CompareName is used in place of its name.
 */
using System;
using System.Collections.Generic;

using Passwords.Models;

namespace Passwords.Utils
{
    public class CategoryComparer : IComparer<CategoryContract>
    {
        private string name;
        private CategoryContract category;

        public CategoryContract Category
        {
            get { return this.category; }
            set
            {
                this.category = value;
                // Setting Category caches its lower-cased name and resets CompareName to match.
                this.name = this.category.Name == null ? null : this.category.Name.ToLowerInvariant();
                this.CompareName = this.name;
            }
        }

        public string CompareName { get; set; }

        public int Compare(CategoryContract x, CategoryContract y)
        {
            if (x == this.category)
            {
                // Example: CompareName "Bank" against a stored name "work" compares "bank" with
                // "work" and returns a negative value.
                return string.CompareOrdinal(this.CompareName?.ToLowerInvariant(), this.name);
            }
            else
            {
                return string.CompareOrdinal(x.Name?.ToLowerInvariant(), this.name);
            }
        }
    }
}
