using System.Collections.Generic;

/// <summary>
/// Runs commands one at a time in the order they were added.
/// </summary>
public class CommandQueue
{
	private readonly Queue<Command> pending;
	private Command running;

	public CommandQueue(int capacity)
	{
		pending = new Queue<Command>(capacity);
	}

	public void AddAndExecute(Command command)
	{
		pending.Enqueue(command);
		if (running == null)
			ExecuteNext();
	}

	/// <summary>
	/// Cancels the running command and drops the waiting ones; none of them reports.
	/// </summary>
	public void CancelAll()
	{
		pending.Clear();
		Command command = running;
		running = null;
		if (command != null)
			command.Cancel();
	}

	private void ExecuteNext()
	{
		if (pending.Count == 0)
			return;

		running = pending.Dequeue();
		running.onCommandSuccess += OnCommandEnd;
		running.onCommandFail += OnCommandEnd;
		running.Execute();
	}

	private void OnCommandEnd(Command command)
	{
		if (command != running)
			return;

		running = null;
		ExecuteNext();
	}
}
