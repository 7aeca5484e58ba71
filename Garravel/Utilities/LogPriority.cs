namespace Garravel
{
	/// <summary>
	/// How important a game log entry is; written to the log file as its number.
	/// </summary>
	public enum LogPriority
	{
		Verbose,
		Info,
		Warning,
		Error,
		Exception
	}
}
