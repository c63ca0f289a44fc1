/*
 * Keeps each item's Parent pointing at the owning entity, and marks that entity modified on every
 * change unless QuietMode is on.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Passwords.Models
{
	public class ObservableChildCollection<T> : ObservableCollection<T> where T : Entity
	{
		public Entity Parent { get; private set; }

		public bool QuietMode { get; set; }

		public ObservableChildCollection(Entity parent)
		{
			if (parent == null)
			{
				throw new ArgumentNullException("parent");
			}
			Parent = parent;
		}

		public ObservableChildCollection(Entity parent, IEnumerable<T> collection)
			: base(collection)
		{
			Parent = parent;
			foreach (var t in collection)
			{
				t.Parent = parent;
			}
		}

		/// <summary>
		/// Clear does not go through RemoveItem, so cleared items keep their Parent.
		/// </summary>
		protected override void ClearItems()
		{
			base.ClearItems();
			NotifyParent();
		}

		protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
		{
			base.OnCollectionChanged(e);
			NotifyParent();
		}

		protected override void InsertItem(int index, T item)
		{
			item.Parent = Parent;
			base.InsertItem(index, item);
		}

		protected override void RemoveItem(int index)
		{
			this[index].Parent = null;
			base.RemoveItem(index);
		}

		private void NotifyParent()
		{
			// While QuietMode is true, changes leave the parent's IsModified untouched.
			if (QuietMode) { return; }
			var parent = Parent;
			if (parent != null)
			{
				parent.IsModified = true;
				parent.OnPropertyChanged("IsModified");
			}
		}
	}
}
