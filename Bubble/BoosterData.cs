/*
 * Holds a booster's amount, price, name and the level that unlocks it, all in obscured types, and
 * answers unlock and tutorial checks against that level.
 */
using CodeStage.AntiCheat.ObscuredTypes;

public class BoosterData
{
	public readonly ObscuredInt amount;
	public readonly ObscuredInt price;
	public ObscuredInt requiredPassLevel;
	public readonly string name;
	public readonly ObscuredBool causedByLevel;
	
	public BoosterData(int amount, int price, int unlockLevel, string name, bool causedByLevel)
	{
		this.amount = amount;
		this.price = price;
		this.name = name;
		this.causedByLevel = causedByLevel;
		
		requiredPassLevel = unlockLevel;
	}
	
	public bool IsUnlocked(int unlockedLevelNumber)
	{
		// The comparison is strict: with requiredPassLevel 5, an unlockedLevelNumber of 5 gives
		// false and 6 gives true.
		return ((int)requiredPassLevel < unlockedLevelNumber);
	}
	
	public bool ShouldShowTutorial(int levelNumber)
	{
		return ((int)requiredPassLevel == levelNumber);
	}
}
