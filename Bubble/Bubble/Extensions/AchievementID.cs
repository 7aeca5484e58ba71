namespace Bubble.Extensions
{
	/// <summary>
	/// The ids of the achievements the board awards.
	/// </summary>
	public enum AchievementID
	{
		Match_Combination_Any = 1,
		Match_Combination_All = 2,
	}
}
