using System.Collections.Generic;

namespace Garravel
{
	/// <summary>
	/// One asset bundle of the metadata: where it comes from, the bundle it depends on (parent),
	/// the bundles that depend on it and the tree of its variants.
	/// </summary>
	public class AssetBundleInfo
	{
		public string bundleName;
		public bool buildIn;
		public bool keepInMemory;
		public bool downloadOnStart;
		public bool isNotified;
		public AssetBundleInfo parent;
		public readonly List<AssetBundleInfo> childs = new List<AssetBundleInfo>();
		public AssetBundleVariantsNode variantTree;

		public bool isCached { get; private set; }

		/// <summary>
		/// A change of the flag is to be told again.
		/// </summary>
		public void SetIsCached(bool value)
		{
			if (isCached != value)
			{
				isCached = value;
				isNotified = false;
			}
		}

		/// <summary>
		/// Walks the variant tree by the provider's value of each prefix, trying its fallback
		/// values in order when the value has no variant.
		/// </summary>
		public bool TryGetBestMatchingVariant(IAssetBundlePrefixesProvider prefixProvider, out string variantName, out int size)
		{
			variantName = null;
			size = 0;
			AssetBundleVariantsNode node = variantTree;
			while (node != null && node.prefixName != null)
			{
				AssetBundleVariantsNode next = null;
				if (prefixProvider != null && node.childs != null)
				{
					string value = prefixProvider.GetValueForPrefix(node.prefixName);
					if (value == null || !node.childs.TryGetValue(value, out next))
					{
						string[] fallbacks = prefixProvider.GetFallbackValuesForPrefix(node.prefixName);
						for (int i = 0; fallbacks != null && i < fallbacks.Length && next == null; i++)
						{
							node.childs.TryGetValue(fallbacks[i], out next);
						}
					}
				}
				node = next;
			}
			if (node == null || node.variantName == null)
				return false;
			variantName = node.variantName;
			size = node.variantSize;
			return true;
		}
	}

	/// <summary>
	/// A level of the variant tree: the prefix it chooses by, or, at a leaf, the variant's name
	/// and size.
	/// </summary>
	public class AssetBundleVariantsNode
	{
		public string prefixName;
		public Dictionary<string, AssetBundleVariantsNode> childs;
		public string variantName;
		public int variantSize;
	}
}
