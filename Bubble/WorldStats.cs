/// <summary>
/// Per-world counters of completed levels, overall and by star completeness.
/// </summary>
public class WorldStats
{
    public int completedLevelsWithAllRegularStars;
    public int completedLevelsWithAllStars;
    public int completedLevels;
}
