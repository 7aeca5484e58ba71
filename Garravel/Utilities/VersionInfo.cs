using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// The build's version, read from the VersionInfo asset in Resources.
	/// </summary>
	public static class VersionInfo
	{
		public const string DEFAULT_VERSION_INFO_RESOURCE = "VersionInfo";

		public static readonly char[] VERSION_NUMBER_SEPARATORS = new[] {'.'};

		/// <summary>
		/// Null when the build has no VersionInfo asset.
		/// </summary>
		public static VersionInfoSource GetDefaultVersionInfo()
		{
			return Resources.Load<VersionInfoSource>(DEFAULT_VERSION_INFO_RESOURCE);
		}
	}
}
