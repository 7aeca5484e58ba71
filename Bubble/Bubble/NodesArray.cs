/*
 * Lets a two-dimensional array be walked with foreach; each GetEnumerator call returns a fresh
 * enumerator that walks the first index fastest.
 */
using System.Collections;
using System.Collections.Generic;

namespace Bubble {

	public class NodeArray<T> : BubbleObjectBase, IEnumerable<T>
	{
		private T[,] arr;

		public NodeArray(T[,] arr)
		{
			this.arr = arr;
		}

		IEnumerator IEnumerable.GetEnumerator ()
		{
			return new NodesArrayEnumerator<T> (arr);
		}

		IEnumerator<T> IEnumerable<T>.GetEnumerator ()
		{
			return new NodesArrayEnumerator<T> (arr);
		}
	}

	public class NodesArrayEnumerator<T> : BubbleObjectBase, IEnumerator<T>
	{
		T[,] arr;

		int i = -1;
		int u = 0;

		int lenX;
		int lenY;

		public NodesArrayEnumerator(T[,] arr)
		{
			this.arr = arr;
			this.lenX = arr.GetLength (0);
			this.lenY = arr.GetLength (1);
		}
		#region IEnumerator Members

		object IEnumerator.Current { get { return this.arr[i, u]; } }

		public T Current { get { return this.arr[i, u]; } }

		/// <summary>
		/// A 2 by 2 array yields (0,0), (1,0), (0,1), (1,1) and then false. At the end the indexes
		/// reset, so the next call starts over; Current before the first call is out of range.
		/// </summary>
		public bool MoveNext()
		{
			i++;

			if (i >= lenX)
			{
				i = 0;
				u++;

				if (u >= lenY)
				{
					i = -1;
					u = 0;
					return false;
				}
			}

			return true;
		}

		public void Reset()
		{
			i = -1;
			u = 0;
		}

		public void Dispose()
		{
		}
		#endregion
	}
}
