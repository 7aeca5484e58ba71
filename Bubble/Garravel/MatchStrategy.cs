/*
 * Two target height strategies, closest or closest bigger, with values 0 and 1.
 */
namespace Garravel
{
    public enum MatchStrategy
    {
        ClosestTargetHeight = 0,
        ClosestBiggerTargetHeight = 1,
    }
}
