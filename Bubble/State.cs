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

	/// <summary>
	/// Raised as the state is entered (before its own OnEnter, which may leave it at once), and as it is left.
	/// </summary>
	public event Action onEnter, onExit;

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
		if (onEnter != null)
			onEnter();
		OnEnter();
	}

	internal void Exit()
	{
		IsActive = false;
		OnExit();
		if (onExit != null)
			onExit();
	}

	internal void Update()
	{
		if (onUpdate != null)
			onUpdate();
	}
}
