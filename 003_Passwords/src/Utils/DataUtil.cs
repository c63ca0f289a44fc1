using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Passwords.Models;
using Passwords.ViewModels;

namespace Passwords.Utils
{
  /// <summary>
  /// Provides helper methods concerning moving things.
  /// </summary>
  public static class DataUtil
  {
    /// <summary>
    /// Finds the specified category.
    /// </summary>
    /// <param name="list">The category list.</param>
    /// <param name="id">The category ID to search for.</param>
    /// <returns>The category, or <c>null</c> if none was found.</returns>
    public static CategoryContract FindCategory(this IList<CategoryContract> list, string id)
    {
      return list.FirstOrDefault(c => c.Id == id);
    }
    
    /// <summary>
    /// Reorders the specified password according to its name.
    /// </summary>
    /// <param name="collection">The collection to reorder within.</param>
    /// <param name="password">The password to reorder.</param>
    /// <param name="originalName">The name that was used to order it up to now. If the name of the password doesn't match
    /// this name, then reordering is required. A comparer with this name is used for all comparisons before the reordering.</param>
    public static void Reorder(this ObservableCollection<PasswordContract> collection, PasswordContract password, string originalName)
    {
      if (password == null)
      {
        throw new ArgumentNullException("password");
      }
      if (collection == null)
      {
        throw new ArgumentNullException("collection");
      }
      if (originalName != password.Name)
      {
        int index = collection.IndexOf(password);
        // CompareName makes the comparer judge the moved item by the name it was sorted under, so
        // the search still works on a list that is ordered by the old name.
        PasswordComparer comparer = new PasswordComparer { Password = password, CompareName = originalName ?? string.Empty };
        int newIndex = BinarySearch(collection, password, comparer);
        // If nothing was found with the original comparer, the position is returned as a bitwise complement.
        if (newIndex < 0)
        {
          newIndex = ~newIndex;
        }
        // We don't know whether we have found our password, so in case we didn't, we'll have to move it one slot to the left.
        if (newIndex > 0 && newIndex > index)
        {
          newIndex--;
        }
        if (index != newIndex)
        {
          collection.Move(index, newIndex);
        }
      }
    }

    /// <summary>
    /// Sorts the specified password into the specified list at the correct position.
    /// </summary>
    /// <param name="list">The list to sorting.</param>
    /// <param name="password">The password to sort into the list.</param>
    public static void SortInto(this IList<PasswordContract> list, PasswordContract password)
    {
      PasswordComparer comparer = new PasswordComparer { Password = password };
      int index = BinarySearch(list, password, comparer);
      if (index < 0)
      {
        index = ~index;
      }
      list.Insert(index, password);
    }

    /// <summary>
    /// Reorders the specified category according to its name.
    /// </summary>
    /// <param name="collection">The collection to reorder within.</param>
    /// <param name="category">The category to reorder.</param>
    /// <param name="originalName">The name that was used to order it up to now. If the name of the category doesn't match
    /// this name, then reordering is required. A comparer with this name is used for all comparisons before the reordering.</param>
    public static void Reorder(this ObservableCollection<CategoryContract> collection, CategoryContract category, string originalName)
    {
      if (category == null)
      {
        throw new ArgumentNullException("category");
      }
      if (collection == null)
      {
        throw new ArgumentNullException("collection");
      }
      if (originalName != category.Name)
      {
        int index = collection.IndexOf(category);
        CategoryComparer comparer = new CategoryComparer { Category = category, CompareName = originalName };
        int newIndex = BinarySearch(collection, category, comparer);
        // If nothing was found with the original comparer, the position is returned as a bitwise complement.
        if (newIndex < 0)
        {
          newIndex = ~newIndex;
        }
        // We don't know whether we have found our category, so in case we didn't, we'll have to move it one slot to the left.
        if (newIndex > 0 && newIndex > index)
        {
          newIndex--;
        }
        if (index != newIndex)
        {
          collection.Move(index, newIndex);
        }
      }
    }

    /// <summary>
    /// Sorts the specified category into the specified list at the correct position.
    /// </summary>
    /// <param name="list">The list to sorting.</param>
    /// <param name="category">The category to sort into the list.</param>
    public static void SortInto(this IList<CategoryContract> list, CategoryContract category)
    {
      CategoryComparer comparer = new CategoryComparer { Category = category };
      int index = BinarySearch(list, category, comparer);
      if (index < 0)
      {
        index = ~index;
      }
      list.Insert(index, category);
    }

    /// <summary>
    /// Searches for a password or category in the specified list.
    /// </summary>
    /// <typeparam name="T">The type of the value and list items to search.</typeparam>
    /// <param name="list">The list to search within.</param>
    /// <param name="value">The value to search for.</param>
    /// <param name="comparer">The comparer to use for the searching.</param>
    /// <returns>If the value was found, this methods returns its index. Otherwise it
    /// returns the index at which it could be inserted.</returns>
    public static int BinarySearch<T>(this IList<T> list, T value, IComparer<T> comparer)
    {
      // hi is inclusive, so an empty list never enters the loop.
      int hi = list.Count - 1;
      int lo = 0;
      while (lo <= hi)
      {
        int median = GetMedian(lo, hi);
        int comp = comparer.Compare(list[median], value);
        if (comp == 0)
        {
          return median;
        }
        else 
        if (comp < 0)
        {
          lo = median + 1;
        }
        else
        {
          hi = median - 1;
        }
      }
      // The value wasn't found, so we're returning the index at which it could be inserted.
      // The bitwise complement is because the method must return an unambigious index.
      return ~lo;
    }

    /// <summary>
    /// Computes the position to copute a median.
    /// </summary>
    /// <param name="low">The low position.</param>
    /// <param name="hi">The high position.</param>
    /// <returns>The median position.</returns>
    private static int GetMedian(int low, int hi)
    {
      // Halving the distance avoids the overflow that (lo + hi) / 2 can hit for large indexes. For
      // lo 2 and hi 7 this gives 2 + 2 = 4.
      return low + ((hi - low) >> 1);
    }

    public static void CopyFrom(this PasswordContract dest, PasswordContract source)
    {
      if (dest == null)
      {
        throw new ArgumentNullException("dest");
      }
      if (source == null)
      {
        throw new ArgumentNullException("source");
      }
      dest.Name = source.Name;
      dest.IsFavorite = source.IsFavorite;
      dest.IsSynced = source.IsSynced;
      dest.TemplateId = source.TemplateId;
      dest.Modified = source.Modified;
      dest.CategoryIds = source.CategoryIds;
      dest.IsModified = source.IsModified;
    }

    /// <summary>
    /// Updates the categories of the specified password.
    /// </summary>
    /// <param name="password">The password to update.</param>
    /// <param name="viewModel">The data view model.</param>
    /// <param name="newCategoryIds">IDs of the new categories.</param>
    public static void UpdateCategories(PasswordContract password, DataViewModel viewModel, string[] newCategoryIds)
    {
      if (password == null)
      {
        throw new ArgumentNullException("password");
      }
      if (viewModel == null)
      {
        throw new ArgumentNullException("viewModel");
      }
      string[] currentIds = password.Categories.Select(c => c.Id).ToArray();
      // Except also drops duplicate IDs. newCategoryIds must not be null, or Except throws.
      string[] removeCategoryIds = currentIds.Except(newCategoryIds).ToArray();
      string[] addCategoryIds = newCategoryIds.Except(currentIds).ToArray();
      // Only do this if we have actually changes.
      if (removeCategoryIds.Length > 0 || addCategoryIds.Length > 0)
      {
        foreach (CategoryContract category in viewModel.Categories)
        {
          // The removal is done before the addition, so a category found in both lists is not left
          // half updated.
          if (removeCategoryIds.Any(id => id == category.Id))
          {
            category.Passwords.Remove(password);
            password.Categories.Remove(category);
          }
          if (addCategoryIds.Any(id => id == category.Id))
          {
            // SortInto keeps each category's password list sorted by name, which BinarySearch
            // relies on.
            category.Passwords.SortInto(password);
            password.Categories.Add(category);
          }
        }
      }
    }

    /// <summary>
    /// Gets the fields that should be edited.
    /// </summary>
    /// <param name="password">The password to edit.</param>
    /// <param name="viewModel">The data view model.</param>
    /// <returns>A collection of fields, which should be put in the field list.</returns>
    public static ObservableChildCollection<FieldContract> GetEditFields(this PasswordContract password, DataViewModel viewModel)
    {
      if (password == null)
      {
        throw new ArgumentNullException("password");
      }
      if (viewModel == null)
      {
        throw new ArgumentNullException("viewModel");
      }
      // ToDictionary throws on duplicate field IDs, so each password's field IDs must be unique.
      Dictionary<string, FieldContract> dictionary = password.Fields.ToDictionary(f => f.Id, f => f);
      ObservableChildCollection<FieldContract> collection = new ObservableChildCollection<FieldContract>(password);
      // The custom fields list is a clone of the fields list.
      List<FieldContract> customFields = password.Fields.ToList();
      // We're adding fields based on the set template.
      CategoryContract category = viewModel.Categories.FindCategory(password.TemplateId);
      if (category != null)
      {
        foreach (FieldContract field in category.Fields)
        {
          FieldContract passwordField = password.FindField(field.Id);
          if (passwordField != null)
          {
            // This field is both in the template and in the password. Remove
            // this from the list of custom fields, to avoid adding it twice.
            customFields.Remove(passwordField);
          }
          // Either copy the field from the password or clone it from the template,
          // if it isn't present in the password.
          // Note that even if it IS present in the password, we need to update its name from the template
          // to make sure we keep all passwords up to date.
          FieldContract editField = passwordField ?? field.Clone();
          editField.Name = field.Name;
          // Make sure that a field is not mistaken for a custom field if it becomes one
          // after a template change.
          editField.IsCustom = false;
          collection.Add(editField);
        }
      }
      // Then we're adding custom fields.
      foreach (FieldContract field in customFields)
      {
        // Make sure that this is a custom field after copying it from a template, if needed.
        field.IsCustom = true;
        // Custom fields are added after the template fields, so template fields always come first
        // in the list.
        collection.Add(field);
      }
      customFields.Clear();
      return collection;
    }

    /// <summary>
    /// Updates the fields of the given password.
    /// </summary>
    /// <param name="password">The password.</param>
    /// <param name="fields">The fields to set.</param>
    public static void UpdateFields(this PasswordContract password, IEnumerable<FieldContract> fields)
    {
      if (password == null)
      {
        throw new ArgumentNullException("password");
      }
      // The list is cleared first, so a null fields argument leaves the password with no fields.
      password.Fields.Clear();
      if (fields != null)
      {
        foreach (FieldContract field in fields)
        {
          // Fields with an empty value are dropped rather than stored.
          if (!string.IsNullOrEmpty(field.Value))
          {
            password.Fields.Add(field);
          }
        }
      }
    }

    /// <summary>
    /// Finds the field with the specified ID.
    /// </summary>
    /// <param name="password">The password to search in.</param>
    /// <param name="id">The ID to search for.</param>
    public static FieldContract FindField(this PasswordContract password, string id)
    {
      // The ID match ignores case, unlike FindCategory's exact ==. A field whose Id is null would
      // throw here.
      return password.Fields.FirstOrDefault(d => d.Id.Equals(id, StringComparison.InvariantCultureIgnoreCase));
    }

    public static void UndoCategories(this DataViewModel viewModel)
    {
      // ToArray takes a snapshot because UndoCategory may delete a category from
      // viewModel.Categories during the loop.
      foreach (CategoryContract category in viewModel.Categories.ToArray())
      {
        category.UndoCategory(viewModel);
      }
    }

    public static void SaveCategory(this CategoryContract category, DataViewModel viewModel, string originalName)
    {
      // The field array is captured before saving, presumably for the context call that follows.
      category.TransferFields = category.Fields.ToArray();
      category.ViewModel = viewModel;
      // A new category is inserted in sorted position. An existing one is only moved if its name
      // changed.
      if (!viewModel.Categories.Contains(category))
      {
        viewModel.Categories.SortInto(category);
      }
      else
      {
        viewModel.Categories.Reorder(category, originalName);
      }
      viewModel.Context.SaveCategory(category);
      // A category belongs in Templates exactly when it has fields. isInTemplates != hasFields means
      // its template membership has to be added or removed.
      bool isInTemplates = viewModel.Templates.Contains(category), hasFields = category.Fields.Count > 0;
      if (isInTemplates != hasFields)
      {
        if (hasFields)
        {
          viewModel.Templates.SortInto(category);
        }
        else
        {
          viewModel.Templates.Remove(category);
        }
      }
      else
      if (hasFields)
      {
        viewModel.Templates.Reorder(category, originalName);
      }
    }

    public static void UndoCategory(this CategoryContract category, DataViewModel viewModel)
    {
      // A category with no ID was never saved, so undoing it means removing it.
      if (string.IsNullOrEmpty(category.Id))
      {
        category.DeleteCategory(viewModel);
        return;
      }
      // Unmodified categories are left as they are, and a category that can no longer be read
      // stays unchanged.
      if (category.IsModified)
      {
        CategoryContract original = viewModel.ReadCategory(category.Id);
        if (original != null)
        {
          original.CopyTo(category);
        }
      }
    }

    public static void CopyTo(this CategoryContract src, CategoryContract dst)
    {
      dst.Modified = src.Modified;
      dst.Name = src.Name;
      // Fields are copied item by item into the existing collection instead of replacing it, so
      // anything bound to dst.Fields sees the changes.
      dst.Fields.Clear();
      foreach (FieldContract field in src.Fields)
      {
        dst.Fields.Add(field);
      }
      dst.IsModified = false;
    }

    /// <summary>
    /// Deletes the category.
    /// </summary>
    /// <param name="category">The category to delete.</param>
    /// <param name="viewModel">The datra view model.</param>
    public static void DeleteCategory(this CategoryContract category, DataViewModel viewModel)
    {
      if (category == null)
      {
        throw new ArgumentNullException("category");
      }
      if (viewModel == null)
      {
        throw new ArgumentNullException("viewModel");
      }
      // A category that still has passwords is never deleted. The call then does nothing at all.
      if (category.Passwords.Count == 0)
      {
        string id = category.Id;
        // An unsaved category, one with no ID, is removed locally without calling the context. A
        // failed delete in the context leaves the lists untouched.
        if (string.IsNullOrEmpty(id) || viewModel.Context.DeleteCategory(id))
        {
          category.ViewModel = null;
          viewModel.Categories.Remove(category);
          viewModel.Templates.Remove(category);
        }
      }
    }

    public static FieldContract Clone(this FieldContract src)
    {
      // IsCustom is not copied, so a clone takes FieldContract's default for it.
      return new FieldContract
      {
        Id = src.Id,
        ViewModel = src.ViewModel,
        FieldType = src.FieldType,
        Name = src.Name,
        MinChars = src.MinChars,
        MaxChars = src.MaxChars,
        Value = src.Value,
        IsModified = src.IsModified
      };
    }
  }
}
