using System.Collections;
using System.Collections.Generic;

namespace Garravel
{
	/// <summary>
	/// A list that can be read but not changed through this view.
	/// </summary>
	public class ReadOnlyList<T> : IEnumerable<T>
	{
		private readonly IList<T> list;

		public ReadOnlyList(IList<T> list)
		{
			this.list = list;
		}

		public int Count
		{
			get { return list.Count; }
		}

		public T this[int index]
		{
			get { return list[index]; }
		}

		public IEnumerator<T> GetEnumerator()
		{
			return list.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
