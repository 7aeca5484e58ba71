/*
 * Extension that takes a list of paths and returns the list to use instead.
 */
using System.Collections.Generic;

namespace Bubble.Extensions
{
	public interface IRefillFilter : IExtension
	{
		List<Path> FilterPaths(List<Path> paths);
	}
}
