/*
 * Result of loading player stats, which adds getPlayerStats to the Result status.
 */
namespace Com.Google.Android.Gms.Games.Stats
{
	public interface Stats_LoadPlayerStatsResult : Com.Google.Android.Gms.Common.Api.Result
	{
		
		PlayerStats getPlayerStats();
	}
}
