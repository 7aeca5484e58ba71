/// <summary>
/// Two music kinds, MAP_MUSIC and GAME_MUSIC, valued 0 and 1.
/// </summary>
public enum MusicType
{
	MAP_MUSIC,
	GAME_MUSIC
}
