// Stand-in for the Heyzap ads SDK (incentivized video): no ad is ever available. A fetch reports "fetch_failed" and a show
// "failed" to the display listener, on a later frame as the SDK answers.
namespace Heyzap
{
	public static class HeyzapAds
	{
		public const int FLAG_NO_OPTIONS = 0;

		public static void Start(string publisherId, int options)
		{
		}
	}

	public static class HZIncentivizedAd
	{
		public delegate void AdDisplayListener(string state, string tag);

		private static AdDisplayListener listener;

		public static void SetDisplayListener(AdDisplayListener displayListener)
		{
			listener = displayListener;
		}

		public static bool IsAvailable()
		{
			return false;
		}

		public static void Fetch()
		{
			Tell("fetch_failed");
		}

		public static void Show()
		{
			Tell("failed");
		}

		private static void Tell(string state)
		{
			Loom.Current.Required();
			Loom.QueueOnMainThread(() => {
				if (listener != null) listener(state, "default");
			});
		}
	}
}
