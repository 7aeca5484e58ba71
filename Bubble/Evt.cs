using System;
using System.Collections.Generic;

public delegate void EvtDelegate();
public delegate void EvtDelegate<T>(T arg);
public delegate void EvtDelegate<T1, T2>(T1 arg1, T2 arg2);
public delegate void EvtDelegate<T1, T2, T3>(T1 arg1, T2 arg2, T3 arg3);

/// <summary>
/// Handlers of one delegate type, by event name. Each delegate type has its own registry, so
/// Evt&lt;T&gt; and EvtBase&lt;EvtDelegate&lt;T&gt;&gt; reach the same handlers.
/// </summary>
public class EvtBase<D> where D : class
{
	static readonly Dictionary<string, List<D>> handlers = new Dictionary<string, List<D>>();

	public static void Register(string name, D handler)
	{
		List<D> list;
		if (!handlers.TryGetValue(name, out list))
			handlers[name] = list = new List<D>();
		list.Add(handler);
	}

	public static void Unregister(string name, D handler)
	{
		List<D> list;
		if (handlers.TryGetValue(name, out list))
			list.Remove(handler);
	}

	static readonly Dictionary<KeyValuePair<string, object>, List<D>> senderHandlers = new Dictionary<KeyValuePair<string, object>, List<D>>();

	/// <summary>
	/// Registers a handler for the event name only when sender sends it (Evt.Notify).
	/// </summary>
	public static void Register(string name, object sender, D handler)
	{
		var key = new KeyValuePair<string, object>(name, sender);
		List<D> list;
		if (!senderHandlers.TryGetValue(key, out list))
			senderHandlers[key] = list = new List<D>();
		list.Add(handler);
	}

	public static void Unregister(string name, object sender, D handler)
	{
		List<D> list;
		if (senderHandlers.TryGetValue(new KeyValuePair<string, object>(name, sender), out list))
			list.Remove(handler);
	}

	internal static IEnumerable<D> Handlers(string name, object sender)
	{
		List<D> list;
		return senderHandlers.TryGetValue(new KeyValuePair<string, object>(name, sender), out list) ? Live(list) : new D[0];
	}

	/// <summary>
	/// The handlers in the order they registered. A handler unregistered while the event is being
	/// sent is skipped; one registered meanwhile waits for the next event.
	/// </summary>
	internal static IEnumerable<D> Handlers(string name)
	{
		List<D> list;
		return handlers.TryGetValue(name, out list) ? Live(list) : new D[0];
	}

	static IEnumerable<D> Live(List<D> list)
	{
		foreach (var handler in list.ToArray())
		{
			if (list.Contains(handler))
				yield return handler;
		}
	}
}

/// <summary>
/// Events without arguments, sent by name, with shortcuts to the typed events.
/// </summary>
public class Evt : EvtBase<EvtDelegate>
{
	public static void Dispatch(string name)
	{
		foreach (var handler in Handlers(name))
			handler();
	}

	public static void Register<T>(string name, EvtDelegate<T> handler) { EvtBase<EvtDelegate<T>>.Register(name, handler); }
	public static void Unregister<T>(string name, EvtDelegate<T> handler) { EvtBase<EvtDelegate<T>>.Unregister(name, handler); }
	public static void Register<R>(string name, QuerryDelegate<R> responder) { EvtBase<QuerryDelegate<R>>.Register(name, responder); }
	public static void Unregister<R>(string name, QuerryDelegate<R> responder) { EvtBase<QuerryDelegate<R>>.Unregister(name, responder); }
	public static void Register<T1, T2>(string name, EvtDelegate<T1, T2> handler) { EvtBase<EvtDelegate<T1, T2>>.Register(name, handler); }
	public static void Unregister<T1, T2>(string name, EvtDelegate<T1, T2> handler) { EvtBase<EvtDelegate<T1, T2>>.Unregister(name, handler); }

	/// <summary>
	/// Tells the handlers of name that take any object, and those registered for sender, that
	/// sender has changed.
	/// </summary>
	public static void Notify(string name, object sender)
	{
		Evt<object>.Dispatch(name, sender);
		foreach (var handler in Handlers(name, sender))
			handler();
	}
}

public class Evt<T> : EvtBase<EvtDelegate<T>>
{
	public static void Dispatch(string name, T arg)
	{
		foreach (var handler in Handlers(name))
			handler(arg);
	}
}

public class Evt<T1, T2> : EvtBase<EvtDelegate<T1, T2>>
{
	public static void Dispatch(string name, T1 arg1, T2 arg2)
	{
		foreach (var handler in Handlers(name))
			handler(arg1, arg2);
	}
}

public class Evt<T1, T2, T3> : EvtBase<EvtDelegate<T1, T2, T3>>
{
	public static void Dispatch(string name, T1 arg1, T2 arg2, T3 arg3)
	{
		foreach (var handler in Handlers(name))
			handler(arg1, arg2, arg3);
	}
}
