using System.Collections.Generic;

public delegate void EvIntDelegate();
public delegate void EvIntDelegate<T>(T arg);

/// <summary>
/// Like EvtBase, with events named by a number that EvInt.Get gives for a name once.
/// </summary>
public class EvIntBase<D> where D : class
{
	static readonly Dictionary<uint, List<D>> handlers = new Dictionary<uint, List<D>>();

	public static void Register(uint id, D handler)
	{
		List<D> list;
		if (!handlers.TryGetValue(id, out list))
			handlers[id] = list = new List<D>();
		list.Add(handler);
	}

	public static void Unregister(uint id, D handler)
	{
		List<D> list;
		if (handlers.TryGetValue(id, out list))
			list.Remove(handler);
	}

	internal static IEnumerable<D> Handlers(uint id)
	{
		List<D> list;
		if (!handlers.TryGetValue(id, out list) || list.Count == 0)
			yield break;

		foreach (var handler in list.ToArray())
		{
			if (list.Contains(handler))
				yield return handler;
		}
	}
}

public class EvInt : EvIntBase<EvIntDelegate>
{
	static readonly Dictionary<string, uint> ids = new Dictionary<string, uint>();

	/// <summary>
	/// The number of the event name; the same name always gives the same number.
	/// </summary>
	public static uint Get(string name)
	{
		lock (ids)
		{
			uint id;
			if (!ids.TryGetValue(name, out id))
				ids[name] = id = (uint)ids.Count + 1;
			return id;
		}
	}

	public static void Dispatch(uint id)
	{
		foreach (var handler in Handlers(id))
			handler();
	}
}

public class EvInt<T> : EvIntBase<EvIntDelegate<T>>
{
	/// <summary>
	/// Sends arg to the handlers of T, and sender to the handlers that take any object.
	/// </summary>
	public static void Notify(uint id, object sender, T arg)
	{
		foreach (var handler in Handlers(id))
			handler(arg);
		if (typeof(T) == typeof(object))
			return;
		foreach (var handler in EvIntBase<EvIntDelegate<object>>.Handlers(id))
			handler(sender);
	}
}
