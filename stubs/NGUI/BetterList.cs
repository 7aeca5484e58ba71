// Stand-in for the NGUI UI library: BetterList, a growable list whose buffer callers read directly.
using System;

public class BetterList<T> {
	/// <summary>The items; only the first size entries are in the list.</summary>
	public T[] buffer;
	public int size;

	public void Add(T item) {
		if (buffer == null || size == buffer.Length) Array.Resize(ref buffer, Math.Max(8, size * 2));
		buffer[size++] = item;
	}

	public void Clear() { size = 0; }
}
