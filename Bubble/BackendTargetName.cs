/// <summary>
/// Platform whose game data the backend serves.
/// </summary>
public enum BackendTargetName
{
	Android,
}

public static class BackendTargetNameExtensions
{
	/// <summary>
	/// Appended to resource file names, e.g. "score_android_12_65.json".
	/// </summary>
	public static string ToPostfix(this BackendTargetName target)
	{
		return "_" + target.ToString().ToLowerInvariant();
	}

	/// <summary>
	/// Appended to the version keys of backend replies, e.g. "clientAndroid" and "defAndroid".
	/// </summary>
	public static string ToPrefix(this BackendTargetName target)
	{
		return target.ToString();
	}
}
