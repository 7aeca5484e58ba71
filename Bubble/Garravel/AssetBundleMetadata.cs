/*
 * Serializable record holding a bundle's name, file name format and required bundle names.
 */
using System;

namespace Garravel
{
	[Serializable]
	public class AssetBundleMetadata
	{
		public string bundleName;
		public string fileNameFormat;
		public string[] requiredAssetBundles;
	}
}
