/*
 * Brings an observable collection in line with a new item list. Below 80 items on both sides, it
 * removes only the items that are gone and inserts only the new ones through DataUtil.SortInto.
 * Otherwise it clears the collection and re-adds everything in list order.
 */
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Passwords.Models;

namespace Passwords.Utils
{
	public static class ListUtil
	{
		private const int maxAnimatableItems = 80;

		public static void Fill(this ObservableCollection<PasswordContract> target, IList<PasswordContract> items)
		{
			if (items == null || items.Count == 0)
			{
				target.Clear();
			}
			else if (items.Count < maxAnimatableItems && target.Count < maxAnimatableItems)
			{
				// Duplicate items in the list make ToDictionary throw.
				Dictionary<PasswordContract, bool> lookup = items.ToDictionary(c => c, v => true);

				for (int i = 0; i < target.Count; i++)
				{
					PasswordContract item = target[i];
					if (lookup.ContainsKey(item) == false)
					{
						target.RemoveAt(i);
						// Step back so the item that shifted into slot i is checked next.
						i--;
					}
				}

				lookup = target.ToDictionary(c => c, v => true);

				for (int i = 0; i < items.Count; i++)
				{
					PasswordContract item = items[i];
					if (lookup.ContainsKey(item) == false)
					{
						DataUtil.SortInto(target, item);
					}
				}
			}
			else
			{
				target.Clear();
				foreach (var item in items) target.Add(item);
			}
		}
	}
}
