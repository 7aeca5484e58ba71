/*
 * Estimates times as floats: from a gem's flash until all destroys finish, the total destroy time,
 * and the time for paths; unlike the extensions, it does not inherit IExtension.
 */
using System.Collections;
using System.Collections.Generic;

namespace Bubble.Extensions
{
	public interface ITimeEstimator
	{
		float TimeFromFlashToAllDestroysFinish( ICollection<Match> destroyed, Gem gem );
		float TotalDestroyTime( ICollection<Match> destoryed );
		float EstimatePaths( ICollection<Path> path);
	}
}
