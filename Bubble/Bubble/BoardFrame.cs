/*
 * Builds the visual frame around each area of the stage graph and the trail animations that run
 * along it. OnStageInit walks every area of the graph array and places corner pieces on the
 * lattice between cells. It then adds tiles and edge stripes stretched to meet those corners,
 * recording corner and stripe widgets in allWidgets. ComputeTrailPath chains those widgets into
 * closed outlines and prepares hidden particle objects with looping move actions. Each area's
 * frame widgets are then merged into a UIBatch and the source objects destroyed, while the diamond
 * star mode events start and tear down the trail actions.
 */
using UnityEngine;
using System.Collections.Generic;
using Garravel;

namespace Bubble
{
	public class BoardFrame : MonoBehaviour
	{
		//	Constants
		public const string lbo = "2", rbo = "3", ruo = "4", luo = "5";
		public const string lbi = "12", rbi = "13", rui = "14", lui = "15";
		public const string sb  = "bottom", st = "top", sl = "left", sr = "right";
		public const string eb  = "6" , et = "9" , el = "10", er = "8";
		
		public StageView stageView;
		public Transform offset;
		public GameObject container;
		public GameObject [] corners;
		public GameObject [] stripes;
		public GameObject main;
		public GameObject tile;

		public GameObject dspPrefab;
		public GameObject portalInPrefab;
		public GameObject portalOutPrefab;

		public float distance = 1f;
		/// <summary>
		/// Set once in OnStageInit from the first stripes[0] stripe that finds both neighbouring
		/// corners: that stripe's height plus the prefab's local y. It stays 0 if no such stripe is
		/// built.
		/// </summary>
		[System.NonSerialized]
		[HideInInspector]
		public float border = 0f;
		private bool borderSet = false;

		/// <summary>
		/// Graph array and current area rectangle read by HasNode and the decoration lookups; they
		/// are only meaningful during OnStageInit, which nulls arr when done.
		/// </summary>
		private GraphArray arr;
		private Vector4i rect;						//	x, y, w, h
		/// <summary>
		/// Corner pieces of the current area, indexed by lattice offset from rect (x - rect.x, y -
		/// rect.y); a cell holds a list only where pieces were created, otherwise null.
		/// </summary>
		private List<GameObject>[,] decorations;

		/// <summary>
		/// Trail objects mapped to their RepeatForever action and to the token captured when that
		/// action was given; the token is passed to Abort and compared before GiveBack.
		/// </summary>
		private Dictionary<GameObject, BaseAction> blinkActions = new Dictionary<GameObject, BaseAction>();
		private Dictionary<GameObject, ulong>	   blinkActionTokens = new Dictionary<GameObject, ulong>();

		/// <summary>
		/// Corner and stripe widgets gathered while building (tiles are not added);
		/// ComputeTrailPath consumes this set, and both sets are nulled at the end of OnStageInit.
		/// </summary>
		private HashSet<UIWidget> allWidgets		= new HashSet<UIWidget>();
		private HashSet<UIWidget> allWidgetsProcessed = new HashSet<UIWidget>();
		/// <summary>
		/// Per-area object lists indexed by area index; after OnStageInit each list holds only the
		/// kept portal objects and that area's batch object.
		/// </summary>
		private List<List<GameObject>> allObjectsByIndex = new List<List<GameObject>>();

		static private Dictionary<string, int> ahn;

		private enum Side {
			topLeft 	 = 1,
			topRight 	 = 2,
			bottomLeft 	 = 4,
			bottomRight  = 8,
			all			 = 15,
			nothing		 = 0,
		};

		/// <summary>
		/// Bit mask of which of the four cells around a lattice point hold nodes: 4 for (i-1, j-1),
		/// 8 for (i, j-1), 1 for (i-1, j), 2 for (i, j). For example nodes in both cells of row j
		/// give 1|2 = 3, which is c_6.
		/// </summary>
		private enum Corner {
			c_1 = 0, 
			c_2 = 1, 
			c_3 = 2, 
			c_4 = 8, 
			c_5 = 4, 
			c_6 = 3, 
			c_7 = 9, 
			c_8 = 5, 
			c_9 = 12, 
			c_10 = 10, 
			c_11 = 6, 
			c_12 = 14,
			c_13 = 13, 
			c_14 = 7, 
			c_15 = 11, 
			c_16 = 15,
		};

		private void Awake()
		{

		}
		/// <summary>
		/// The diamond star mode events drive the trail objects that ComputeTrailPath creates.
		/// </summary>
		protected  void OnEnable() 
		{
			EvtBase<EvtDelegate<bool>>.Register("enableDiamondStarMode",  new EvtDelegate<bool>(EnableDiamondStarMode));
			EvtBase<EvtDelegate<bool>>.Register("disableDiamondStarMode", new EvtDelegate<bool>(DisableDiamondStarMode));
		}
		protected  void OnDisable() 
		{
			EvtBase<EvtDelegate<bool>>.Unregister("enableDiamondStarMode",  new EvtDelegate<bool>(EnableDiamondStarMode));
			EvtBase<EvtDelegate<bool>>.Unregister("disableDiamondStarMode", new EvtDelegate<bool>(DisableDiamondStarMode));

			// Actions are given back only when their token still equals the one recorded at
			// creation; on a mismatch the action is skipped.
			foreach (var item in blinkActions)
			{
				if (blinkActionTokens[item.Key] == item.Value.token)
				{
					item.Value.GiveBack();
				}
			}
			blinkActions.Clear();
			blinkActionTokens.Clear();
		}
		private void OnDestroy()
		{
			// Aborts each remaining action with the token recorded for it, then empties both maps.
			foreach (var item in blinkActions)
			{
				BaseAction action = item.Value;
				if (action != null)
				{
					action.Abort(blinkActionTokens[item.Key]);
				}
			}
			blinkActions.Clear();
			blinkActionTokens.Clear();
		}

		private void EnableDecorationObjects(int index) 
		{
			SetActiveDecorationObjects(index, true);
		}
		private void DisableDecorationObjects(int index) 
		{
			SetActiveDecorationObjects(index, false);
		}
		/// <summary>
		/// Toggles each surviving object of one area; destroyed entries test false and are skipped.
		/// The index must already exist in allObjectsByIndex, which OnStageInit fills.
		/// </summary>
		private void SetActiveDecorationObjects(int index, bool enable) 
		{
			List<GameObject> list = allObjectsByIndex[index];
			for (int i = 0, n = list.Count; i < n; i++) 
			{
				GameObject obj = list[i];
				if (obj) 
				{
					obj.SetActive(enable);
				}
			}
		}

		private void OnStageInit()
		{
			arr = stageView.graph.array;
			// Remembers the current area so it can be restored after Rewind and Next have walked
			// every area.
			int lastAreaIndex = arr.currentAreaIndex;

			arr.Rewind();
			do {
				// Grows allObjectsByIndex so the current area index is valid: with 0 lists and
				// area index 2, i = 3 and three lists are added; when enough exist i is 0 or less
				// and nothing is added.
				for (int i = arr.currentAreaIndex - allObjectsByIndex.Count + 1, c = 0; c < i; c++) 
				{
					allObjectsByIndex.Add(new List<GameObject>());
				}
				List<GameObject> myObjects = allObjectsByIndex[arr.currentAreaIndex];
				rect = arr.currentArea;
				// The lattice is one larger than the tile range in each direction, since tile
				// columns run rect.x..rect.x+rect.z inclusive and each tile touches lattice points
				// i and i+1.
				decorations = new List<GameObject>[rect.z + 2, rect.w + 2];


				// creates stripes and corners (only corners!)
				List<GameObject> partObjects = new List<GameObject>(2);
				// Lattice point (i, j) is the shared corner of cells (i-1, j-1), (i, j-1), (i-1,
				// j) and (i, j); the Corner bits record which of them count as nodes.
				for (int i = rect.x; i <= rect.x + rect.z + 1; i++) 
				{
					for (int j = rect.y; j <= rect.y + rect.w + 1; j++) 
					{
						Corner variant = Corner.c_1;
						if (HasNode(new Vector2i(i - 1, j - 1))) {
							variant |= Corner.c_5;
						}
						if (HasNode(new Vector2i(i, j - 1))) {
							variant |= Corner.c_4;
						}
						if (HasNode(new Vector2i(i - 1, j))) {
							variant |= Corner.c_2;
						}					
						if (HasNode(new Vector2i(i, j))) {
							variant |= Corner.c_3;
						}
						partObjects.Clear();
						// Points with no neighbouring node or with all four get no piece, and the
						// two diagonal variants c_7 and c_11 get two pieces each; which corners
						// entry fits each variant is defined only by this table.
						switch (variant) {
							case Corner.c_1: {
								break;
							}
							case Corner.c_2: {
								partObjects.Add(corners[1]);
								break;
							}
							case Corner.c_3: {
								partObjects.Add(corners[2]);
								break;
							}
							case Corner.c_4: {
								partObjects.Add(corners[3]);
								break;
							}
							case Corner.c_5: {
								partObjects.Add(corners[4]);
								break;
							}
							case Corner.c_6: {
								partObjects.Add(corners[5]);
								break;
							}
							case Corner.c_7: {
								partObjects.Add(corners[12]);
								partObjects.Add(corners[14]);
								break;
							}
							case Corner.c_8: {
								partObjects.Add(corners[7]);
								break;
							}
							case Corner.c_9: {
								partObjects.Add(corners[8]);
								break;
							}
							case Corner.c_10: {
								partObjects.Add(corners[9]);
								break;
							}
							case Corner.c_11: {
								partObjects.Add(corners[11]);
								partObjects.Add(corners[13]);
								break;
							}
							case Corner.c_12: {
								partObjects.Add(corners[11]);
								break;
							}
							case Corner.c_13: {
								partObjects.Add(corners[12]);
								break;
							}
							case Corner.c_14: {
								partObjects.Add(corners[13]);
								break;
							}
							case Corner.c_15: {
								partObjects.Add(corners[14]);
								break;
							}
							case Corner.c_16: {
								break;
							}
						} 
						// Only points that got pieces receive a decorations list, so every stored
						// list is non-empty and the decoration lookups can read list[0].
						if (partObjects.Count > 0) {
							List<GameObject> container = new List<GameObject>();
							decorations[i - rect.x, j - rect.y] = container;

							foreach (GameObject objPrefab in partObjects) 
							{
								GameObject gObj = objPrefab.InstantiateWithParent(this.container);
								myObjects.Add(gObj);
								// The piece sits at the lattice point, half a tile left of and
								// below tile (i, j), plus the prefab's own offset scaled by
								// distance.
								gObj.transform.localPosition = objPrefab.transform.localPosition * distance + new Vector3(i - 0.5f, j - 0.5f, 0) * stageView.tileSize;

								container.Add(gObj);
							}
							foreach (GameObject gObj in container) 
							{
								UIWidget widget = gObj.GetComponent<UIWidget>();
								if (widget) {
									allWidgets.Add(widget);
								}
							}
						}
					}
				}


				// creates tiles and stripes
				for (int i = rect.x; i <= rect.x + rect.z; i++) 
				{
					// Tiles and stripes cover node cells only; a stripe goes on each side whose
					// neighbour fails HasNode, which includes portal and spawner cells as well as
					// cells outside the area.
					int prev_i = (i - 1);
					int next_i = (i + 1);
					for (int j = rect.y; j <= rect.y + rect.w; j++) 
					{
						int prev_j = (j - 1);
						int next_j = (j + 1);
						// create tile
						if (HasNode(new Vector2i(i, j))) 
						{
							UIWidget pTile = null;
							Node n = arr [i, j];

							// The main and tile prefabs alternate in a checkerboard by i + j
							// parity; each tile is placed on its node view's position.
							GameObject obj = ((i + j) % 2 == 0 ? main : tile).InstantiateWithParent(container);
							myObjects.Add(obj);
							pTile = obj.GetComponent<UIWidget>();
							pTile.transform.localPosition = stageView.GetNodeView(n).transform.localPosition;

							if (!HasNode(new Vector2i(i, next_j))) 
							{
								GameObject obj2 =  stripes [0].InstantiateWithParent(container);
								myObjects.Add(obj2);
								UIWidget t2Widget = obj2.GetComponent<UIWidget>();
								allWidgets.Add(t2Widget);

								UIWidget wa = GetRightDecoration (new Vector2i (i, next_j));
								UIWidget wb = GetLeftDecoration (new Vector2i (next_i, next_j));
								if (wa && wb) {
									// The stripe ends at each corner's inner edge, except that a
									// corner at minimum width, or an outer UISpriteFilledDouble,
									// counts as width 0 so the stripe reaches its centre. Halving
									// is integer: width 41 gives 20.
									int widthA = wa.width == wa.minWidth || (wa is UISpriteFilledDouble && WidgetIsOuter (wa)) ? 0 : wa.width;
									int widthB = wb.width == wb.minWidth || (wb is UISpriteFilledDouble && WidgetIsOuter (wb)) ? 0 : wb.width;

									// Example: wa at x 100 with width 40 gives border1 120, and wb
									// at x 200 with width 20 gives border2 190; the stripe is
									// centred at x 155 with width 70, and its y is the mean of the
									// two corners' y.
									int border1 = Mathf.RoundToInt (wa.transform.localPosition.x + widthA / 2);
									int border2 = Mathf.RoundToInt (wb.transform.localPosition.x - widthB / 2);

									Vector3 pos         = wa.transform.localPosition + wb.transform.localPosition;
									pos.x 				= border2 + border1;
									pos                 *= 0.5f;

									t2Widget.transform.localPosition = pos;
									t2Widget.width = border2 - border1;

									if (!borderSet) {
										borderSet = true;
										border    = t2Widget.height + stripes[0].transform.localPosition.y;
									}

									// A portal cell above fails HasNode, which is why this stripe
									// exists; if that portal node is edged with this node, a
									// portalIn marker is drawn one depth above the stripe.
									if (j < rect.y + rect.w) {
										Node otherNode = arr [i, j + 1];
										if (otherNode != null && otherNode.portal && otherNode.IsEdgedWith (n)) {
											UIWidget t = stageView.GetNodeView (otherNode).GetComponent<UIWidget> ();
											GameObject portalInInstance = portalInPrefab.InstantiateWithParent (container);
											UIWidget portalInWidget = portalInInstance.GetComponent<UIWidget>();
											myObjects.Add (portalInInstance); 
											portalInWidget.depth = t2Widget.depth + 1;
											Transform t3 = portalInWidget.transform;
											t3.localPosition = t.transform.localPosition;
											// Moves the marker down by half the portal view's
											// height less 4 units, toward that view's lower edge
											// next to the stripe.
											t3.localPosition += Vector3.down * t.height * 0.5F - Vector3.down * 4;
										}
									}
								}
							}
							if (!HasNode(new Vector2i(i, prev_j))) 
							{
								GameObject obj2 = stripes [1].InstantiateWithParent(container);
								myObjects.Add(obj2);
								UIWidget t2Widget = obj2.GetComponent<UIWidget>();
								allWidgets.Add(t2Widget);

								UIWidget wa = GetRightDecoration (new Vector2i (i, j));
								UIWidget wb = GetLeftDecoration (new Vector2i (next_i, j));

								if (wa && wb) {
									int widthA = wa.width == wa.minWidth || (wa is UISpriteFilledDouble && WidgetIsOuter (wa)) ? 0 : wa.width;
									int widthB = wb.width == wb.minWidth || (wb is UISpriteFilledDouble && WidgetIsOuter (wb)) ? 0 : wb.width;

									int border1 = Mathf.RoundToInt (wa.transform.localPosition.x + widthA / 2);
									int border2 = Mathf.RoundToInt (wb.transform.localPosition.x - widthB / 2);

									Vector3 pos         = wa.transform.localPosition + wb.transform.localPosition;
									pos.x 				= border2 + border1;
									pos                 *= 0.5f;

									t2Widget.transform.localPosition = pos;
									t2Widget.width = border2 - border1;

									// Mirror of the top case: a portal cell below that is edged
									// with this node gets a portalOut marker moved up toward that
									// view's upper edge.
									if (j > rect.y) {
										Node otherNode = arr [i, j - 1];
										if (otherNode != null && otherNode.portal && otherNode.IsEdgedWith (n)) {
											UIWidget t = stageView.GetNodeView (otherNode).GetComponent<UIWidget> ();
											GameObject portalOutInstance = portalOutPrefab.InstantiateWithParent (container);
											UIWidget portalOutWidget = portalOutInstance.GetComponent<UIWidget>();
											myObjects.Add (portalOutInstance); 
											portalOutWidget.depth = t2Widget.depth + 1;
											Transform t3 = portalOutWidget.transform;
											t3.localPosition = t.transform.localPosition;
											t3.localPosition += Vector3.up * t.height * 0.5F - Vector3.up * 4;
										}
									}
								}
							}
							if (!HasNode(new Vector2i(prev_i, j))) 
							{
								GameObject obj2 = stripes [2].InstantiateWithParent(container);
								myObjects.Add(obj2);
								UIWidget t2Widget = obj2.GetComponent<UIWidget>();
								allWidgets.Add(t2Widget);

								// Vertical stripes span from the piece with the greatest y at
								// lattice (i, j) to the piece with the smallest y at (i, j+1),
								// using the same edge rule as horizontal stripes.
								UIWidget wa = GetBottomDecoration (new Vector2i (i, j)).GetComponent<UIWidget> ();
								UIWidget wb = GetTopDecoration (new Vector2i (i, next_j)).GetComponent<UIWidget> ();

								int height1 = wa.height == wa.minHeight || (wa is UISpriteFilledDouble && WidgetIsOuter (wa)) ? 0 : wa.height;
								int height2 = wb.height == wb.minHeight || (wb is UISpriteFilledDouble && WidgetIsOuter (wb)) ? 0 : wb.height;

								int border1 = Mathf.RoundToInt (wa.transform.localPosition.y + (height1) / 2);
								int border2 = Mathf.RoundToInt (wb.transform.localPosition.y - (height2) / 2);


								Vector3 pos = wa.transform.localPosition + wb.transform.localPosition;
								pos.y = border2 + border1;
								pos *= 0.5f;

								t2Widget.transform.localPosition = pos;
								t2Widget.height = border2 - border1;
							}
							if (!HasNode(new Vector2i(next_i, j))) 
							{
								GameObject obj2 = stripes [3].InstantiateWithParent(container);
								myObjects.Add(obj2);
								UIWidget t2Widget = obj2.GetComponent<UIWidget>();
								allWidgets.Add(t2Widget);

								UIWidget wa = GetBottomDecoration (new Vector2i (next_i, j)).GetComponent<UIWidget> ();
								UIWidget wb = GetTopDecoration (new Vector2i (next_i, next_j)).GetComponent<UIWidget> ();

								int height1 = wa.height == wa.minHeight || (wa is UISpriteFilledDouble && WidgetIsOuter (wa)) ? 0 : wa.height;
								int height2 = wb.height == wb.minHeight || (wb is UISpriteFilledDouble && WidgetIsOuter (wb)) ? 0 : wb.height;

								int border1 = Mathf.RoundToInt (wa.transform.localPosition.y + (height1) / 2);
								int border2 = Mathf.RoundToInt (wb.transform.localPosition.y - (height2) / 2);

								Vector3 pos = wa.transform.localPosition + wb.transform.localPosition;
								pos.y = border2 + border1;
								pos *= 0.5f;

								t2Widget.transform.localPosition = pos;
								t2Widget.height = border2 - border1;
							}
						}
					}
				}
			} while (arr.Next());
			// Restores the area that was current before the walk; arr and decorations are then
			// dropped because HasNode and the decoration lookups only apply while building.
			arr.SetTo(lastAreaIndex);

			arr = null;
			decorations = null;

			// Must run before allWidgets is nulled below, since it consumes that set, and before
			// the source objects are destroyed, since it reads their positions.
			ComputeTrailPath();



			// Each area's widgets, except objects whose name contains "portal", are merged into
			// one UIBatch at z -3 and depth -20. The source objects are destroyed and the area
			// list is replaced by the portal objects plus the batch object.
			for (int ind = 0; ind < allObjectsByIndex.Count; ind++) 
			{
				List<GameObject> list = allObjectsByIndex[ind];
				List<GameObject> objectsToPersist = new List<GameObject>();
				GameObject batchObject = new GameObject("boardFrame " + ind);
				batchObject.transform.parent = container.transform;
				batchObject.transform.localScale = Vector3.one;
				batchObject.transform.localPosition = Vector3.zero;
				UIBatch batch = batchObject.AddComponent<UIBatch>();

				foreach (GameObject obj in list)
				{
					UIWidget widget = obj.GetComponent<UIWidget>();
					if (widget && !obj.name.Contains ("portal")) 
					{

						batch.AddWidget(widget);
					}
				}
				batch.Build();
				Vector3 v3 = batch.transform.localPosition; 
				v3.z = -3;
				batch.transform.localPosition = v3;
				batch.depth = -20;

				foreach (GameObject obj in list) {
					if (obj.name.Contains ("portal")) {
						objectsToPersist.Add (obj);
					} else {
						GameObject.Destroy(obj);
					}
				}
				list.Clear();
				objectsToPersist.Add(batch.gameObject);
				allObjectsByIndex[ind] = objectsToPersist;
			}

			allWidgets.Clear();
			allWidgetsProcessed.Clear();

			allWidgets			  = null;
			allWidgetsProcessed   = null;
		}

		private bool WidgetIsOuter(UIWidget widget) 
		{
			string name = widget.name;
			return name == lbo || name == rbo || name == ruo || name == luo;
		}
		private bool WidgetIsInner(UIWidget widget) 
		{
			string name = widget.name;
			return name == lbi || name == rbi || name == rui || name == lui;
		}

		/// <summary>
		/// Returns the widget of the piece with the greatest local x in the decorations cell at
		/// pos; pos must be a lattice point that received pieces.
		/// </summary>
		private UIWidget GetRightDecoration(Vector2i pos)
		{
			List<GameObject> list = decorations[pos.x - rect.x, pos.y - rect.y];
			GameObject go = list[0];
			for (int i = 1; i < list.Count; i++)
			{
				GameObject current = list[i];
				if (go.transform.localPosition.x < current.transform.localPosition.x)
				{
					go = current;
				}
			}
			return go ? go.GetComponent<UIWidget>() : null;
		}
		/// <summary>
		/// Same lookup as GetRightDecoration, choosing the piece with the smallest local x.
		/// </summary>
		private UIWidget GetLeftDecoration(Vector2i pos)
		{
			List<GameObject> list = decorations[pos.x - rect.x, pos.y - rect.y];
			GameObject go = list[0];
			for (int i = 1; i < list.Count; i++)
			{
				GameObject current = list[i];
				if (go.transform.localPosition.x > current.transform.localPosition.x)
				{
					go = current;
				}
			}
			return go ? go.GetComponent<UIWidget>() : null;
		}
		/// <summary>
		/// Returns the piece with the smallest local y at pos.
		/// </summary>
		private GameObject GetTopDecoration(Vector2i pos)
		{
			List<GameObject> list = decorations[pos.x - rect.x, pos.y - rect.y];
			GameObject go = list[0];
			for (int i = 1; i < list.Count; i++)
			{
				GameObject current = list[i];
				if (go.transform.localPosition.y > current.transform.localPosition.y)
				{
					go = current;
				}
			}
			return go;
		}
		/// <summary>
		/// Returns the piece with the greatest local y at pos.
		/// </summary>
		private GameObject GetBottomDecoration(Vector2i pos)
		{
			List<GameObject> list = decorations[pos.x - rect.x, pos.y - rect.y];
			GameObject go = list[0];
			for (int i = 1; i < list.Count; i++)
			{
				GameObject current = list[i];
				if (go.transform.localPosition.y < current.transform.localPosition.y)
				{
					go = current;
				}
			}
			return go;
		}

		/// <summary>
		/// True only for in-area cells holding a node that is neither a spawner nor a portal;
		/// out-of-area positions return false before arr is indexed.
		/// </summary>
		private bool HasNode(Vector2i pos)
		{
			return 
				pos.x >= rect.x && pos.x <= (rect.x + rect.z) &&
				pos.y >= rect.y && pos.y <= (rect.y + rect.w) && 
				arr[pos.x, pos.y] != null && !arr[pos.x, pos.y].spawner && !arr[pos.x, pos.y].portal;
		}
		
		/// <summary>
		/// Builds chains by taking an arbitrary widget and following PopNearestWidget until no
		/// neighbour lies within a tile; once fewer than 4 widgets remain, they are not chained.
		/// </summary>
		private void ComputeTrailPath()
		{
			float stepsPerSecond = 7;
			int componentsCount = 20;
			while (allWidgets.Count >= 4)
			{
				List<UIWidget> components = new List<UIWidget>();
				UIWidget processingWidget = System.Linq.Enumerable.First(allWidgets);
				allWidgets.Remove(processingWidget);

				UIWidget nearestWidget = processingWidget;
				do
				{
					components.Add(nearestWidget);
					nearestWidget = PopNearestWidget(nearestWidget);
				} while (nearestWidget != null);


				System.Collections.Generic.List<UnityEngine.Vector3> localCoordinates 
					= new System.Collections.Generic.List<UnityEngine.Vector3>(components.Count);
				foreach (UIWidget component in components)
				{
					// Each point is pushed 5 units in the direction given by its widget's name and
					// put at z -10.
					Vector3 trailPathOffsetForWidget = GetTrailPathOffsetForWidget(component);
					Vector3 localPosition = component.transform.localPosition + trailPathOffsetForWidget;
					localPosition.z = -10;
					localCoordinates.Add(localPosition);
				}

				// One trail object per 20 points, at least one: 45 points give 2 objects starting
				// at indices 0 and floor(45 * 1 / 2) = 22. Each uses the list rotated to start
				// there and closed by repeating its first point.
				int iterationsCount = System.Math.Max(1, localCoordinates.Count / componentsCount);
				for (int i = 0; i < iterationsCount; i++)
				{
					int index = Mathf.FloorToInt((float)localCoordinates.Count * i / (float)iterationsCount);
					System.Collections.Generic.List<UnityEngine.Vector3> curvePoints;
					if (index == 0)
					{
						curvePoints = new System.Collections.Generic.List<UnityEngine.Vector3>(localCoordinates);
					}
					else
					{
						curvePoints = new System.Collections.Generic.List<UnityEngine.Vector3>(localCoordinates.Count);
						curvePoints.AddRange(localCoordinates.GetRange(index, localCoordinates.Count - index));
						curvePoints.AddRange(localCoordinates.GetRange(0, index));
					}
					curvePoints.Add(curvePoints[0]);

					// Created inactive; EnableDiamondStarMode activates it and starts its action.
					GameObject go = dspPrefab.InstantiateWithParent(stageView.gemsContainer);
					go.SetActive(false);
					// The duration argument is the point count divided by 7, so a 46-point closed
					// path gives about 6.57.
					MoveLocalThroughPoints action = MoveLocalThroughPoints.Give(curvePoints.ToArray(), curvePoints.Count / stepsPerSecond);
					BaseAction repeat = RepeatForever.Give(action);
					blinkActions.Add(go, repeat);
					blinkActionTokens.Add(go, repeat.token);
				}
			}
		}

		/// <summary>
		/// Maps the constant names to unit directions scaled by trailStep 5; any other name gives a
		/// zero offset.
		/// </summary>
		private Vector3 GetTrailPathOffsetForWidget(UIWidget w)
		{
			float trailStep = 5;
			Vector3 result = Vector3.zero;
			switch (w.name)
			{
			case lbo: result = new Vector3(-1, -1, 0); break;
			case rbo: result = new Vector3( 1, -1, 0); break;
			case ruo: result = new Vector3( 1,  1, 0); break;
			case luo: result = new Vector3(-1,  1, 0); break;
				
			case lbi: result = new Vector3( 1,  1, 0); break;
			case rbi: result = new Vector3(-1,  1, 0); break;
			case rui: result = new Vector3(-1, -1, 0); break;
			case lui: result = new Vector3( 1, -1, 0); break;
				
			case sb:  result = new Vector3( 0, -1, 0); break;
			case st:  result = new Vector3( 0,  1, 0); break;
			case sl:  result = new Vector3(-1,  0, 0); break;
			case sr:  result = new Vector3( 1,  0, 0); break;

			case eb:  result = new Vector3( 0, -1, 0); break;
			case et:  result = new Vector3( 0,  1, 0); break;
			case el:  result = new Vector3(-1,  0, 0); break;
			case er:  result = new Vector3( 1,  0, 0); break;
			}
			return result * trailStep;
		}
		
		/// <summary>
		/// Activates each trail object, plays its particle system if it has one and starts its
		/// looping action on it.
		/// </summary>
		private void EnableDiamondStarMode(bool collectedBefore)
		{
			foreach (var item in blinkActions)
			{
				var obj    = item.Key;
				obj.SetActive(true);
				var ps		  = obj.GetComponent<ParticleSystem>();
				if (ps) 
				{
					ps.Play();
				}
				var action = item.Value;
				action.Start(obj);
			}
		}
		/// <summary>
		/// Aborts each action, stops particles and destroys the object through Delayed.Call with a
		/// delay of 2. The maps are then cleared, so a later enable finds no trail objects.
		/// </summary>
		private void DisableDiamondStarMode(bool collectedBefore)
		{
			foreach (var item in blinkActions)
			{
				var action    = item.Value;
				var animObject = item.Key;
					
				
				action.Abort(blinkActionTokens[animObject]);
				ParticleSystem s = animObject.GetComponent<ParticleSystem>();

				if (s) 
				{
					s.Stop();
				}
				Delayed.Call(2, () => { if (animObject) { GameObject.Destroy(animObject); }});
			}
			
			blinkActions.Clear();
			blinkActionTokens.Clear();
		}

		/// <summary>
		/// Returns the widget in allWidgets nearest to widget and removes it from allWidgets, or
		/// returns null when none lies within a tile. The first candidate is taken below tileSize,
		/// and later ones must be strictly nearer and no farther than tileSize. Pairs lbi/rui and
		/// rbi/lui are never linked in either order.
		/// </summary>
		private UIWidget PopNearestWidget(UIWidget widget)
		{
			Vector3 curPos = widget.transform.localPosition;
			UIWidget nearestWidget = null;
			float nearestDistance = float.MaxValue;
			foreach (UIWidget w in allWidgets) 
			{
				if (nearestWidget == null) 
				{
					float d = Vector3.Distance(w.transform.localPosition, curPos);
					if (d < stageView.tileSize)
					{
						if ((widget.name == lbi && w.name == rui) || (widget.name == rbi && w.name == lui) || 
							(widget.name == rui && w.name == lbi) || (widget.name == lui && w.name == rbi))
						{
							continue;
						}
						nearestWidget = w;
						nearestDistance = d;
					}
				} 
				else if (nearestWidget != w) 
				{
					float d = Vector3.Distance(w.transform.localPosition, curPos);
					if (d < nearestDistance && d <= stageView.tileSize) 
					{
						if ((widget.name == lbi && w.name == rui) || (widget.name == rbi && w.name == lui) || 
							(widget.name == rui && w.name == lbi) || (widget.name == lui && w.name == rbi))
						{
							continue;
						}
						nearestWidget = w;
						nearestDistance = d;
					}
				}
			}
			if (nearestWidget) 
			{
				allWidgetsProcessed.Add(nearestWidget);
				allWidgets.Remove(nearestWidget);
			}
			return nearestWidget;
		}

	}
}
