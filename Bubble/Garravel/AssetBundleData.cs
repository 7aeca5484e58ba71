using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// Names the asset bundle the other components of its object load from.
	/// </summary>
	public class AssetBundleData : MonoBehaviour
	{
		public string assetBundleName;
	}
}
