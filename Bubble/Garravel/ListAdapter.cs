/*
 * Wraps an IList<TSource> without copying it: reads hand back the stored TSource as a TTarget, and
 * writes cast the TTarget down to TSource. Writing a TTarget that is not a TSource therefore
 * throws InvalidCastException, while looking one up simply misses.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Garravel
{
	/// <summary>
	/// Shows a list of TSource as a list of TTarget, a type TSource derives from or implements.
	/// Changes go through to the list.
	/// </summary>
	public class ListAdapter<TSource, TTarget> : IList<TTarget> where TSource : TTarget
	{
		private readonly IList<TSource> list;

		public ListAdapter(IList<TSource> list)
		{
			this.list = list;
		}

		public TTarget this[int index]
		{
			get { return list[index]; }
			set { list[index] = (TSource)value; }
		}

		public int Count { get { return list.Count; } }
		public bool IsReadOnly { get { return list.IsReadOnly; } }

		public void Add(TTarget item) { list.Add((TSource)item); }
		public void Clear() { list.Clear(); }
		/// <summary>
		/// A null item fails the is-test, so Contains and Remove return false and IndexOf returns
		/// -1 for null, even when the list holds null.
		/// </summary>
		public bool Contains(TTarget item) { return item is TSource && list.Contains((TSource)item); }
		public int IndexOf(TTarget item) { return item is TSource ? list.IndexOf((TSource)item) : -1; }
		public void Insert(int index, TTarget item) { list.Insert(index, (TSource)item); }
		public bool Remove(TTarget item) { return item is TSource && list.Remove((TSource)item); }
		public void RemoveAt(int index) { list.RemoveAt(index); }

		public void CopyTo(TTarget[] array, int arrayIndex)
		{
			// Copies list.Count items starting at arrayIndex, so the array needs that much room
			// from there.
			for (int i = 0; i < list.Count; i++)
				array[arrayIndex + i] = list[i];
		}

		public IEnumerator<TTarget> GetEnumerator()
		{
			foreach (var item in list)
				yield return item;
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
