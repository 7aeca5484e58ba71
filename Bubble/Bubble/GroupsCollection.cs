/*
 * Keeps numbered sets of items that grow on demand when an item is added to a higher index. Add(3,
 * x) on an empty collection creates four sets. Clear leaves a null slot, so Amount returns -1 for
 * cleared or out-of-range indices, and FindEmpty returns only an existing empty set.
 */
using System;
using System.Collections.Generic;

namespace Bubble
{
	public class GroupsCollection<T> : BubbleObjectBase
	{
		private List<HashSet<T>> groups = new List<HashSet<T>>();

		public void Add(int index, T item) {
			if (groups.Count <= index) {
				var dif  = (index - groups.Count) + 1;
				for (int i = 0; i < dif; ++i) {
					groups.Add(new HashSet<T>());
				}
			}

			var set = groups[index];
			if(set == null) {
				groups[index] = set = new HashSet<T>();
			}

			set.Add(item);
		}

		public void Remove(int index, T item) {
			if (groups.Count <= index)
			{
				return;
			}

			var set = groups[index];
			if (set != null) {
				set.Remove(item);
			}
		}

		public int Amount(int index) {
			if (groups.Count <= index) {
				return -1;
			}

			var set = groups[index];
			if (set == null) {
				return -1;
			}

			return groups[index].Count;
		}

		public void Clear(int index) {
			if (groups.Count <= index) {
				return;
			}

			groups[index] = null;
		}

		public int FindEmpty() {
			for (int i = 0; i < groups.Count; ++i) {
				if (Amount(i) == 0) {
					return i;
				}
			}

			return -1;
		}
	}
}
