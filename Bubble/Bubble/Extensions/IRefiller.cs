/*
 * Extension whose Refill returns a list of paths.
 */
using System.Collections.Generic;

namespace Bubble.Extensions
{
	public interface IRefiller : IExtension
	{
		List<Path> Refill();
	}
}
