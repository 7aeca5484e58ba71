using System;
using Garravel;

/// <summary>
/// One asynchronous job: Execute starts it, and it ends once, either reporting success or failure
/// and then cleaning up, or cancelled without a report.
/// </summary>
public abstract class Command
{
	public event Action<Command> onCommandSuccess;
	public event Action<Command> onCommandFail;

	public abstract void Execute();

	public virtual void Cancel()
	{
		Cleanup();
	}

	/// <summary>
	/// Drops the listeners, so nothing is reported after the command has ended.
	/// </summary>
	protected virtual void Cleanup()
	{
		onCommandSuccess = null;
		onCommandFail = null;
	}

	protected void NotifyCommandSuccessAndCleanup()
	{
		DataUtils.SafeCall(onCommandSuccess, this);
		Cleanup();
	}

	protected virtual void NotifyCommandFailAndCleanup()
	{
		DataUtils.SafeCall(onCommandFail, this);
		Cleanup();
	}
}
