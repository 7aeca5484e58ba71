/// <summary>
/// Holds integer achievement IDs, the list of all of them, leaderboard naming constants and a table
/// of twelve worlds, each row built from numeric arguments plus its own achievement and all-stars
/// achievement IDs. GetWorldInfoForLevel scans that table in order and returns the first world
/// whose lastLevel is at least the given level, falling back to the last world.
/// </summary>
public static class QuaravelConstants
{
	/// <summary>
	/// -1 lies outside the 115–161 range of the real IDs and is left out of ALL_ACHIVEMENTS.
	/// </summary>
	public	const int 	ACHIEVEMENT_NONE = -1;

	public	const int	ACHIEVEMENT_LEVEL = 115;
	public	const int 	ACHIEVEMENT_NEWBIE = 116;
	public	const int 	ACHIEVEMENT_FUN_PARK = 117;
	public	const int 	ACHIEVEMENT_ALICE_IN_WONDERLAND = 118;
	public	const int 	ACHIEVEMENT_PIRATE = 119;
	public	const int 	ACHIEVEMENT_AQUA_LAND = 120;
	public	const int 	ACHIEVEMENT_WILD_WEST = 121;
	public	const int 	ACHIEVEMENT_DINO_WORLD = 122;
	
	/// <summary>
	/// From here on, world IDs take the even numbers 150–160 and their all-stars IDs take the odd
	/// numbers 151–161 in between.
	/// </summary>
	public	const int 	ACHIEVEMENT_HAUNTED_FOREST = 150;
	public  const int   ACHIEVEMENT_HAUNTED_SPOOKY_SWAMP = 152;
	public  const int 	ACHIEVEMENT_WINTER_FIELDS = 154;
	public  const int 	ACHIEVEMENT_ICE_CASTLE = 156;
	public  const int 	ACHIEVEMENT_CLOUD_VALLEY = 158;
	public  const int 	ACHIEVEMENT_SKY_RIDE = 160;

	public	const int	ACHIEVEMENT_MR_FUN = 123;
	public	const int	ACHIEVEMENT_TASKS = 124;
	public	const int	ACHIEVEMENT_FRIEND_IN_NEED = 125;
	public	const int	ACHIEVEMENT_SUPPORTER = 126;
	public	const int	ACHIEVEMENT_GIVER = 127;
	public	const int	ACHIEVEMENT_COMBINER = 128;
	public	const int	ACHIEVEMENT_SCIENTIS = 129;
	public	const int	ACHIEVEMENT_NEVER_ALONE = 130;
	public	const int	ACHIEVEMENT_SOCIALBEE = 131;
	public	const int	ACHIEVEMENT_BEST_FRIEND = 132;
	public	const int	ACHIEVEMENT_COMMUNITY_SUPPORT = 133;
	public	const int	ACHIEVEMENT_BLING = 134;
	public	const int	ACHIEVEMENT_STAR_GAZER = 135;
	public	const int	ACHIEVEMENT_5_LEVELS_WITH_ALL_STARS = 136;
	public	const int	ACHIEVEMENT_25_LEVELS_WITH_ALL_STARS = 137;
	public	const int	ACHIEVEMENT_75_LEVELS_WITH_ALL_STARS = 138;
	
	public	const int	ACHIEVEMENT_FUN_PARK_ALL_STARS = 139;
	public	const int	ACHIEVEMENT_ALICE_IN_WONDERLAND_ALL_STARS = 140;
	public	const int	ACHIEVEMENT_PIRATE_ALL_STARS = 141;
	public	const int	ACHIEVEMENT_AQUA_LAND_ALL_STARS = 142;
	public	const int	ACHIEVEMENT_WILD_WEST_ALL_STARS = 143;
	public	const int	ACHIEVEMENT_DINO_WORLD_ALL_STARS = 144;

	public	const int	ACHIEVEMENT_HAUNTED_FOREST_ALL_STARS = 151;
	public	const int	ACHIEVEMENT_SPOOKY_SWAMP_ALL_STARS = 153;
	public	const int	ACHIEVEMENT_WINTER_FIELDS_ALL_STARS = 155;
	public	const int	ACHIEVEMENT_ICE_CASTLE_ALL_STARS = 157;
	public	const int	ACHIEVEMENT_CLOUD_VALLEY_ALL_STARS = 159;
	public	const int	ACHIEVEMENT_SKY_RIDE_ALL_STARS = 161;

	
	public	const int	ACHIEVEMENT_ALL_ORIGINAL_LEVELS_ALL_STARS = 145;
	public	const int	ACHIEVEMENT_DIAMOND_STAR = 146;
	public	const int	ACHIEVEMENT_50_DIAMOND_STARS = 147;
	public	const int	ACHIEVEMENT_DIAMOND_STARS_COLLECTOR = 148;
	public	const int	ACHIEVEMENT_FIRST_CHALLENGE_COMPLETED = 149;

	/// <summary>
	/// Lists each achievement constant except ACHIEVEMENT_NONE exactly once, 47 in all; the order
	/// is not numeric, since 149 comes before 146–148, and a new constant is included only if it is
	/// added here by hand.
	/// </summary>
	public static readonly int[]	ALL_ACHIVEMENTS = 
		new[] {
		ACHIEVEMENT_LEVEL, 
		ACHIEVEMENT_NEWBIE, 
		ACHIEVEMENT_FUN_PARK, 
		ACHIEVEMENT_ALICE_IN_WONDERLAND, 
		ACHIEVEMENT_PIRATE, 
		ACHIEVEMENT_AQUA_LAND, 
		ACHIEVEMENT_WILD_WEST, 
		ACHIEVEMENT_DINO_WORLD, 
		
		ACHIEVEMENT_HAUNTED_FOREST, 
		ACHIEVEMENT_HAUNTED_SPOOKY_SWAMP,
		ACHIEVEMENT_WINTER_FIELDS,
		ACHIEVEMENT_ICE_CASTLE,
		ACHIEVEMENT_CLOUD_VALLEY,
		ACHIEVEMENT_SKY_RIDE,
		
		ACHIEVEMENT_MR_FUN,
		ACHIEVEMENT_TASKS,
		ACHIEVEMENT_FRIEND_IN_NEED,
		ACHIEVEMENT_SUPPORTER,
		ACHIEVEMENT_GIVER,
		ACHIEVEMENT_COMBINER,
		ACHIEVEMENT_SCIENTIS,
		ACHIEVEMENT_NEVER_ALONE,
		ACHIEVEMENT_SOCIALBEE,
		ACHIEVEMENT_BEST_FRIEND,
		ACHIEVEMENT_COMMUNITY_SUPPORT,
		ACHIEVEMENT_BLING,
		ACHIEVEMENT_STAR_GAZER,
		ACHIEVEMENT_5_LEVELS_WITH_ALL_STARS,
		ACHIEVEMENT_25_LEVELS_WITH_ALL_STARS,
		ACHIEVEMENT_75_LEVELS_WITH_ALL_STARS,
		ACHIEVEMENT_FUN_PARK_ALL_STARS,
		ACHIEVEMENT_ALICE_IN_WONDERLAND_ALL_STARS,
		ACHIEVEMENT_PIRATE_ALL_STARS,
		ACHIEVEMENT_AQUA_LAND_ALL_STARS,
		ACHIEVEMENT_WILD_WEST_ALL_STARS,
		ACHIEVEMENT_DINO_WORLD_ALL_STARS,
		
		ACHIEVEMENT_HAUNTED_FOREST_ALL_STARS,
		ACHIEVEMENT_SPOOKY_SWAMP_ALL_STARS,
		ACHIEVEMENT_WINTER_FIELDS_ALL_STARS,
		ACHIEVEMENT_ICE_CASTLE_ALL_STARS,
		ACHIEVEMENT_CLOUD_VALLEY_ALL_STARS,
		ACHIEVEMENT_SKY_RIDE_ALL_STARS,
		
		ACHIEVEMENT_ALL_ORIGINAL_LEVELS_ALL_STARS,
		ACHIEVEMENT_FIRST_CHALLENGE_COMPLETED,
		ACHIEVEMENT_DIAMOND_STAR,
		ACHIEVEMENT_50_DIAMOND_STARS,
		ACHIEVEMENT_DIAMOND_STARS_COLLECTOR};
	
	
	public const string MAX_LEVEL_LEADEARDBOARD_NAME = "PlayerPosition";
	public const string LEADERBOARD_PREFIX = "level";
	/// <summary>
	/// 192 is also the final numeric argument of the last WORLDS row; the two literals are
	/// independent, so changing one leaves the other as it was.
	/// </summary>
	public const int LAST_LEVEL_NUMBER = 192;


	/// <summary>
	/// The third and fourth arguments climb in steps of sixteen, from 1 and 16 up to 177 and 192;
	/// GetWorldInfoForLevel depends on the rows staying in ascending lastLevel order.
	/// </summary>
	public static readonly WorldInfo[] WORLDS = 
		new[]{
		new WorldInfo(1,  1,   1,  16,  ACHIEVEMENT_FUN_PARK, 			ACHIEVEMENT_FUN_PARK_ALL_STARS),
		new WorldInfo(2,  2,   17, 32,  ACHIEVEMENT_ALICE_IN_WONDERLAND,ACHIEVEMENT_ALICE_IN_WONDERLAND_ALL_STARS),
		new WorldInfo(3,  3,   33, 48,  ACHIEVEMENT_PIRATE,				ACHIEVEMENT_PIRATE_ALL_STARS),
		new WorldInfo(4,  4,   49, 64,  ACHIEVEMENT_AQUA_LAND,			ACHIEVEMENT_AQUA_LAND_ALL_STARS),
		new WorldInfo(5,  5,   65, 80,  ACHIEVEMENT_WILD_WEST,			ACHIEVEMENT_WILD_WEST_ALL_STARS),
		new WorldInfo(6 , 6,   81, 96,  ACHIEVEMENT_DINO_WORLD,			ACHIEVEMENT_DINO_WORLD_ALL_STARS),
		new WorldInfo(7 , 7,   97, 112,  ACHIEVEMENT_HAUNTED_FOREST,		ACHIEVEMENT_HAUNTED_FOREST_ALL_STARS),
		new WorldInfo(8 , 8,   113,128,  ACHIEVEMENT_HAUNTED_SPOOKY_SWAMP,ACHIEVEMENT_SPOOKY_SWAMP_ALL_STARS),
	    new WorldInfo(9 , 9,   129,144,  ACHIEVEMENT_WINTER_FIELDS,		ACHIEVEMENT_WINTER_FIELDS_ALL_STARS),
		new WorldInfo(10, 10,  145, 160, ACHIEVEMENT_ICE_CASTLE,			ACHIEVEMENT_ICE_CASTLE_ALL_STARS),
		new WorldInfo(11, 11,  161, 176, ACHIEVEMENT_CLOUD_VALLEY,			ACHIEVEMENT_CLOUD_VALLEY_ALL_STARS),
		new WorldInfo(12, 12,  177, 192, ACHIEVEMENT_SKY_RIDE,			ACHIEVEMENT_SKY_RIDE_ALL_STARS)};
	
	public static WorldInfo GetWorldInfoForLevel(int levelNumber)
	{
		// Level 0 or any negative number returns the first row, because every lastLevel is at
		// least that large.
		for (int i = 0; i < WORLDS.Length; i++)
		{
			var worldInfo = WORLDS[i];
			if (levelNumber <= worldInfo.lastLevel)
			{
				return worldInfo;
			}
		}
		
		// A level above every row's lastLevel falls through to the last row instead of returning
		// null.
		return WORLDS[WORLDS.Length - 1];
	}
}
