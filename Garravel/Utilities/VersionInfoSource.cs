using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// Bundle identifier, version text, version code and source revision of a build.
	/// </summary>
	public class VersionInfoSource : ScriptableObject
	{
		public string bundleIdentifier;
		public string version;
		public int versionCode;
		public string revision;

		public int GetVersionCode()
		{
			return versionCode;
		}

		/// <summary>
		/// The version followed by the revision, e.g. "1.4.2 (r1234)".
		/// </summary>
		public string GetVersionText()
		{
			return string.IsNullOrEmpty(revision) ? version : string.Format("{0} ({1})", version, revision);
		}
	}
}
