using System.Collections.Generic;

/// <summary>
/// Address and defaults of the game's backend.
/// </summary>
public static class BackendConstants
{
	public const string BACKEND_CONTROLLER_URL = "https://game-api.example/match3/api/";

	/// <summary>
	/// Signs a request with the characters of its "userId".
	/// </summary>
	public static readonly BaseCommandAuthScheme DEFAULT_SCHEME = new BaseCommandAuthScheme(
		new BaseCommandAuthSchemePart("userId", new int[] { 10, 8, 14 }, new int[] { 2, 0, 1 }));

	public static readonly Dictionary<string, string> DEFAULT_REQUEST_HEADERS = new Dictionary<string, string>
	{
		{ "Content-Type", "application/json" },
	};
}
