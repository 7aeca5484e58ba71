// Stand-in for the NGUI UI library: EventDelegate, the handler lists of buttons, inputs, toggles and tweens.
using System.Collections.Generic;

public class EventDelegate {
	public delegate void Callback();

	readonly Callback callback;
	/// <summary>A one-shot handler leaves its list when it runs.</summary>
	public bool oneShot;

	public EventDelegate(Callback call) { callback = call; }

	public void Execute() { if (callback != null) callback(); }

	/// <summary>Adds the callback unless the list holds it already; returns its entry.</summary>
	public static EventDelegate Add(List<EventDelegate> list, Callback callback) { return Add(list, callback, false); }
	public static EventDelegate Add(List<EventDelegate> list, Callback callback, bool oneShot) {
		foreach (var d in list) {
			if (d.callback == callback) return d;
		}
		var entry = new EventDelegate(callback) { oneShot = oneShot };
		list.Add(entry);
		return entry;
	}

	public static bool Remove(List<EventDelegate> list, Callback callback) {
		return list != null && list.RemoveAll(d => d.callback == callback) > 0;
	}

	/// <summary>Runs the handlers in the list when it starts; one removed by an earlier handler is skipped.</summary>
	public static void Execute(List<EventDelegate> list) {
		if (list == null) return;
		foreach (var d in list.ToArray()) {
			int index = list.IndexOf(d);
			if (index < 0) continue;
			if (d.oneShot) list.RemoveAt(index);
			d.Execute();
		}
	}
}
