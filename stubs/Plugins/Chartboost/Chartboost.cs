// Stand-in for the Chartboost ads SDK: no ad is ever available. Caching or showing an interstitial fails to load
// (on a later frame, as the SDK answers), and nothing is displayed.
using System;

namespace ChartboostSDK
{
	public class CBLocation
	{
		public static readonly CBLocation Default = new CBLocation("Default");

		private readonly string name;

		private CBLocation(string name)
		{
			this.name = name;
		}

		public override string ToString()
		{
			return name;
		}
	}

	public enum CBImpressionError
	{
		NoAdFound,
	}

	public static class Chartboost
	{
		public static Func<CBLocation, bool> shouldDisplayInterstitial;
		public static Func<CBLocation, bool> shouldDisplayMoreApps;
		public static Func<CBLocation, bool> shouldDisplayRewardedVideo;
		public static Action<CBLocation> didDisplayInterstitial;
		public static Action<CBLocation> didDisplayMoreApps;
		public static Action<CBLocation> didDisplayRewardedVideo;
		public static Action<CBLocation> didDismissInterstitial;
		public static Action<CBLocation> didDismissMoreApps;
		public static Action<CBLocation> didDismissRewardedVideo;
		public static Action<CBLocation, CBImpressionError> didFailToLoadInterstitial;
		public static Action<CBLocation, CBImpressionError> didFailToLoadMoreApps;
		public static Action<CBLocation, CBImpressionError> didFailToLoadRewardedVideo;

		public static void setAutoCacheAds(bool autoCacheAds)
		{
		}

		public static bool hasInterstitial(CBLocation location)
		{
			return false;
		}

		public static void cacheInterstitial(CBLocation location)
		{
			NoInterstitial(location);
		}

		public static void showInterstitial(CBLocation location)
		{
			NoInterstitial(location);
		}

		private static void NoInterstitial(CBLocation location)
		{
			Loom.Current.Required();
			Loom.QueueOnMainThread(() => {
				var failed = didFailToLoadInterstitial;
				if (failed != null) failed(location, CBImpressionError.NoAdFound);
			});
		}
	}
}
