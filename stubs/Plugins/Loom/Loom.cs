// Stand-in for Loom (the Unity main-thread dispatcher script): actions queued from any thread run in the next Update.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Loom : MonoBehaviour
{
	private static Loom current;
	private static readonly List<Action> queued = new List<Action>();
	private readonly List<Action> running = new List<Action>();

	/// <summary>
	/// The loom of the scene, made on first use (from the main thread).
	/// </summary>
	public static Loom Current
	{
		get
		{
			if (current == null)
				current = new GameObject("Loom").AddComponent<Loom>();
			return current;
		}
	}

	/// <summary>
	/// Only makes sure Current exists.
	/// </summary>
	public void Required()
	{
	}

	public static void QueueOnMainThread(Action action)
	{
		lock (queued)
			queued.Add(action);
	}

	void Update()
	{
		lock (queued)
		{
			running.AddRange(queued);
			queued.Clear();
		}
		foreach (var action in running)
			action();
		running.Clear();
	}
}
