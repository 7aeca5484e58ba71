/// <summary>
/// Version of a game data description: the client API it is made for and the definition number.
/// </summary>
public class GameDataVersion
{
	public readonly int clientAPI;
	public readonly int definition;

	public GameDataVersion(int clientAPI, int definition, ulong timestamp)
	{
		this.clientAPI = clientAPI;
		this.definition = definition;
	}
}
