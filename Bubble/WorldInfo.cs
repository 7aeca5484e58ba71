/// <summary>
/// Holds one world's fixed description: its number, theme, level range and two achievement numbers.
/// levelsCount counts the range inclusively in either order, so first 21 and last 40 give 20, and
/// so do first 40 and last 21.
/// </summary>
public class WorldInfo
{
    public readonly int number;
    public readonly int themeNumber;
    public readonly int firstLevel;
    public readonly int lastLevel;
    public readonly int allLevelsCompletedAchivement;
    public readonly int allLevelsWithAllStarsAchievemnt;

    public WorldInfo(int number, int themeNumber, int first, int last, int allLevelsCompletedAchivement, int allLevelsWithAllStarsAchievemnt)
    {
        this.number = number;
        this.themeNumber = themeNumber;
        this.firstLevel = first;
        this.lastLevel = last;
        this.allLevelsCompletedAchivement = allLevelsCompletedAchivement;
        this.allLevelsWithAllStarsAchievemnt = allLevelsWithAllStarsAchievemnt;
    }

    public int levelsCount
    {
        get
        {
            return (lastLevel > firstLevel ? lastLevel - firstLevel : firstLevel - lastLevel) + 1;
        }
    }
}
