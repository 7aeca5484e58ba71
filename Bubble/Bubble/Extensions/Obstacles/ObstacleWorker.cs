/*
 * A shared rule deciding whether a match may also take lives from obstacles on neighbouring nodes;
 * CrateWorker uses it.
 */
namespace Bubble.Extensions.Obstacles
{
    public static class ObstacleWorker
    {
        /// <summary>
        /// False when the match has dontDestroyMultiLayersByNeighbours set. Otherwise true for
        /// refill, swap and swap-special sources, or when the destroy type's name contains prism's.
        /// With a node given, its gem must not be dontAffectNeighbours, and the prism case also
        /// needs a gem. beforeDestroy reads the node's own gem instead of the match's destroyed
        /// one.
        /// </summary>
        public static bool DestroyNearCondition(Match match, Node node, bool beforeDestroy = false)
        {
            if (node != null)
            {
                Gem gem = beforeDestroy ? node.gem : match.GetGemDestroyed(node);
                // or destroyed gem
                return (gem == null || !gem.dontAffectNeighbours) && 
                    (
                        match.dontDestroyMultiLayersByNeighbours ? false : 
                        match.source == Match.DestroySource.refillMatch ||
                        match.source == Match.DestroySource.swapMatch ||
                        match.source == Match.DestroySource.swapSpecial ||
                        (match.destroyType.ToString().Contains(Match.DestroyType.prism.ToString()) && gem != null)
                    );
            }
            else return !match.dontDestroyMultiLayersByNeighbours && 
                (match.source == Match.DestroySource.refillMatch ||
                match.source == Match.DestroySource.swapMatch ||
                match.source == Match.DestroySource.swapSpecial ||
                match.destroyType.ToString().Contains(Match.DestroyType.prism.ToString()));
        }
    }
}
