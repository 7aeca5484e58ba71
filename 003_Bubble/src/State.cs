using System;
using UnityEngine;

/// <summary>
/// One state of a StateMachine. Derived states do their work in OnEnter and undo it in OnExit.
/// </summary>
public class State
{
	public readonly string name;
	protected internal readonly StateMachine parent;

	/// <summary>
	/// Raised once a frame while the state is active.
	/// </summary>
	public event Action onUpdate;

	public bool IsActive { get; private set; }

	public State(StateMachine machine, string name)
	{
		this.parent = machine;
		this.name = name;
		machine.Add(this);
	}

	protected virtual void OnEnter()
	{
	}

	protected virtual void OnExit()
	{
	}

	internal void Enter()
	{
		Debug.Log("(Flow) " + name);
		IsActive = true;
		OnEnter();
	}

	internal void Exit()
	{
		IsActive = false;
		OnExit();
	}

	internal void Update()
	{
		if (onUpdate != null)
			onUpdate();
	}
}
