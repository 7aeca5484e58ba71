/// <summary>
/// Version of a game data description: the client API it is made for and the definition number,
/// with the server time (ms) at which it was reported, 0 when not known.
/// </summary>
public class GameDataVersion
{
	public readonly int clientAPI;
	public readonly int definition;
	public readonly ulong timestamp;

	public GameDataVersion(int clientAPI, int definition, ulong timestamp)
	{
		this.clientAPI = clientAPI;
		this.definition = definition;
		this.timestamp = timestamp;
	}
}
