/*
 * Extension that returns node sets, either with no input or from destroyed matches and paths.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bubble.Extensions
{
    public interface IGemConverter : IExtension
    {
        HashSet<Node> Convert();
        HashSet<Node> Convert(HashSet<Match> destroyed, List<Path> paths);
    }
}
