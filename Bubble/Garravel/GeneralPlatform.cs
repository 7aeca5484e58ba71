namespace Garravel
{
	/// <summary>
	/// The platforms the game is built for.
	/// </summary>
	public enum GeneralPlatform
	{
		Standalone,
		Android,
		iOS,
	}

	public static class GeneralPlatformUtils
	{
		/// <summary>
		/// The platform of this build.
		/// </summary>
		public static GeneralPlatform GetActivePlatform()
		{
#if UNITY_ANDROID
			return GeneralPlatform.Android;
#elif UNITY_IPHONE
			return GeneralPlatform.iOS;
#else
			return GeneralPlatform.Standalone;
#endif
		}
	}
}
