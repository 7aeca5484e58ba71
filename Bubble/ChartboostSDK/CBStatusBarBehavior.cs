/*
 * Three status bar treatments: ignore, respect buttons, or respect.
 */
namespace ChartboostSDK {
public enum CBStatusBarBehavior
{
		Ignore,
		RespectButtons,
		Respect
	}
}
