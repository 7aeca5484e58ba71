/*
 * Rebroadcasts every Result it observes as the "m3OnResult" event. Entering and leaving the
 * extension do nothing, so results are forwarded whenever OnResult is called.
 */
using Bubble;

namespace Bubble.Extensions
{
	public class ResultDeliver : BubbleObjectBase, IExtension, IResultObserver
	{
		public const string resultEvent		= "m3OnResult";

		#region ### CONSTRUCTORS ###
		public ResultDeliver()
		{

		}

		#endregion
		#region ### IResultObserver ###

		public void OnResult(Result result)
		{
			Evt<Result>.Dispatch(ResultDeliver.resultEvent, result);
		}

		#endregion
		#region ### EXTENSION ###

		public void OnEnter()
		{
		
		}

		public void OnExit()
		{
		}

		#endregion
	}
}
