/*
 * Unity component with no logic of its own: it only holds four inspector-set references, each
 * marked NotEmptyReference.
 */
using Garravel;
using UnityEngine;

namespace GameMap
{
	public class MapPositionKeeper : MonoBehaviour
	{
		[NotEmptyReference]
		public MapViewManager dynamicBackgroundLoader;
		[NotEmptyReference]
		public MapManager mapManager;
		[NotEmptyReference]
		public UIScrollView scrollView;
		[NotEmptyReference]
		public ScaleManager scaleManager;
	}
}
