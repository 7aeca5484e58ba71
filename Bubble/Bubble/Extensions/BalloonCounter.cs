/*
 * Counts gems that are marked as destroyed while the extension is active, and answers the count
 * through the query event named by getCounter. OnEnter registers both handlers and OnExit removes
 * them. The counter is never reset, so it keeps adding up across enter and exit cycles of the same
 * instance.
 */
namespace Bubble.Extensions
{
	public class BalloonCounter : BubbleObjectBase, IExtension
	{
		public readonly static string getCounter = "BalloonCounter.getCounter";

		public BalloonCounter()
		{
		}

		#region # PROPERTIES #

		public int counter
		{
			get;
			private set;
		}

		#endregion
		#region # METHODS #

		private int GetCounter()
		{
			return counter;
		}
		#endregion
		#region IExtension

		public void OnEnter()
		{
			EvIntBase<EvIntDelegate<object>>.Register(NodeObject<Gem>.markAsDestroyedEvent, OnMarkNodeObjectAsDestroyed);
			EvtBase<QuerryDelegate<int>>.Register(getCounter, GetCounter);
		}

		public void OnExit()
		{
			EvtBase<QuerryDelegate<int>>.Unregister(getCounter, GetCounter);
			EvIntBase<EvIntDelegate<object>>.Unregister(NodeObject<Gem>.markAsDestroyedEvent, OnMarkNodeObjectAsDestroyed);
		}

		void OnMarkNodeObjectAsDestroyed(object obj)
		{
			// Objects of other types that are marked as destroyed are not counted.
			if (obj is Gem)
				counter++;
		}
		#endregion
	}
}
