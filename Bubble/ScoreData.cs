/*
 * Holds the points each board element or event is worth, read once from a configuration
 * dictionary. Every field is filled in the constructor from a key spelled like the field itself
 * and is readonly afterwards, so a new score table needs a new instance.
 */
using System.Collections;
using CodeStage.AntiCheat.ObscuredTypes;
using Garravel;

public class ScoreData
{
	public readonly ObscuredInt balloon;
	public readonly ObscuredInt lineDestroyer;
	public readonly ObscuredInt bomb;
	public readonly ObscuredInt prism;
	public readonly ObscuredInt anyObstacle;
	public readonly ObscuredInt mine;
	public readonly ObscuredInt fish;
	public readonly ObscuredInt freeBunny;
	public readonly ObscuredInt lollon;
	public readonly ObscuredInt line_frenzy;
	public readonly ObscuredInt bomb_frenzy;
	public readonly ObscuredInt fish_frenzy;

	public ScoreData(IDictionary score)
	{
		// Each lookup passes 1 as the third argument of DataUtils.SafeGetInt; the key strings must
		// match the configuration exactly, including the underscored frenzy keys.
		balloon = DataUtils.SafeGetInt(score, "balloon", 1);
		lineDestroyer = DataUtils.SafeGetInt(score, "lineDestroyer", 1);
		bomb = DataUtils.SafeGetInt(score, "bomb", 1);
		prism = DataUtils.SafeGetInt(score, "prism", 1);
		anyObstacle = DataUtils.SafeGetInt(score, "anyObstacle", 1);
		mine = DataUtils.SafeGetInt(score, "mine", 1);
		fish = DataUtils.SafeGetInt(score, "fish", 1);
		lollon = DataUtils.SafeGetInt(score, "lollon", 1);
		freeBunny = DataUtils.SafeGetInt(score, "freeBunny", 1);
		line_frenzy = DataUtils.SafeGetInt(score, "line_frenzy", 1);
		bomb_frenzy = DataUtils.SafeGetInt(score, "bomb_frenzy", 1);
		fish_frenzy = DataUtils.SafeGetInt(score, "fish_frenzy", 1);
	}
}
