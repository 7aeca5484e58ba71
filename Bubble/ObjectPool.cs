using System;
using System.Collections.Generic;

/// <summary>
/// Reuses plain objects: GetObject gives a kept one or a new one from construct, PutObject cleans
/// one and keeps it. When trackTaken is set, PutAll takes back every object given out.
/// </summary>
public class ObjectPool<T> where T : class
{
	private readonly Func<T> construct;
	private readonly Action<T> clean;
	private readonly Stack<T> free;
	private readonly List<T> taken;

	public ObjectPool(Func<T> construct, Action<T> clean, int capacity, bool trackTaken)
	{
		this.construct = construct;
		this.clean = clean;
		free = new Stack<T>(capacity);
		if (trackTaken)
			taken = new List<T>(capacity);
	}

	public T GetObject()
	{
		var obj = free.Count > 0 ? free.Pop() : construct();
		if (taken != null)
			taken.Add(obj);
		return obj;
	}

	public void PutObject(T obj)
	{
		if (taken != null)
			taken.Remove(obj);
		clean(obj);
		free.Push(obj);
	}

	public void PutAll()
	{
		foreach (var obj in taken)
		{
			clean(obj);
			free.Push(obj);
		}
		taken.Clear();
	}
}
