using System;

/// <summary>
/// A move between two states of one machine.
/// </summary>
public class Transition
{
	private readonly State from;
	private readonly State to;

	/// <summary>
	/// Raised on Perform after from is left and before to is entered.
	/// </summary>
	public event Action onTransition;

	public Transition(State from, State to)
	{
		this.from = from;
		this.to = to;
	}

	/// <summary>
	/// Does nothing unless from is the active state.
	/// </summary>
	public void Perform()
	{
		from.parent.Switch(from, to, onTransition);
	}
}
