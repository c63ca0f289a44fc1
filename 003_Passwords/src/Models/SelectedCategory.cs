/*
 * Pairs a category with a change-notifying selection flag. For one password, it builds a
 * collection holding every category in the view model, each marked selected when the password
 * already lists that category's Id.
 */
using System.Collections.Generic;
using System.Linq;
using Passwords.ViewModels;

namespace Passwords.Models
{
    public class SelectedCategory : Entity
    {
        private bool isSelected;
        private CategoryContract category;

        public SelectedCategory(CategoryContract category, bool isSelected)
        {
            this.isSelected = isSelected;
            this.category = category;
        }

        public bool IsSelected
        {
            get { return this.isSelected; }
            set 
            {
                if (this.isSelected != value)
                {
                    this.isSelected = value;
                    this.OnPropertyChanged("IsSelected");
                }
            }
        }

        public CategoryContract Category
        {
            get { return this.category; }
        }

        public string Name
        {
            get { return this.category.Name; }
        }

        public static ObservableChildCollection<SelectedCategory> GetCollection(DataViewModel viewModel, PasswordContract password)
        {
            // ToDictionary throws ArgumentException if the password lists two categories with the
            // same Id, and ArgumentNullException for a null Id.
            var passwordIdDict = password.Categories.ToDictionary(c => c.Id);

            IEnumerable<SelectedCategory> selectedCategories
                = from c in viewModel.Categories
                  select new SelectedCategory(c, passwordIdDict.ContainsKey(c.Id ?? string.Empty));

            return new ObservableChildCollection<SelectedCategory>(password, selectedCategories);
        }
    }
}
