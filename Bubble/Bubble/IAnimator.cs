using System.Collections.Generic;

namespace Bubble
{
	/// <summary>
	/// Plays the result actions of one type on the stage. It takes the actions it plays out of the
	/// list and calls onFinish when they have been played.
	/// </summary>
	public interface IAnimator
	{
		void Animate(List<Result.ResultAction> actions, EvtDelegate<int> onFinish);
	}
}
