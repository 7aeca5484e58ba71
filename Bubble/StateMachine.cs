using System.Collections.Generic;
using Garravel;

/// <summary>
/// Runs one of its states at a time; the first state made for it is where Enter starts. While
/// entered, the active state gets onUpdate once a frame. The states share values stored here.
/// </summary>
public class StateMachine
{
	private readonly List<State> states = new List<State>();
	private readonly Dictionary<string, object> values = new Dictionary<string, object>();
	private State current;

	internal void Add(State state)
	{
		states.Add(state);
	}

	public void Enter()
	{
		if (current != null || states.Count == 0)
			return;

		var scheduler = Scheduler.Instance;
		if (scheduler)
			scheduler.Schedule(Update, 0.0f, Scheduler.REPEATS_INFINITELY, this);

		current = states[0];
		current.Enter();
	}

	public void Exit()
	{
		var scheduler = Scheduler.Instance;
		if (scheduler)
			scheduler.UnscheduleAllForTag(this);

		var state = current;
		current = null;
		if (state != null)
			state.Exit();
	}

	/// <summary>
	/// Leaves from (when it is the active state) and enters to; between the two the transition's
	/// own handlers run.
	/// </summary>
	internal void Switch(State from, State to, System.Action onSwitch)
	{
		if (current != from)
			return;

		current = to;
		from.Exit();
		if (onSwitch != null)
			onSwitch();
		to.Enter();
	}

	private void Update()
	{
		if (current != null)
			current.Update();
	}

	public void StoreValue(string key, object value)
	{
		values[key] = value;
	}

	/// <summary>
	/// The value stored under key, or default(T) when there is none.
	/// </summary>
	public T GetStruct<T>(string key) where T : struct
	{
		object value;
		return values.TryGetValue(key, out value) && value is T ? (T)value : default(T);
	}

	public void CleanValue(string key)
	{
		values.Remove(key);
	}
}
