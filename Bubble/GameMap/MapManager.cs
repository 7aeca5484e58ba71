/*
 * Runs the level-select map. It collects level and gate control points from their containers,
 * ranks every point by height to set its draw depth, and builds one ControlPointInfo per level. A
 * level item is only instantiated while its point is inside the scroll view's clip area or an
 * animation needs it to stay. It plays the unlock, star, diamond-star and granted-HC flight
 * animations, counting them in starsAnimationsInProgressCount and raising events when they end. It
 * also tracks which map fragments and worlds are downloaded, reveals loading clouds per world, and
 * drives the download notification with its progress bar, error state and resume popups.
 */
namespace GameMap {
	using UnityEngine;
	using Garravel;
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// Awake stores the one tracked instance in the static instance field and OnDestroy clears it;
	/// Static.LevelControlPoint reads it. Initialize is lazy and is called by the public getters as
	/// well as Awake, so lookups work even before Awake has run.
	/// </summary>
	public class MapManager : MonoBehaviour {

		// Прототипы
		// ---------------------------------------------------------------------
		[NotEmptyReference]
		public GameObject hud;

		/// <summary>
		/// Each direct child is one level control point. Initialize sorts the children by name
		/// using ordinal comparison, and level N is the N-th name in that order. Ordinal order puts
		/// "10" before "9", so names must sort correctly as plain strings.
		/// </summary>
		[NotEmptyReference]
		public Transform levelControlPointsContainer;

		/// <summary>
		/// Each direct child is one gate. Gates are sorted by name with the same ordinal rule as
		/// levels, so gate N is the N-th name in that order.
		/// </summary>
		[NotEmptyReference]
		public Transform gateControlPointsContainer;

		[NotEmptyReference]
		public GameObject levelLockedPrefab;

		[NotEmptyReference]
		public GameObject levelUnlockedPrefab;

		[NotEmptyReference]
		public GameObject levelCompletedPrefab;

		[NotEmptyReference]
		public GameObject gateLockedPrefab;

		[NotEmptyReference]
		public GameObject gateUnlockedPrefab;

		[NotEmptyReference]
		public MapViewManager mapViewManager;

		[NotEmptyReference]
		public GameObject touchLocker;

		[NotEmptyReference]
		public GameObject flash;

		[NotEmptyReference]
		public Transform facepileContainers;

		/// <summary>
		/// The HC and diamond stars are reparented under this transform and flown to its local
		/// origin, Vector3.zero. They are also moved to its layer.
		/// </summary>
		[NotEmptyReference]
		public Transform grantedHCAnimationTarget;

		/// <summary>
		/// Takes part in the height-based depth ranking together with the level and gate points, so
		/// items are layered around it correctly.
		/// </summary>
		[NotEmptyReference]
		public Transform endOfRoadSign;

		public UnityEditorSpacer loadingWorldsNotification;

		/// <summary>
		/// Its localPosition is set to the notification target position. Cloud bounds for that
		/// position are measured in the space of its parent.
		/// </summary>
		[NotEmptyReference]
		public Transform loadingWorldsAnchor;

		[NotEmptyReference]
		public GameObject loadingWorldsContainer;

		/// <summary>
		/// Its fillAmount receives the raw download progress reported by the remote content
		/// manager.
		/// </summary>
		[NotEmptyReference]
		public UISprite loadingWorldsProgress;

		[NotEmptyReference]
		public GameObject loadingWorldsStateNormal;

		[NotEmptyReference]
		public GameObject loadingWorldsStateError;

		[NotEmptyReference]
		public UIButton loadingWorldsResumeButton;

		[NotEmptyReference]
		public GameObject loadingWorldsCompletedNotification;

		[NotEmptyReference]
		public UILabel loadingWorldsErrorLabel;


		/// <summary> Показывать области занятые мирами </summary>
		public bool worldsBoundaryPreview = false;
		public bool roundBoundaryPosition = false;
		public Vector3 roundBoundaryPositionTo = new Vector3(1.0f, 1.0f, 1.0f);

		/// <summary> Границы миров в локальном пространстве <see cref="levelControlPointsContainer"/> </summary>
		public Bounds[] worldsBoundary;

		/// <summary> 
		/// Показывать облака мира с этим индексом.
		/// </summary>
		public int previewWorldCloudsWorldIndex;

		/// <summary>
		/// OnVisibleMapFragmentChanged uses this to widen the visible rectangle, so a level item
		/// whose point lies just outside the clip area but whose body reaches into it is still
		/// instantiated.
		/// </summary>
		public Bounds levelPrefabBounds;

		[NotEmptyReference]
		public MapCloudsManager worldClouds;

		[NotEmptyReference]
		public MapCloudsManager loadingClouds;

		// ---------------------------------------------------------------------
		// ---------------------------------------------------------------------

		private readonly Vector3[] cameraClipRegion = new Vector3[4];

		/// <summary> Словарь всех элементов в порядке отрисовки. Значением является индекс. Используется для ключей <code>levelsControlPoints</code> и <code>gatesControlPoints</code> </summary>
		/// <remarks> Элементы и их индексы в это словаре должны совпадать с элементами <code>levelsControlPoints</code></remarks>
		private readonly Dictionary<Transform, int> sortedElements = new Dictionary<Transform, int>();

		/// <summary> Всплывающие окна загрузки</summary>
		private readonly List<Popup> pendingPopups = new List<Popup>();
		/// <summary>
		/// Holds actions started for stars and notifications. They are cancelled all together when
		/// the map view is disabled.
		/// </summary>
		private readonly List<ActionHolder> pendingActions = new List<ActionHolder>();


		// ---------------------------------------------------------------------
		// ---------------------------------------------------------------------

		public event Action onAllStarsAnimationCompleted;
		/// <summary>
		/// Raised once per UnlockLevel call: by the first star's sequence, on finish or abort, or
		/// after 0.6 seconds when the level has no stars.
		/// </summary>
		public event Action onUnlockAnimationCompleted;
		/// <summary>
		/// Raised 0.8 seconds after the gate's clouds start changing, which is itself 0.3 seconds
		/// after UnlockGate is called.
		/// </summary>
		public event Action onUnlockGateCompleted;
		/// <summary>
		/// Raised by CheckLastVisibleLevel only when LastVisibleLevelNumber differs from the value
		/// stored last time.
		/// </summary>
		public event Action onLastVisibleLevelChange;

		// ---------------------------------------------------------------------
		// ---------------------------------------------------------------------

		public bool WaitingForAnyStarsAnimations {
			get {
				// This also reports true while the component is disabled, so callers keep waiting
				// until OnEnable has set up and counted the animations.
				return this.starsAnimationsInProgressCount > 0 || !this.enabled;
			}
		}

		// -------------------------------------------------------------------------

		public bool IsLevelControlPointVisible(int levelNumber) {
			// A level counts as visible only when every world from 1 up to its own world is fully
			// downloaded. For example, a level in world 3 needs worlds 1, 2 and 3.
			WorldInfo info = QuaravelConstants.GetWorldInfoForLevel(levelNumber);
			int worldNum = info.number;
			for(int i = 1; i <= worldNum; i++) {
				if(!this.remoteContentManager.AreAllFragmentsDownloadedForWorldNumber(i)) {
					return false;
				}
			}
			return true;
		}

		// -------------------------------------------------------------------------

		public Vector3 GetLevelControlPointWorldPosition(int levelNumber) {
			// Out-of-range numbers are clamped to the first or last point by GetLevelControlPoint,
			// so this always returns some position.
			return this.GetLevelControlPoint(levelNumber).position;
		}

		// -------------------------------------------------------------------------

		public Vector3 GetGateControlPointWorldPosition(int gateNumber) {
			// The gate number is clamped to 1..gate count inside GetGateControlPoint.
			return this.GetGateControlPoint(gateNumber).position;
		}


		// -------------------------------------------------------------------------
		private static readonly Vector3 PILE_OFFSET = new Vector3(0, 40, 0);

		// -------------------------------------------------------------------------

		public Vector3 GetPlayerPileWorldPosition(int levelNumber) {
			Transform point = this.GetLevelControlPoint(levelNumber);

			// A child named "facepile" wins when present. Otherwise the position is placed 40
			// units above the point, computed in the parent's space so the parent's scale and
			// rotation apply.
			Transform pileTransform = point.FindChild("facepile");
			if(pileTransform != null) {
				return pileTransform.position;
			}

			return point.parent.TransformPoint(point.localPosition + PILE_OFFSET);
		}

		// -------------------------------------------------------------------------

		public Vector3 GetPlayerGatePileWorldPosition() {
			UserData userData = this.dataLibrary.userData;
			// Targets the gate after the one stored as unlocked. For example, stored 2 gives gate
			// 3. GetGateControlPoint clamps this, so past the last gate it returns the last one.
			int gateNumber = 1 + userData.unlockedGate.GetValue();

			Transform point = this.GetGateControlPoint(gateNumber);

			Transform pileTransform = point.FindChild("facepile");
			if(pileTransform != null) {
				return pileTransform.position;
			}

			return point.parent.TransformPoint(point.localPosition + PILE_OFFSET);
		}

		// -------------------------------------------------------------------------

		public void SetUserInteractionsLocked(bool value) {
			// Only toggles the touchLocker object's active state. Initialize sets it to false.
			this.touchLocker.SetActive(value);
		}

		// -------------------------------------------------------------------------

		public Transform GetLevelControlPoint(int levelNumber) {
			this.Initialize();

			// For example, with 40 points, 0 becomes 1 and 55 becomes 40. The list index is then
			// levelNumber - 1.
			levelNumber = MathUtils.Clamp(levelNumber, 1, this.levelsControlPoints.Count);
			return this.levelsControlPoints[levelNumber - 1];
		}


		// -------------------------------------------------------------------------

		public int GetLastLevelNumber() {
			this.Initialize();
			// Capped by both the number of control points in the scene and the number of levels
			// the data offers. For example, 60 points and 45 available levels give 45.
			return Math.Min(this.levelsControlPoints.Count, this.dataLibrary.AvailableLevelsCount);
		}

		// -------------------------------------------------------------------------

		public int LastVisibleLevelNumber() {
			// Takes the last level of the last fully downloaded world. For example, 2 visible
			// worlds give WORLDS[1].lastLevel, and 0 visible worlds give 0.
			int worldNumber = this.LastVisibleWorldNumber() - 1;
			if(worldNumber >= 0) {
				return QuaravelConstants.WORLDS[worldNumber].lastLevel;
			}

			return 0;
		}

		public int LastVisibleGateNumber() {
			WorldInfo[] worlds = QuaravelConstants.WORLDS;
			int worldsCount = worlds.Length;
			int lastVisibleWorldNumber = this.LastVisibleWorldNumber();
			if(lastVisibleWorldNumber >= 1) {
				// Points at the gate just after the last visible world, capped at the world count.
				// For example, 3 of 5 worlds visible gives 4, and all 5 give 5.
				return Math.Min(worldsCount, lastVisibleWorldNumber + 1);
			} else {
				return 0;
			}
		}

		// -------------------------------------------------------------------------

		public int LastVisibleWorldNumber() {
			WorldInfo[] worlds = QuaravelConstants.WORLDS;
			int worldsCount = worlds.Length;
			// The loop checks every world, the last one included. If all worlds are downloaded,
			// the result is the full world count.
			for(int i = 1; i <= worldsCount; i++) {
				if(!this.remoteContentManager.AreAllFragmentsDownloadedForWorldNumber(i)) {
					// Stops at the first gap. If world 3 is missing, the result is 2 even when
					// world 4 is already downloaded.
					return i - 1;
				}
			}

			return worldsCount;
		}

		// -------------------------------------------------------------------------

		public void UnlockLevel(int levelNumber) {

			// Параметры
			// -------------------------------------------------------------
			GameData gameData = this.dataLibrary.gameData;
			var userData = this.dataLibrary.userData;

			// The zero-based index goes straight into levelsSet and controlPointsInfo without
			// clamping, so levelNumber must lie in 1..level count.
			int levelIndex = levelNumber - 1;
			ReadOnlyList<string> levelsSet = gameData.GetLevelsSet();
			string levelName = levelsSet[levelIndex];
			LevelData levelData = gameData.GetLevel(levelName);

			// Инстанциация левела
			// -------------------------------------------------------------
			var pointInfo = this.controlPointsInfo[levelIndex];
			var pointTr = pointInfo.point;

			// Деинстанциация старого левела
			this.DestroyControlPointVisibleInstance(pointInfo, true);

			// Обновление данных
			this.SetupControlPointInfo(pointInfo, userData, levelData, levelNumber, true, false, levelName);

			// Инстанциация нового
			this.CreateControlPointVisibleInstance(pointInfo, userData, false);
			// Set by CreateControlPointVisibleInstance just above. MapItem is read from it here
			// rather than through ControlPointInfo.mapItem.
			var go = pointInfo.visibleInstance;
			var mapItem = go.GetComponent<MapItem>();

			// Анимация мяча
			UISprite balloonIcon = mapItem.levelIcon;
			if(balloonIcon != null) {
				var balloonTransform = balloonIcon.transform;

				// The icon is shrunk to 1% and springs back to full size over 0.6 seconds. onAbort
				// restores the full scale so a cancelled action does not leave the icon tiny.
				Vector3 orgScale = balloonTransform.localScale;
				balloonTransform.localScale = orgScale * 0.01f;
				var scaleAction = EaseElasticOut.Give(ScaleTo.Give(orgScale, 0.6f));
				scaleAction.onAbort += () => {
					if(balloonIcon) {
						balloonIcon.transform.localScale = orgScale;
					}
				};
				// ---
				scaleAction.Start(balloonIcon.gameObject);
				// Keeps the point instantiated even if it scrolls out of view. The star callbacks
				// clear the flag again, or the else branch below clears it when there are no
				// stars.
				pointInfo.unlockAnimationInProgress = true;
			}

			// Анимация звезд
			Transform starsContainer = pointTr.FindInHierarchyByName("Stars");
			int childCount = starsContainer.childCount;
			if(childCount > 0) {
				for(int i = 0; i < childCount; i++) {
					// Copies the loop variable so each closure keeps its own star index.
					int currentIndex = i;
					var starTransform = starsContainer.GetChild(i);
					var childGO = starTransform.gameObject;

					Vector3 orgScale = starTransform.localScale;
					starTransform.localScale = orgScale * 0.01f;
					var scaleAction = EaseElasticOut.Give(ScaleTo.Give(orgScale, 0.6f));
					// Declared before the callback so the callback can refer to its own sequence.
					// It is assigned before the sequence is started.
					Sequence sequenceAction = null;
					var callScheduler = Call.Give(() => {
						if(this == null) {
							return;
						}
						// Only the first star fires the unlock event, so listeners get one
						// notification per level rather than one per star.
						if(currentIndex == 0) {
							this.OnUnlockAnimationComplete();
						}
						this.pendingActions.CleanupAction(sequenceAction);
						pointInfo.unlockAnimationInProgress = false;
						this.UpdateControlPointVisibility(pointInfo, userData);
					});
					// Each star waits 0.4 seconds, springs to full scale over 0.6 seconds, then
					// runs the callback that clears the keep-visible flag.
					sequenceAction = Sequence.Give(Wait.Give(0.4f), scaleAction, callScheduler);
					// On abort the star's scale is restored and the same completion steps run, so
					// listeners and the visibility state do not wait on a cancelled animation.
					sequenceAction.onAbort += () => {
						if(this == null) {
							return;
						}
						if(childGO) {
							childGO.transform.localScale = orgScale;
						}
						if(currentIndex == 0) {
							this.OnUnlockAnimationComplete();
						}
						pointInfo.unlockAnimationInProgress = false;
						this.UpdateControlPointVisibility(pointInfo, userData);
					};
					// ---
					this.pendingActions.StartAction(sequenceAction, childGO);
					pointInfo.unlockAnimationInProgress = true;
				}
			} else {
				// With no stars, the event still fires after the same 0.6 seconds. The call is
				// tagged with this, so OnDestroy's UnscheduleAllForTag drops it.
				Scheduler.Instance.Schedule(this.OnUnlockAnimationComplete, 0.6f, this);
				pointInfo.unlockAnimationInProgress = false;
			}
			// Re-evaluates visibility now that the animation flags are set. A point outside the
			// view stays instantiated while they are true.
			this.UpdateControlPointVisibility(pointInfo, userData);

			// Показать/скрыть требования ворот
			// -------------------------------------------------------------
			if(UserData.ShouldLockOnCurrentGate(0)) {
				// начинаться ворота будут с 1 а не 0-ля
				int curGateNumber = userData.unlockedGate.GetValue();
				// Gates are 1-based in user data and clamped into the list. For example, with 5
				// gates and stored 2, current is index 1 and next is index 2. At the last gate
				// both clamp to 4, so the equality check below skips the update.
				int curGateIndex = Mathf.Clamp(curGateNumber - 1, 0, this.gatesControlPoints.Count - 1);
				int nextGateIndex = Mathf.Clamp(curGateIndex + 1, 0, this.gatesControlPoints.Count - 1);
				Transform currControlPoint = this.gatesControlPoints[curGateIndex];
				Transform nextControlPoint = this.gatesControlPoints[nextGateIndex];
				if(currControlPoint != nextControlPoint) {
					// Requirements are looked up by gate number, which is one more than the list
					// index.
					GateData.Requirements? nextRequirements = gameData.Gates.GetRequirements(nextGateIndex + 1);
					if(nextRequirements != null) {
						// Takes the first child of the gate that is not a facepile.
						var goNext = this.GetElementFromControlPoint(nextControlPoint);
						var nextGateItem = goNext.GetComponent<GateItem>();
						nextGateItem.Init(nextRequirements.Value);
					}
				}
			}

		}

		// ---------------------------------------------------------------------

		public void UnlockGate() {

			var userData = this.dataLibrary.userData;
			int unlockedGate = userData.unlockedGate.GetValue();
			// The same 1-based to index clamp as in UnlockLevel. For example, stored 1 gives index
			// 0.
			int curGateIndex = Mathf.Clamp(unlockedGate - 1, 0, this.gatesControlPoints.Count - 1);

			Transform gateTransform = this.gatesControlPoints[curGateIndex];

			// Деинстанциация требований ворот
			GameObject goToDestroy = this.GetElementFromControlPoint(gateTransform);
			// Destruction of the old element is deferred through Delayed.Call with zero delay
			// instead of happening inline.
			Delayed.Call(0, () => {
				if(goToDestroy != null) {
					GameObject.Destroy(goToDestroy);
				}
			});

			// Инстанциация новых ворот
			GameObject goNext = this.gateUnlockedPrefab.InstantiateWithParent(gateTransform.gameObject);
			GateItem nextGateItem = goNext.GetComponent<GateItem>();
			nextGateItem.PlayUnlockAnimations();
			// Depth is the gate's height rank times DEPTH_SPACE. For example, rank 7 gives an
			// offset of 140.
			goNext.transform.SetDepthOffset(this.sortedElements[gateTransform] * DEPTH_SPACE);

			Call call = Call.Give(() => {
				// The stored gate number minus one is used as the world index for the clouds. For
				// example, stored 3 reveals the clouds of world index 2 with animation.
				int prevWorldNumber = unlockedGate - 1;
				this.worldClouds.ChangeClouds(prevWorldNumber, false, true);
				Delayed.Call(0.8f, () => {
					if(this != null && this.onUnlockGateCompleted != null) {
						this.onUnlockGateCompleted();
					}
				});
			});

			// Waits 0.3 seconds before the clouds change.
			FiniteTimeAction action = Sequence.Give(DelayTime.Give(0.3f), call);

			action.Start(goToDestroy);
		}

		public bool AllWorldsAreCached() {
			var fragments = this.worldFragmentInfos;
			// Only the first min(list size, world count) entries are checked. With no entries, 0
			// == 0 and the method reports true.
			int fragmentsCount = Mathf.Min(fragments.Count, QuaravelConstants.WORLDS.Length);
			int cachedCount = 0;
			for(int i = 0; i < fragmentsCount; i++) {
				var worldInfo = fragments[i];
				if(worldInfo.isCached) {
					cachedCount++;
				}
			}
			return cachedCount == fragmentsCount;
		}

		private void Initialize() {
			// Runs once. Later calls return immediately, so children added to the containers
			// afterwards are not picked up.
			if(this.levelsControlPoints != null) {
				return;
			}

			this.levelsControlPoints = new List<Transform>();
			foreach(Transform child in this.levelControlPointsContainer) {
				this.levelsControlPoints.Add(child);
			}
			this.levelsControlPoints.Sort(CompareByGameObjectName);

			// This list is index-aligned with levelsControlPoints: entry i describes level i + 1.
			this.controlPointsInfo = new List<ControlPointInfo>(this.levelsControlPoints.Count);
			foreach(Transform tr in this.levelsControlPoints) {
				var info = new ControlPointInfo();
				info.point = tr;
				this.controlPointsInfo.Add(info);
			}

			this.gatesControlPoints = new List<Transform>();
			foreach(Transform child in this.gateControlPointsContainer) {
				this.gatesControlPoints.Add(child);
			}
			this.gatesControlPoints.Sort(CompareByGameObjectName);

			this.SetUserInteractionsLocked(false);
			this.loadingWorldsContainer.SetActive(false);

			var app = ApplicationManager.instance;
			this.dataLibrary = app.dataLibrary;
			this.remoteContentManager = app.remoteContent;
			this.popupFactory = app.popupFactory;

			// Seeded with GetLastLevelNumber rather than LastVisibleLevelNumber. The first
			// CheckLastVisibleLevel therefore raises onLastVisibleLevelChange if the two differ.
			this.previousLastVisibleLevel = this.GetLastLevelNumber();

			// Reuses a pool already on this object or adds one. Level item instances come from
			// this pool.
			this.pool = this.GetComponent<GameObjectPool>();
			if(this.pool == null) {
				this.pool = this.gameObject.AddComponent<GameObjectPool>();
			}
		}

		protected void Awake() {

			instance = this;

			// The flash and the completed notice start hidden. The completed notice is shown only
			// by ShowDownloadingNewWorldsCompleted.
			this.hud.SetActive(true);
			this.flash.SetActive(false);
			this.loadingWorldsCompletedNotification.SetActive(false);

			this.Initialize();

			// Download and fragment subscriptions are tied to the map view's own enable and
			// disable events, not to this component's.
			if(this.mapViewManager) {
				this.mapViewManager.onEnabled += this.OnMapViewManagerEnable;
				this.mapViewManager.onDisabled += this.OnMapViewManagerDisable;
			}

			// This is a static event, so the handler must be removed in OnDestroy or the event
			// keeps referring to the destroyed component.
			ApplicationUtils.onInternetReachabilityChange += this.OnInternetReachabilityChange;
		}

		protected void OnDestroy() {
			Scheduler scheduler = Scheduler.Instance;
			if(scheduler) {
				// Drops every scheduled call tagged with this, such as the deferred unlock event
				// and deferred destroys.
				scheduler.UnscheduleAllForTag(this);
			}

			if(this.mapViewManager) {
				this.mapViewManager.onEnabled -= this.OnMapViewManagerEnable;
				this.mapViewManager.onDisabled -= this.OnMapViewManagerDisable;
			}

			ApplicationUtils.onInternetReachabilityChange -= this.OnInternetReachabilityChange;

			// Open popups are closed and the running diamond-star flight is cancelled before the
			// static instance is cleared.
			this.CloseAllPendingPopups();
			this.CancelOldHCGemStar();
			instance = null;
		}

		private void CloseAllPendingPopups() {
			var popups = this.pendingPopups;
			for(int i = 0, count = popups.Count; i < count; i++) {
				var popup = popups[i];
				if(popup != null) {
					popup.Close();
				}
			}

			// Emptied after closing, whether or not the close handlers already removed the
			// entries.
			popups.Clear();
		}

		private void CancelAllPendingActions() {
			this.pendingActions.CancelAllActions();
		}

		// ---------------------------------------------------------------------

		private void OnMapViewManagerEnable() {

			// Builds worldFragmentInfos, which AllWorldsAreCached on the next line reads, so these
			// two steps must stay in this order.
			this.PrepareLoadingClouds();
			// The map is set up: the popup of the last level completed waits for a map with all its worlds.
			this.dataLibrary.sessionData.allMapFragmentsWasAvailableOnMapSetup = this.AllWorldsAreCached();

			if(this.mapViewManager != null) {
				this.mapViewManager.onFragmentCached += this.OnMapViewFragmentCached;
				this.mapViewManager.onVisibleFragmentChanged += this.OnVisibleMapFragmentChanged;
			}

			// Подписка на события загрузки ресурсов
			if(this.remoteContentManager != null) {

				// Refreshes the progress baselines before the handlers are attached.
				this.remoteContentManager.UpdateProgressBaseValues();

				this.remoteContentManager.onDownloadingBegin += this.OnFragmentsDownloadingBegin;
				this.remoteContentManager.onDownloadingEnd += this.OnFragmentsDownloadingEnd;
				this.remoteContentManager.onDownloadingError += this.OnFragmentsDownloadingError;
				this.remoteContentManager.onDownloadingResume += this.OnFragmentsDownloadingResume;
				this.remoteContentManager.onDownloadingProgressChange += this.OnFragmentsDownloadingProgress;
				this.remoteContentManager.onAssetBundlesCacheClean += this.OnAssetBundleClean;
				this.remoteContentManager.onFragmentCacheStateChanged += this.OnFragmentCacheStateChanged;

				// If a download was already running when the map opened, the progress bar is
				// filled in and the notification is placed and shown at once, without animation.
				if(this.remoteContentManager.IsDownloadingInProgress) {
					this.OnFragmentsDownloadingProgress(this.remoteContentManager.DownloadingProgress);

					Vector3 notificationPosition;
					if(this.TryGetDownloadingNewWorldsNotificationPosition(out notificationPosition)) {
						this.SetLoadingWorldsNotificationTargetPosition(notificationPosition, false);
						this.SetLoadingWorldsNotificationVisible(true, false);
					} else {
						this.SetLoadingWorldsNotificationVisible(false, false);
					}
				} else {
					this.SetLoadingWorldsNotificationVisible(false, false);
				}

				// Shows the error state whenever downloading is paused by an error, including when
				// no download is running.
				this.SetLoadingWorldsNotificationState(this.remoteContentManager.IsDownloadingPausedByError ? DownloadingWorldsNotificationState.Error : DownloadingWorldsNotificationState.Normal);

				this.UpdateErrorLabel();
			}

			// Measures the view right away so the items on screen are instantiated without waiting
			// for a scroll.
			this.OnVisibleMapFragmentChanged();
		}

		private void UpdateErrorLabel() {

			if(this.loadingWorldsErrorLabel == null) {
				return;
			}

			// This default key is used for any error code that the switch below does not list.
			string errorLocalizationKey = "map.downloading_new_worlds.error_label";

			switch(this.remoteContentManager.GetLastErrorCode()) {
				case RemoteContentManager.ErrorCode.NoInternetConnection:
					errorLocalizationKey = "map.downloading_new_worlds.error_no_internet_label";
					break;

				case RemoteContentManager.ErrorCode.NotAllowedDownloadingOver3G:
					errorLocalizationKey = "map.downloading_new_worlds.error_no_wifi_label";
					break;
				case RemoteContentManager.ErrorCode.SomeAssetBundleDisappearFromCache:
					errorLocalizationKey = "map.downloading_new_worlds.error_local_storage";
					break;
			}

			this.loadingWorldsErrorLabel.SetLocalizationKey(errorLocalizationKey);
		}

		// ---------------------------------------------------------------------

		private void OnMapViewManagerDisable() {

			// Hidden without animation, because the view is going away.
			this.SetLoadingWorldsNotificationVisible(false, false);

			if(this.mapViewManager != null) {
				this.mapViewManager.onFragmentCached -= this.OnMapViewFragmentCached;
				this.mapViewManager.onVisibleFragmentChanged -= this.OnVisibleMapFragmentChanged;
			}

			// Отписка от событий загрузки ресурсов
			if(this.remoteContentManager != null) {
				// A running download is handled as if it had ended, which also shows the completed
				// notice and updates the clouds, before the handlers are removed.
				if(this.remoteContentManager.IsDownloadingInProgress) {
					this.OnFragmentsDownloadingEnd();
				}
				this.remoteContentManager.onDownloadingBegin -= this.OnFragmentsDownloadingBegin;
				this.remoteContentManager.onDownloadingEnd -= this.OnFragmentsDownloadingEnd;
				this.remoteContentManager.onDownloadingError -= this.OnFragmentsDownloadingError;
				this.remoteContentManager.onDownloadingResume -= this.OnFragmentsDownloadingResume;
				this.remoteContentManager.onDownloadingProgressChange -= this.OnFragmentsDownloadingProgress;
				this.remoteContentManager.onAssetBundlesCacheClean -= this.OnAssetBundleClean;
				this.remoteContentManager.onFragmentCacheStateChanged -= this.OnFragmentCacheStateChanged;
			}

			// After cleanup worldFragmentInfos is null. UpdateAllWorldCloudsVisibility then
			// returns early until the next enable prepares it again.
			this.CleanupLoadingClouds();
			this.CloseAllPendingPopups();
			this.CancelAllPendingActions();
		}

		// ---------------------------------------------------------------------

		private void OnInternetReachabilityChange(NetworkReachability status) {
			// Downloading resumes only if it was paused by an error. On a local network it resumes
			// always; on a carrier network only when heavy downloads over 3G are allowed.
			// NotReachable does nothing.
			bool hasInternet = status != NetworkReachability.NotReachable;
			if(hasInternet) {
				if(status == NetworkReachability.ReachableViaLocalAreaNetwork) {
					if(this.remoteContentManager.IsDownloadingPausedByError) {
						this.ResumeDownloading();
					}
				} else {
					if(this.dataLibrary.IsAllowedHeavyDownloadsOver3G && this.remoteContentManager.IsDownloadingPausedByError) {
						this.ResumeDownloading();
					}
				}
			}
		}

		// ---------------------------------------------------------------------

		private void OnLoadingWorldsResumeClick() {

			// Clicks on a hidden notification are ignored.
			if(!this.loadingWorldsNotificationIsVisible) {
				return;
			}

			RemoteContentManager.ErrorCode lastErrorCode = this.remoteContentManager.GetLastErrorCode();

			// The 3G error asks the user for permission. Every other error offers retry or cancel,
			// with a message that depends on the error code.
			if(lastErrorCode == RemoteContentManager.ErrorCode.NotAllowedDownloadingOver3G) {
				// Popup for downloading over 3g

				var popup = (GenericPopupWithTwoButtons)this.popupFactory.Show("generic_2_buttons_without_hint");
				// Recorded so the popup can be closed when the map goes away. OnPopupClosed
				// removes it again.
				this.pendingPopups.Add(popup);

				popup.onClosed += this.OnPopupClosed;
				popup.onButton1Click += this.OnAllow3GClick;
				popup.onButton2Click += this.OnDisallow3GClick;
				popup.onCloseClick += this.OnCancelClick;

				popup.priority = PopupPriority.High;

				popup.SetTitleLocalizationKey("downloading_over_3g.popup.title");
				popup.SetMessageLocalizationKey("downloading_over_3g.popup.message");
				popup.SetButton1LabelLocalizationKey("downloading_over_3g.popup.allow");
				popup.SetButton2LabelLocalizationKey("downloading_over_3g.popup.disallow");

				popup.SetButton1Enabled(true);
				popup.SetButton2Enabled(true);
				// The close button is disabled, so the user must choose allow or disallow.
				popup.SetCloseButtonEnable(false);

				popup.SetHint(null);

				popup.SetDecorationType(GenericPopupWithOneButton.DecorationType.Question);

			} else {

				// Popup for downloading error

				string message = "map.downloading_new_worlds.resume_popup.message";

				// The key falls back to the general message for codes not listed here.
				switch(lastErrorCode) {
					case RemoteContentManager.ErrorCode.NoInternetConnection:
						message = "map.downloading_new_worlds.resume_popup.message_no_internet";
						break;
					case RemoteContentManager.ErrorCode.SomeAssetBundleDisappearFromCache:
						message = "map.downloading_new_worlds.resume_popup.message_local_storage";
						break;
				}
				var popup = (GenericPopupWithTwoButtons)this.popupFactory.Show("generic_2_buttons_without_hint");
				this.pendingPopups.Add(popup);

				popup.onClosed += this.OnPopupClosed;
				// Retry resumes the download. Cancel and the close button only close the popup.
				popup.onButton1Click += this.OnRetryClick;
				popup.onButton2Click += this.OnCancelClick;
				popup.onCloseClick += this.OnCancelClick;

				popup.priority = PopupPriority.High;

				popup.SetCloseButtonEnable(true);
				popup.SetButton1Enabled(true);
				popup.SetButton2Enabled(true);

				popup.SetTitleLocalizationKey("map.downloading_new_worlds.resume_popup.title");
				popup.SetMessageLocalizationKey(message);
				popup.SetButton1LabelLocalizationKey("map.downloading_new_worlds.resume_popup.resume");
				popup.SetButton2LabelLocalizationKey("map.downloading_new_worlds.resume_popup.cancel");
			}
		}

		private void OnAllow3GClick(Popup popup) {
			// Both answers record that the user was asked and call ResumeDownloading. Only the
			// stored permission differs.
			this.dataLibrary.WasUserAskedForUse3GForDownloadingHeavyFiles = true;
			this.dataLibrary.IsAllowedHeavyDownloadsOver3G = true;
			this.ResumeDownloading();
			popup.Close();
		}

		private void OnDisallow3GClick(Popup popup) {
			this.dataLibrary.WasUserAskedForUse3GForDownloadingHeavyFiles = true;
			this.dataLibrary.IsAllowedHeavyDownloadsOver3G = false;
			this.ResumeDownloading();
			popup.Close();
		}

		private void OnRetryClick(Popup popup) {
			// The popup is closed before the download resumes.
			popup.Close();
			this.ResumeDownloading();
		}

		private void ResumeDownloading() {
			this.remoteContentManager.ResumeDownloading();
		}

		private void OnCancelClick(Popup popup) {
			popup.Close();
		}

		private void OnPopupClosed(Popup popup) {
			this.pendingPopups.Remove(popup);
		}

		// ---------------------------------------------------------------------

		private void OnFragmentsDownloadingBegin() {

			// Устанавливаем уведомление в позицию над самым нижним миром
			Vector3 notificationPosition;
			// The notification appears only when some world is still not cached. Its position is
			// set before it is shown because the show step snaps the anchor to the stored target.
			bool show = this.TryGetDownloadingNewWorldsNotificationPosition(out notificationPosition);
			if(show) {
				this.SetLoadingWorldsNotificationTargetPosition(notificationPosition, true);
			}
			this.SetLoadingWorldsNotificationVisible(show, true);

		}

		private void OnFragmentsDownloadingEnd() {

			// Hides the notification with animation, shows the completed notice, reveals newly
			// cached worlds with animation, and checks whether the last visible level changed.
			this.SetLoadingWorldsNotificationVisible(false, true);
			this.ShowDownloadingNewWorldsCompleted();
			this.UpdateAllWorldCloudsVisibility(true);
			this.CheckLastVisibleLevel();
		}

		private void OnFragmentsDownloadingError(string errorMessage) {
			// Switches to the error layout and picks the error text for the latest error code.
			this.SetLoadingWorldsNotificationState(DownloadingWorldsNotificationState.Error);
			this.UpdateErrorLabel();
		}

		private void OnFragmentsDownloadingResume() {
			this.SetLoadingWorldsNotificationState(DownloadingWorldsNotificationState.Normal);
		}

		private void OnFragmentsDownloadingProgress(float progress) {

			if(this.loadingWorldsProgress != null) {
				// The bar is filled directly with the reported progress value.
				this.loadingWorldsProgress.fillAmount = progress;
			}
		}

		protected void OnEnable() {
			ApplicationFlowStates.StateLevelSelect.updatePlayerFacePilePositionOnOnEnableEnabled = true;
			// Reset so every animation counted in this pass starts from zero.
			this.starsAnimationsInProgressCount = 0;

			// Fills sortedElements and sets depths. It must run before SetupControlPointInfo,
			// which looks up each point's rank there.
			this.SortLevelsAndGates();

			DataLibrary dataLibrary = ApplicationManager.instance.dataLibrary;
			GameData gameData = dataLibrary.gameData;
			UserData userData = dataLibrary.userData;

			int playerCurrentLevel = userData.animatedUnlockedLevel.GetValue();
			int playerUnlockedLevel = userData.unlockedLevel.GetValue();

			int playerLastPlayedLevel = userData.lastPlayedLevel.GetValue();
			// When the animated unlocked level lags behind the real one, this pass treats the
			// newest level as still locked. For example, animated 4 and unlocked 5 set up levels
			// up to 4 as unlocked.
			if(playerCurrentLevel < playerUnlockedLevel) {
				playerUnlockedLevel--;
			}
			ReadOnlyList<String> levelsSet = gameData.GetLevelsSet();

			this.anyLevelItemWillAnimate = false;
			this.anyCrystalStarlWillAnimate = false;
			this.dsMapItem = null;
			this.onDsMapItemAnimationEnd = null;

			bool receiveGemGold = userData.extraDiamondGemGoldForLevel.GetValue() > 0;
			int levelsCount = this.GetLastLevelNumber();

			// Walks from the highest level down. The first level whose crystals changed gets an
			// animated instance; every later match is only marked as animated. For example, if
			// levels 7 and 3 both changed, level 7 plays and level 3 just saves its stats.
			for(int i = levelsCount - 1; i >= 0; i--) {
				var pointInfo = this.controlPointsInfo[i];

				string levelName = levelsSet[i];
				int levelNumber = i + 1;
				// A level held back by the current gate is locked whatever the unlocked number
				// says.
				bool unlocked = UserData.ShouldLockOnCurrentGate(levelNumber) ? false : levelNumber <= playerUnlockedLevel;
				bool passed = levelNumber < playerUnlockedLevel;

				var levelData = gameData.GetLevel(levelName);
				this.SetupControlPointInfo(pointInfo, userData, levelData, levelNumber, unlocked, passed, levelName);

				// Only a change in crystals makes an item animate. A change in stars alone does
				// not.
				if(this.CheckIfControlPointShouldBeAnimated(pointInfo, userData)) {
					if(this.anyLevelItemWillAnimate) {
						this.MarkControlPointAsAnimated(pointInfo, userData);
					} else {
						this.CreateControlPointVisibleInstance(pointInfo, userData, true);
						// With extra diamond gold pending, the animated item becomes dsMapItem.
						// Its golden-gem flag keeps it instantiated until the diamond flight ends.
						if(receiveGemGold) {
							// последний анимированный итем
							pointInfo.goldenGemAnimationInProgress = true;
							this.dsMapItem = pointInfo.mapItem;
							this.onDsMapItemAnimationEnd += () => {
								pointInfo.goldenGemAnimationInProgress = false;
								this.UpdateControlPointVisibility(pointInfo, userData);
							};
						}
					}
				}
			}

			// Показываем последний пройденный левел, если ничего не анимировалось
			if(receiveGemGold && this.dsMapItem == null) {
				// Fallback when nothing animated: use the last played level, or the unlocked level
				// if the last played is out of range, capped at the level count, and stepped back
				// one if the gate locks it. For example, last played 0, unlocked 12 and 10 levels
				// give 10, or 9 if level 10 is gate-locked.
				int i = playerLastPlayedLevel;
				if(i < 1 || i > playerUnlockedLevel) {
					i = playerUnlockedLevel;
				}
				if(i > levelsCount) {
					i = levelsCount;
				}
				if(UserData.ShouldLockOnCurrentGate(i)) {
					i--;
				}
				if(i > 0) {
					int index = i - 1;
					var pointInfo = this.controlPointsInfo[index];
					this.CreateControlPointVisibleInstance(pointInfo, userData, false);
					// последний анимированный итем

					pointInfo.goldenGemAnimationInProgress = true;
					this.dsMapItem = pointInfo.mapItem;
					this.onDsMapItemAnimationEnd += () => {
						pointInfo.goldenGemAnimationInProgress = false;
						this.UpdateControlPointVisibility(pointInfo, userData);
					};
				}
			}

			// Обновление баланса, если не будет анимации кристальных звезд
			if(!this.anyCrystalStarlWillAnimate) {
				// Without a crystal animation the extra gold is paid out now. Otherwise it is paid
				// when the HC flight reaches its balance step.
				this.OnUpdateBalance();
			}

			// Control points beyond the available levels are set up with no level data, which
			// makes them use the locked prefab.
			for(int i = levelsCount, l = this.levelsControlPoints.Count; i < l; i++) {
				var pointInfo = this.controlPointsInfo[i];

				int levelNumber = i + 1;
				this.SetupControlPointInfo(pointInfo, userData, null, levelNumber, false, false, null);
			}

			if(this.loadingWorldsResumeButton) {
				// Added here and removed in OnDisable, so one handler is attached per enabled
				// period.
				EventDelegate.Add(this.loadingWorldsResumeButton.onClick, this.OnLoadingWorldsResumeClick);
			}

			// Проверяем анимацию hard старов
			// this.starsAnimationsInProgressCount == 0 - нет анимации лвла
			if(this.starsAnimationsInProgressCount == 0) {
				// The diamond star starts here only when no level item is animating. Otherwise
				// OnMapItemAnimationCompleted starts it once the item animation ends.
				this.CheckAvaliableDiamondStarAnimation(INITIAL_STAR_ANIMATION_DELAY);
			}

			// Checked again because starting the diamond star increments the count. The all-stars
			// event fires here only when nothing at all is running.
			if(this.starsAnimationsInProgressCount == 0) {
				this.OnAllStarsAnimationComplete();
			}

			// Gates, then clouds, are built after the levels. The last call instantiates the items
			// currently in view.
			this.InitializeGates();
			this.InitializeClouds();

			this.RefreshCloudsVisible();

			this.OnVisibleMapFragmentChanged();
		}

		private Transform GetGateControlPoint(int gateNumber) {
			this.Initialize();

			// Clamped like level numbers. For example, 0 gives gate 1.
			gateNumber = MathUtils.Clamp(gateNumber, 1, this.gatesControlPoints.Count);
			return this.gatesControlPoints[gateNumber - 1];
		}

		private GameObject GetElementFromControlPoint(Transform controlPoint) {
			for(int i = 0, l = controlPoint.childCount; i < l; i++) {
				var child = controlPoint.GetChild(i);
				// The match ignores case and accepts any name containing "facepile". The method
				// returns null when the point has only facepile children.
				if(!child.name.ToLower().Contains("facepile")) {
					return child.gameObject;
				}
			}
			return null;
		}

		private void InitializeGates() {
			DataLibrary dataLibrary = ApplicationManager.instance.dataLibrary;
			GameData gameData = dataLibrary.gameData;

			// With gates turned off, every gate object is deactivated and nothing is instantiated.
			if(!gameData.GatesEnabled) {
				for(int i = 0, l = this.gatesControlPoints.Count; i < l; i++) {
					Transform gateTransform = this.gatesControlPoints[i];
					if(gateTransform != null && gateTransform) {
						gateTransform.gameObject.SetActive(false);
					}
				}
				return;
			}

			UserData userData = dataLibrary.userData;
			GateData gatesData = gameData.Gates;

			int unlockedGateNumber = userData.unlockedGate.GetValue();
			int unlockedLevelNumber = userData.unlockedLevel.GetValue();

			WorldInfo[] worlds = QuaravelConstants.WORLDS;

			for(int i = 0; i < this.gatesControlPoints.Count; i++) {
				int gateNumber = i + 1;
				Transform gateTransform = this.gatesControlPoints[i];
				if(gateTransform == null) {
					continue;
				}
				gateTransform.gameObject.SetActive(true);
				GateData.Requirements? gRequirements = gatesData.GetRequirements(gateNumber);
				// Without requirements a locked gate is still instantiated but kept inactive.
				if(gRequirements == null) {
					// No requirements for gate
					GateItem gateItem = gateLockedPrefab.InstantiateWithParent(gateTransform.gameObject).GetComponent<GateItem>();
					if(gateItem) {
						gateItem.gameObject.SetActive(false);
					}
				} else {
					// Has requirements for gate
					GateData.Requirements requirements = (GateData.Requirements)gRequirements;
					// An hcAmount of 0 means the gate is opened by levels rather than by HC.
					if(requirements.hcAmount == 0) {
						// Has requiremens by levels
						if(unlockedGateNumber >= gateNumber) {
							// Show open gate
							GameObject openedGateGO = gateUnlockedPrefab.InstantiateWithParent(gateTransform.gameObject);
							// The first gate's opened instance is created but hidden.
							if(i == 0) {
								openedGateGO.SetActive(false);
							}
						} else {
							// Show closed gate
							GateItem gateItem = gateLockedPrefab.InstantiateWithParent(gateTransform.gameObject).GetComponent<GateItem>();
							gateItem.Init(requirements);
						}
					} else {
						// Has requirements by HCAmount
						if(unlockedGateNumber >= gateNumber) {
							// Show open gate
							GameObject openedGateGO = gateUnlockedPrefab.InstantiateWithParent(gateTransform.gameObject);
							if(i == 0) {
								openedGateGO.SetActive(false);
							}
						} else {
							// The gate index doubles as a world index here, so in this branch
							// there must be at least as many worlds as gates.
							WorldInfo world = worlds[i];
							// The HC requirement is shown as active only while the unlocked level
							// is the first level of that world. Otherwise it is shown disabled.
							if(unlockedLevelNumber == world.firstLevel) {
								// Show active requirements
								GateItem gateItem = gateLockedPrefab.InstantiateWithParent(gateTransform.gameObject).GetComponent<GateItem>();
								gateItem.Init(requirements);
							} else {
								// Show not active requirement
								GateItem gateItem = gateLockedPrefab.InstantiateWithParent(gateTransform.gameObject).GetComponent<GateItem>();
								gateItem.Init(requirements);
								gateItem.SetRequirementsEnabled(false);
							}
						}
					}
				}
			}
		}

		private void InitializeClouds() {
			// Clouds get the world bounds and each world's depth, taken from its gate's rank.
			this.worldClouds.AssignCloudsToWorlds(this.worldsBoundary, this.GetWorldsDepth(), DEPTH_SPACE);
		}

		private int[] _worldsDepth;
		private int[] GetWorldsDepth() {
			// Computed on the first call only. Later calls return the same array even after
			// sortedElements has been rebuilt on re-enable.
			if(this._worldsDepth == null) {
				int worldCount = this.worldsBoundary.Length;
				int controlPointCount = QuaravelConstants.WORLDS.Length;
				int[] worldsDepth = new int[worldCount];
				this._worldsDepth = worldsDepth;
				int prevDepth = 0;
				for(int i = 0; i < worldCount; i++) {
					// The comparison is <, so the gate list is only indexed below the world
					// count. The else branch only reuses the last depth for entries past
					// that.
					if(i < controlPointCount) {
						Transform controlPoint = this.gatesControlPoints[i];
						// Depth is the gate's rank times DEPTH_SPACE. For example, rank 12 gives
						// 240.
						int depth = this.sortedElements[controlPoint] * DEPTH_SPACE;
						prevDepth = depth;
						worldsDepth[i] = depth;
					} else {
						worldsDepth[i] = prevDepth;
					}
				}
			}

			return this._worldsDepth;
		}

		private void RefreshCloudsVisible() {

			if(this.dataLibrary == null) {
				return;
			}

			// Параметры
			// -----------------------------------------------------------------
			GameData gameData = this.dataLibrary.gameData;
			UserData userData = this.dataLibrary.userData;

			int worldCount = QuaravelConstants.WORLDS.Length;
			// With gates off, every world counts as reachable. With gates on, only worlds up to
			// the unlocked gate do.
			int visibleGate = gameData.GatesEnabled ? userData.unlockedGate.GetValue() : worldCount;
			// -----------------------------------------------------------------
			for(int i = 1; i <= worldCount; i++) {
				int worldIndex = i - 1;
				// For example, an unlocked gate of 2 leaves worlds 1 and 2 unhidden and hides
				// world 3 and later.
				bool hidden = i > visibleGate;
				this.worldClouds.ChangeClouds(worldIndex, hidden, false);
			}
		}

		private void SortLevelsAndGates() {
			List<Transform> elements = new List<Transform>(this.levelsControlPoints.Count + this.gatesControlPoints.Count);
			elements.AddRange(this.levelsControlPoints);
			elements.AddRange(this.gatesControlPoints);
			// The end-of-road sign is ranked together with levels and gates.
			elements.Add(this.endOfRoadSign);

			// Sorted by world Y in descending order, so the highest element gets rank 0 and depth
			// 0.
			elements.Sort(CompareByYPosition);

			for(int i = 0; i < elements.Count; i++) {
				Transform tr = elements[i];
				// Dictionary.Add throws on a duplicate key, so sortedElements must be empty here.
				// OnDisable clears it.
				this.sortedElements.Add(tr, i);
				tr.SetDepthOffset(i * DEPTH_SPACE);
			}
		}

		private void SetupControlPointInfo(
			ControlPointInfo controlPointInfo,
			UserData userData,
			LevelData levelData,
			int levelNumber,
			bool unlocked,
			bool completed,
			string levelName) {

			bool unlockedStatsValid;
			int unlockedStars, unlockedCrystals;
			userData.GetLevelStats(levelNumber, out unlockedStatsValid, out unlockedStars, out unlockedCrystals);

			int currentStars, currentCrystals;
			userData.GetAnimatedLevelStats(levelNumber, out currentStars, out currentCrystals);

			if(levelData == null) {
				unlocked = false;
				completed = false;
			} else {
				// Valid stats force unlocked and completed even when the caller passed locked, for
				// example for a gate-locked level. No level data always forces locked.
				if(unlockedStatsValid) {
					unlocked = true;
					completed = true;
				}
			}

			// Only the prefab choice and metadata change here. Any existing instance is left in
			// place.
			controlPointInfo.prefab = this.PrefabForLevel(unlocked, completed);
			controlPointInfo.levelName = levelName;
			controlPointInfo.objectiveName = levelData != null ? levelData.objective : null;
			controlPointInfo.levelNumber = levelNumber;
			this.UpdateControlPointDepth(controlPointInfo);
		}

		private bool CheckIfControlPointShouldBeAnimated(ControlPointInfo controlPointInfo, UserData userData) {
			int levelNumber = controlPointInfo.levelNumber;

			bool unlockedStatsValid;
			int unlockedStars, unlockedCrystals;
			userData.GetLevelStats(levelNumber, out unlockedStatsValid, out unlockedStars, out unlockedCrystals);

			int currentStars, currentCrystals;
			userData.GetAnimatedLevelStats(levelNumber, out currentStars, out currentCrystals);

			// Compares the saved crystals with the crystals last shown.
			return (unlockedCrystals != currentCrystals);
		}

		private void UpdateControlPointVisibility(ControlPointInfo controlPoint, UserData userData) {
			// An item should exist while its point is in view or while any of its animation flags
			// is set. Nothing happens if the state already matches.
			bool shouldBeVisible = controlPoint.isInVisibleArea || controlPoint.keepVisible;
			if(controlPoint.isVisible == shouldBeVisible) {
				return;
			}

			if(shouldBeVisible) {
				this.CreateControlPointVisibleInstance(controlPoint, userData, false);
			} else {
				this.DestroyControlPointVisibleInstance(controlPoint, false);
			}
		}

		private void CreateControlPointVisibleInstance(ControlPointInfo controlPointInfo, UserData userData, bool animated) {

			// Инстанциация левела
			GameObject go = this.pool.GetInstance(controlPointInfo.prefab);
			Transform t = go.transform;
			t.SetParent(controlPointInfo.point, false);

			this.UpdateControlPointDepth(controlPointInfo);
			controlPointInfo.visibleInstance = go;

			// Распределение звезд
			MapItem mapItem = controlPointInfo.mapItem;

			int levelNumber = controlPointInfo.levelNumber;

			bool unlockedStatsValid;
			int unlockedStars, unlockedCrystals;
			userData.GetLevelStats(levelNumber, out unlockedStatsValid, out unlockedStars, out unlockedCrystals);

			int currentStars, currentCrystals;
			userData.GetAnimatedLevelStats(levelNumber, out currentStars, out currentCrystals);

			// если анимированные == разблокированным, то анимация не нужна
			if(animated) {
				// An animation is requested but dropped when the crystals shown already match the
				// saved crystals.
				if(currentCrystals == unlockedCrystals) {
					// анимации не надо. смысла в ней нет
					animated = false;
				}
			}
			// The saved stats are written as shown right away, so the next enable does not replay
			// them. Without animation the target values are displayed directly.
			if(currentStars != unlockedStars || currentCrystals != unlockedCrystals) {
				userData.SetAnimatedLevelStats(levelNumber, unlockedStars, unlockedCrystals, true);
				if(!animated) {
					currentStars = unlockedStars;
					currentCrystals = unlockedCrystals;
				}
			}
			if(animated) {
				this.anyLevelItemWillAnimate = true;
				// Set when an animation crosses the four-crystal mark. For example, shown 3 and
				// saved 4 sets it; shown 4 and saved 5 does not.
				this.anyCrystalStarlWillAnimate = this.anyCrystalStarlWillAnimate || (currentCrystals < 4) && (unlockedCrystals >= 4);
			}

			// The spot material follows the saved crystal count, not the count currently shown.
			MapItem.MaterialType spotMaterialType = this.GetMaterialType(unlockedCrystals);

			mapItem.levelName = controlPointInfo.levelName;
			// The type of the balloon - number inside
			mapItem.SetLevelNumber(levelNumber);

			mapItem.SetObjectiveType(controlPointInfo.objectiveName, spotMaterialType);
			mapItem.SetSpot(spotMaterialType);

			go.SetActive(true);

			mapItem.ShowStars(currentStars, unlockedCrystals, animated);
			// Keeps the item instantiated until MapItem reports that its animation has completed.
			controlPointInfo.starsAnimationInProgress = mapItem.willBeAnimated;

			if(mapItem.willBeAnimated) {
				// Each counted animation is matched by a decrement in
				// OnSingleStarsAnimationComplete, reached through OnMapItemAnimationCompleted.
				this.starsAnimationsInProgressCount += 1;
				mapItem.onAnimationCompleted += this.OnMapItemAnimationCompleted;
				mapItem.onStartHCAnimation += this.OnStartHCAnimation;

				mapItem.onAnimationCompleted += () => {
					controlPointInfo.starsAnimationInProgress = false;
					if(this == null) {
						return;
					}
					this.UpdateControlPointVisibility(controlPointInfo, userData);
				};
			}
		}

		private void MarkControlPointAsAnimated(ControlPointInfo controlPointInfo, UserData userData) {
			int levelNumber = controlPointInfo.levelNumber;

			bool unlockedStatsValid;
			int unlockedStars, unlockedCrystals;
			userData.GetLevelStats(levelNumber, out unlockedStatsValid, out unlockedStars, out unlockedCrystals);

			// Saves the current stats as already shown, so this level's animation is skipped.
			userData.SetAnimatedLevelStats(levelNumber, unlockedStars, unlockedCrystals, true);
		}
		private void UpdateControlPointDepth(ControlPointInfo controlPointInfo) {
			Transform point = controlPointInfo.point;
			// The point's depth is its height rank times DEPTH_SPACE. The point must already be in
			// sortedElements.
			if(point) {
				point.SetDepthOffset(this.sortedElements[point] * DEPTH_SPACE);
			}
		}

		private void DestroyControlPointVisibleInstance(ControlPointInfo controlPointInfo, bool onNextFrame) {
			// Both the instance and the reference are cleared, so isVisible reports false right
			// away even when destruction is deferred.
			this.DestroyGameObject(controlPointInfo.visibleInstance, onNextFrame);
			controlPointInfo.visibleInstance = null;
		}

		private void DestroyAllButFacepileContainer(Transform transform, bool onNextFrame) {
			if(transform == null) {
				return;
			}

			List<GameObject> toRemove = new List<GameObject>();

			foreach(Transform child in transform) {
				// Here only an exact, case-sensitive name "facepile" is kept. Its own children are
				// still removed.
				if(!string.Equals(child.name, "facepile")) {
					// Если дочерний элемент не является pilePositionContainer, то удаляем
					toRemove.Add(child.gameObject);
				} else {
					// Если дочерний элемент является позицией, для помещения игроков
					// Удаляем только его дочерние элемент, т.к. в нем хранятся иконки игроков, которые уже могли появиться
					foreach(Transform childChild in child) {
						toRemove.Add(childChild.gameObject);
					}
				}
			}

			// The deferred destroy is tagged with this, so OnDestroy cancels it. Without a
			// Scheduler it falls back to destroying at once.
			if(onNextFrame) {
				Scheduler scheduler;
				if(null != (scheduler = Scheduler.Instance)) {
					scheduler.Schedule(() => DestroyGameObjects(toRemove), 0, this);
					return;
				}
			}

			DestroyGameObjects(toRemove);
		}

		// ---------------------------------------------------------------------

		private static void DestroyGameObjects(List<GameObject> toRemove) {
			for(int i = 0, count = toRemove.Count; i < count; i++) {
				var go = toRemove[i];
				// Outside play mode Destroy is not allowed, so DestroyImmediate is used instead.
				if(Application.isPlaying) {
					GameObject.Destroy(go);
				} else {
					GameObject.DestroyImmediate(go);
				}
			}
		}

		// ---------------------------------------------------------------------

		private GameObject PrefabForLevel(bool unlocked, bool completed) {
			// Locked wins over completed. Completed and unlocked pick the completed prefab;
			// otherwise the unlocked prefab is used.
			if(!unlocked) {
				return this.levelLockedPrefab;
			}

			if(completed) {
				return this.levelCompletedPrefab;
			}


			return this.levelUnlockedPrefab;
		}

		private MapItem.MaterialType GetMaterialType(int starsCount) {
			// For example, 5 or 4 give Crystal, 3 gives Gold, and 0 to 2 give Normal.
			if(starsCount >= 4) {
				return MapItem.MaterialType.Crystal;
			}
			if(starsCount >= 3) {
				return MapItem.MaterialType.Gold;
			}
			return MapItem.MaterialType.Normal;
		}

		// ---------------------------------------------------------------------
		private void CheckAvaliableDiamondStarAnimation(float initialDelay) {
			if(this.dataLibrary == null || this.dataLibrary.userData == null) {
				return;
			}
			int extraDiamondGemOrGold = this.dataLibrary.userData.extraDiamondGemGoldForLevel.GetValue();
			// Starting the diamond flight increments the counter so the all-stars event waits for
			// it. Without it, the pending dsMapItem callback runs at once.
			if(this.dsMapItem != null && extraDiamondGemOrGold > 0) {
				this.starsAnimationsInProgressCount++;
				this.PlayStartDiamondStarAnimation(initialDelay);
			} else {
				this.NotifyDiamondStarAnimationCompleted();
			}
		}

		protected void OnDisable() {
			if(this.loadingWorldsResumeButton) {
				EventDelegate.Remove(this.loadingWorldsResumeButton.onClick, this.OnLoadingWorldsResumeClick);
			}

			if(this.controlPointsInfo != null) {
				for(int i = 0, l = this.controlPointsInfo.Count; i < l; i++) {
					// Every item instance is dropped. The point is also marked out of view so the
					// next enable measures it again and creates the instance anew.
					this.DestroyControlPointVisibleInstance(this.controlPointsInfo[i], false);
					// Out of view until the next enable measures it again, so the instance is made anew there.
					this.controlPointsInfo[i].isInVisibleArea = false;
				}
			}

			// Gate instances are removed so InitializeGates does not stack a second copy on the
			// next enable.
			foreach(Transform gateControlPoint in this.gatesControlPoints) {
				this.DestroyAllButFacepileContainer(gateControlPoint, false);
			}

			// Cleared so the next SortLevelsAndGates can add every element again.
			this.sortedElements.Clear();

			// Also detaches from download and fragment events, even if the map view itself stays
			// enabled.
			this.OnMapViewManagerDisable();
		}

		// ---------------------------------------------------------------------

		private void RefreshVisibleLevels() {

		}

		// ---------------------------------------------------------------------

		private void DestroyGameObject(GameObject go, bool onNextFrame) {
			if(go == null) {
				return;
			}

			// The deferred call is not tagged, so OnDestroy's unscheduling does not cancel it. The
			// null check covers objects that were already destroyed.
			if(onNextFrame) {
				Scheduler scheduler;
				if((scheduler = Scheduler.Instance) != null) {
					scheduler.Schedule(
					() => {
						if(go != null) {
							GameObject.Destroy(go);
						}
					}, 0);
				} else {
					GameObject.Destroy(go);
				}
			} else {
				GameObject.Destroy(go);
			}
		}

		private void OnMapItemAnimationCompleted() {
			// The diamond check runs before the decrement. With a count of 1, starting the diamond
			// flight raises it to 2 and the decrement brings it to 1, so the all-stars event waits
			// for the flight.
			this.CheckAvaliableDiamondStarAnimation(0);
			this.OnSingleStarsAnimationComplete();
		}

		private void OnSingleStarsAnimationComplete() {
			// The all-stars event fires only when the count reaches exactly zero.
			if(--this.starsAnimationsInProgressCount == 0) {
				this.OnAllStarsAnimationComplete();
			}
		}

		private void OnStartHCAnimation(GameObject star) {
			// Kill previous HC  icon
			this.grantedHCAnimation.CancelAction();
			if(this.grantedHCIcon != null) {
				GameObject.Destroy(this.grantedHCIcon);
			}

			// Get target settings
			Transform target = this.grantedHCAnimationTarget;
			int targetLayer = target.gameObject.layer;

			Transform starTransform = star.transform;
			UIRect iconUI = star.GetUI();

			// The star itself becomes the flying icon. It is destroyed when the flight ends.
			this.grantedHCIcon = star;

			// Keeping its world position lets the flight start where the star was on the map.
			starTransform.SetParent(target, true);
			if(star.layer != targetLayer) {
				NGUITools.SetLayer(star, targetLayer);
			}

			Vector3 originalPosition = starTransform.localPosition;
			Vector3 originalScale = starTransform.localScale;
			Vector3 originalEulerAngles = starTransform.localRotation.eulerAngles;

			// Animation
			Vector3 endPosition = Vector3.zero;
			// The curve bends away from the straight line. For example, from (400,-200): delta
			// (-400,200), quarter (-100,50), first control (400,-50), second control (0,-150).
			Vector3 deltaPosition = endPosition - originalPosition;
			Vector3 bezierOffset = deltaPosition * 0.25f;
			int radiusOffset = 100;
			var diagonalOffset = new Vector3(radiusOffset, radiusOffset);
			Vector3 slide1Offset = originalPosition + bezierOffset + diagonalOffset;
			Vector3 slide2Offset = endPosition - bezierOffset - diagonalOffset;
			float pathLength = MathUtils.FastBezierCubicLength(originalPosition, slide1Offset, slide2Offset, endPosition, 10);
			// Duration grows with path length at 300 units per second, with a minimum of 0.2
			// seconds. For example, a 900-unit path takes 3 seconds.
			float animationDuration = Mathf.Max(0.2f, pathLength / 300); // Const 300 units per second

			if(iconUI) {
				iconUI.alpha = 0;
			}
			// The star starts at 1.3 times its scale and shrinks back while moving.
			starTransform.localScale = originalScale * 1.3f;

			UpdateValue.UpdateValueDelegate appearOrHideDelegate = (value) => {
				if(iconUI != null) {
					iconUI.alpha = value;
				}
			};

			var initialDelayAction = Wait.Give(0.19f);
			var appearingAction = UpdateValue.Give(0.0f, 1.0f, 0.1f, appearOrHideDelegate);


			var moveAction = EaseSinOut.Give(BezierLocalMoveCubic.Give(originalPosition, slide1Offset, slide2Offset, endPosition, animationDuration));
			var rotationAction = EaseSineInOut.Give(RotateLocalTo.Give(new Vector3(originalEulerAngles.x, originalEulerAngles.y, 0), animationDuration));

			var scaleAction = EaseExponentialOut.Give(ScaleTo.Give(originalScale, animationDuration));
			var movingAction = Simultaneity.Give(moveAction, rotationAction, scaleAction);

			var callUpdateBalance = Call.Give(this.OnUpdateBalance);

			var overscaleAction = EaseSinIn.Give(ScaleTo.Give(originalScale * 1.5f, 0.3f));
			var disappearingAction = UpdateValue.Give(1f, 0, overscaleAction.duration, appearOrHideDelegate);

			var endSetScale = Simultaneity.Give(overscaleAction, disappearingAction);

			var updateOldHolder = Call.Give(this.OnGrantedHCAnimationComplete);

			// Cancelled again because the earlier cancel may not cover work queued since then.
			this.grantedHCAnimation.CancelAction();
			// Order: 0.19 s wait, 0.1 s fade in, move with rotation and scale, balance payout, 0.3
			// s overscale with fade out, then cleanup.
			var action =
				Sequence.Give(
					initialDelayAction,
					appearingAction,
					movingAction,
					callUpdateBalance,
					endSetScale,
					updateOldHolder);

			this.grantedHCAnimation.StartAction(action, star);
		}

		private void CancelOldHCGemStar() {
			// Stops a running diamond flight and destroys its icon, so only one flies at a time.
			this.diamondStarAnimation.CancelAction();
			if(this.diamondStarIcon != null) {
				GameObject.Destroy(this.diamondStarIcon);
			}

		}

		private void PlayStartDiamondStarAnimation(float initialDelayValue) {
			this.CancelOldHCGemStar();

			// The real flight starts after initialDelay, which is 0.5 seconds in OnEnable and 0
			// after an item animation.
			var initialDelayAction = Wait.Give(initialDelayValue);
			var startAction = Call.Give(this.PlayStartDiamondStarAnimationAfterDelay);
			var action = Sequence.Give(initialDelayAction, startAction);

			this.diamondStarAnimation.StartAction(action);
		}

		// ---------------------------------------------------------------------

		private void PlayStartDiamondStarAnimationAfterDelay() {
			// A destroyed component compares equal to null, so a call that runs late does nothing.
			if(this == null) {
				return;
			}

			this.CancelOldHCGemStar();

			// dsMapItem was checked as non-null when this call was scheduled.
			GameObject star = this.dsMapItem.GetDiamodStarGameObject();

			Transform target = this.grantedHCAnimationTarget;
			int targetLayer = target.gameObject.layer;

			Transform starTransform = star.transform;
			UIRect iconUI = starTransform.FindInHierarchy<UIRect>();

			this.diamondStarIcon = star;
			this.diamondStarIcon.SetActive(true);

			starTransform.SetParent(target, true);
			if(star.layer != targetLayer) {
				NGUITools.SetLayer(star, targetLayer);
			}

			Vector3 originalPosition = starTransform.localPosition;
			Vector3 originalScale = starTransform.localScale;
			Vector3 endPosition = Vector3.zero;
			Vector3 deltaPosition = endPosition - originalPosition;
			Vector3 bezierOffset = deltaPosition * 0.25f;
			int radiusOffset = 100;
			var diagonalOffset = new Vector3(radiusOffset, radiusOffset);
			Vector3 slide1Offset = originalPosition + bezierOffset + diagonalOffset;
			Vector3 slide2Offset = endPosition - bezierOffset - diagonalOffset;
			float pathLength = MathUtils.FastBezierCubicLength(originalPosition, slide1Offset, slide2Offset, endPosition, 10);
			// Path length at 300 units per second, clamped to 0.3–1 seconds. For example, 600
			// units give 1.0 and 60 units give 0.3.
			float animationDuration = Mathf.Clamp(pathLength / 300, 0.3f, 1.0f); // Const 300 units per second

			if(iconUI) {
				iconUI.alpha = 0;
			}
			starTransform.localScale = originalScale * 1.3f;

			UpdateValue.UpdateValueDelegate appearOrHideDelegate = (value) => {
				if(iconUI != null) {
					iconUI.alpha = value;
				}
			};

			var appearingAction = UpdateValue.Give(0.0f, 1.0f, 0.25f, appearOrHideDelegate);

			var moveAction = EaseSineInOut.Give(BezierLocalMoveCubic.Give(originalPosition, slide1Offset, slide2Offset, endPosition, animationDuration));
			// Unlike the HC flight, the rotation goes fully to zero.
			var rotationAction = EaseSineInOut.Give(RotateLocalTo.Give(Vector3.zero, animationDuration));

			var scaleAction = EaseExponentialOut.Give(ScaleTo.Give(originalScale, animationDuration));
			var movingAction = Simultaneity.Give(moveAction, rotationAction, scaleAction);

			var callUpdateBalance = Call.Give(this.OnUpdateBalance);

			var overscaleAction = EaseSinIn.Give(ScaleTo.Give(originalScale * 1.5f, 0.3f));
			var disappearingAction = UpdateValue.Give(1f, 0, overscaleAction.duration, appearOrHideDelegate);

			var endSetScale = Simultaneity.Give(overscaleAction, disappearingAction);

			var updateOldHolder = Call.Give(this.OnDiamondStarAnimationComplete);

			this.diamondStarAnimation.CancelAction();
			var action =
				Sequence.Give(
					appearingAction,
					movingAction,
					callUpdateBalance,
					endSetScale,
					updateOldHolder);


			this.diamondStarAnimation.StartAction(action, star);
		}

		private void onUpdateBalanceAfterDiamondStarAnimation() {
			if(this.dataLibrary == null || this.dataLibrary.userData == null) {
				return;
			}
			var userData = this.dataLibrary.userData;
			// Read, zeroed, then added, so the amount is paid once. A second call adds 0.
			int extraGold = userData.extraDiamondGemGoldForLevel.GetValue();
			userData.extraDiamondGemGoldForLevel.SetValue(0);
			userData.gold.Add(extraGold);
		}

		private void OnDiamondStarAnimationComplete() {
			if(this == null) {
				return;
			}
			// The counter is decremented first, then gold is paid, then the dsMapItem callback
			// releases the item's keep-visible flag.
			this.OnSingleStarsAnimationComplete();
			this.diamondStarAnimation.Cleanup();
			this.onUpdateBalanceAfterDiamondStarAnimation();
			this.NotifyDiamondStarAnimationCompleted();
			if(this.diamondStarIcon) {
				GameObject.Destroy(this.diamondStarIcon);
			}
		}

		private void NotifyDiamondStarAnimationCompleted() {
			// The callback is cleared before it runs, so it runs once even if it is reached again.
			var action = this.onDsMapItemAnimationEnd;
			if(action != null) {
				this.onDsMapItemAnimationEnd = null;
				action();
			}
		}

		private void OnUpdateBalance() {
			if(this.dataLibrary == null || this.dataLibrary.userData == null) {
				return;
			}
			var userData = this.dataLibrary.userData;
			// Moves extraGoldForLevel into gold and zeroes it. Repeat calls add 0.
			int extraGold = userData.extraGoldForLevel.GetValue();
			userData.extraGoldForLevel.SetValue(0);
			userData.gold.Add(extraGold);
		}

		// Дарет Голду и HC
		private void OnGrantedHCAnimationComplete() {
			if(this == null) {
				return;
			}
			// Pays the regular extra gold and destroys the flying icon.
			this.grantedHCAnimation.Cleanup();
			this.OnUpdateBalance();
			if(this.grantedHCIcon) {
				GameObject.Destroy(this.grantedHCIcon);
			}
		}

		// ---------------------------------------------------------------------

		private void PrepareLoadingClouds() {
			// Fragment infos must exist before the clouds are reset and revealed. The clouds are
			// then hidden or revealed with no animation.
			this.PrepareWorldFragmentInfos();
			this.loadingClouds.AssignCloudsToWorlds(this.worldsBoundary, this.GetWorldsDepth(), DEPTH_SPACE);
			this.ResetLoadingClouds();
			this.UpdateAllWorldCloudsVisibility(false);

			this.CheckLastVisibleLevel();
		}

		// ---------------------------------------------------------------------

		private void PrepareWorldFragmentInfos() {
			this.fragmentInfos = new List<FragmentInfo>();

			int worldCount = this.worldsBoundary.Length;
			this.worldFragmentInfos = new List<WorldFragmentsInfo>(worldCount);
			for(int i = 0; i < worldCount; i++) {
				this.worldFragmentInfos.Add(new WorldFragmentsInfo());
			}

			for(int i = 0; i < 29; i++) {
				Bounds fragmentBounds = this.mapViewManager.GetFragmentBounds(i);
				// Outside play mode every fragment counts as cached.
				bool cached = !Application.isPlaying || this.mapViewManager.IsFragmentCached(i);

				var fragment = new FragmentInfo();
				this.fragmentInfos.Add(fragment);
				fragment.cached = cached;
				fragment.index = i;

				// A fragment whose bounds touch several worlds is shared by them. Updating its
				// cached flag therefore affects each of those worlds.
				for(int j = 0; j < worldCount; j++) {
					if(this.worldsBoundary[j].Intersects(fragmentBounds)) {
						this.worldFragmentInfos[j].fragments.Add(fragment);
					}
				}
			}
		}

		private void PrepareControlPointsInfo() {
		}

		private void GetRelatedWorldsIndexes(Bounds bounds, List<int> outRelatedWorlds) {
			for(int i = 0, l = this.worldsBoundary.Length; i < l; i++) {
				if(this.worldsBoundary[i].Intersects(bounds)) {
					outRelatedWorlds.Add(i);
				}
			}
		}

		private void CleanupLoadingClouds() {
			// Nulling these disables cloud and notification updates until PrepareLoadingClouds
			// runs again.
			this.fragmentInfos = null;
			this.worldFragmentInfos = null;
		}

		private void OnAssetBundleClean() {
			// After a cache clean every loading cloud is reset first, and only worlds that are
			// still cached are revealed, without animation.
			this.UpdateCachedFlags();
			this.ResetLoadingClouds();
			this.UpdateAllWorldCloudsVisibility(false);

			this.CheckLastVisibleLevel();
		}

		private void OnFragmentCacheStateChanged() {
			// Reveals newly cached worlds with animation and checks the last visible level.
			this.UpdateCachedFlags();
			this.UpdateAllWorldCloudsVisibility(true);

			this.CheckLastVisibleLevel();
		}

		private void UpdateCachedFlags() {
			if(this.fragmentInfos != null) {
				for(int i = 0, l = this.fragmentInfos.Count; i < l; i++) {
					var fragmentInfo = this.fragmentInfos[i];
					// Relies on list position i matching fragment index i, which holds because the
					// list is built in index order.
					fragmentInfo.cached = this.mapViewManager.IsFragmentCached(i);
				}
			}

			if(this.worldFragmentInfos != null) {
				for(int i = 0, l = this.worldFragmentInfos.Count; i < l; i++) {
					int worldNumber = i + 1;

					var worldInfo = this.worldFragmentInfos[i];
					// This can turn a world back to not cached. UpdateAllWorldCloudsVisibility
					// only ever sets the flag to true.
					worldInfo.isCached = this.remoteContentManager.AreAllFragmentsDownloadedForWorldNumber(worldNumber);
				}
			}
		}

		private void OnMapViewFragmentCached(int fragmentIndex) {

			// The fragment index is used directly as a list index, so it must be below the number
			// of fragments built.
			var fragmentInfo = this.fragmentInfos[fragmentIndex];
			fragmentInfo.cached = true;

			this.UpdateAllWorldCloudsVisibility(true);

			this.CheckLastVisibleLevel();
		}

		private void OnVisibleMapFragmentChanged() {

			// Skips work while either side is inactive, since the view geometry is not meaningful
			// then.
			if(!this.isActiveAndEnabled || !this.mapViewManager.isActiveAndEnabled) {
				return;
			}

			UIScrollView mapScrollView = this.mapViewManager.ScrollView;

			UIPanel panel = mapScrollView.panel;
			Transform panelTransform = panel.transform;
			Vector4 finalClipRegion = panel.finalClipRegion;
			// Maps points from panel space into the level container's space, where the control
			// point positions live.
			var worldToLocal = this.levelControlPointsContainer.worldToLocalMatrix * panelTransform.localToWorldMatrix;

			// finalClipRegion holds the center in x,y and the size in z,w.
			float w = finalClipRegion.z;
			float h = finalClipRegion.w;
			float hw = w * 0.5f;
			float hh = h * 0.5f;

			Vector3 leftBottom = worldToLocal.MultiplyPoint(new Vector3(finalClipRegion.x - hw, finalClipRegion.y - hh));
			Vector3 dx = worldToLocal.MultiplyVector(new Vector3(w, 0));
			Vector3 dy = worldToLocal.MultiplyVector(new Vector3(0, h));

			this.cameraClipRegion[0] = leftBottom;
			this.cameraClipRegion[1] = leftBottom + dy;
			this.cameraClipRegion[2] = leftBottom + dx;
			// All four corners are transformed and min/max is taken, so rotation or flipping
			// between the spaces still gives a correct box.
			this.cameraClipRegion[3] = leftBottom + dy + dx;

			Vector3 minPosition, maxPosition;
			MathUtils.MinMax(out minPosition, out maxPosition, this.cameraClipRegion);

			int levelsCount = Math.Min(this.dataLibrary.AvailableLevelsCount, this.controlPointsInfo.Count);
			var prefabSize = this.levelPrefabBounds.size;
			var prefabCenter = this.levelPrefabBounds.center;
			// Widens the box by the prefab bounds. For example, size (100,80) and center (0,40)
			// move min by (-100,-40) and max by (0,40).
			minPosition = minPosition - prefabSize + prefabCenter;
			maxPosition = maxPosition + prefabCenter;

			var userData = this.dataLibrary.userData;
			for(int i = 0, l = this.controlPointsInfo.Count; i < l; i++) {
				var controlPoint = this.controlPointsInfo[i];

				var p = controlPoint.point.localPosition;
				// Only x and y are tested. Depth is ignored.
				bool inVisibleArea = p.x >= minPosition.x && p.y >= minPosition.y && p.x <= maxPosition.x && p.y <= maxPosition.y;
				// Only points whose in-view state changed are updated.
				if(inVisibleArea == controlPoint.isInVisibleArea) {
					continue;
				}

				controlPoint.isInVisibleArea = inVisibleArea;
				this.UpdateControlPointVisibility(controlPoint, userData);
			}
		}

		[ContextMenu("Reset loading clouds")]
		private void ResetLoadingClouds() {
			if(this.worldFragmentInfos != null) {
				for(int i = 0, l = this.worldFragmentInfos.Count; i < l; i++) {
					// Passes true for every world. UpdateAllWorldCloudsVisibility later passes
					// false for each world that is fully cached.
					this.loadingClouds.ChangeClouds(i /* i do not add 1: world index instead of num */, true, false);
				}
			}
		}

		// ---------------------------------------------------------------------

		private void UpdateAllWorldCloudsVisibility(bool animated) {
			var worldInfos = this.worldFragmentInfos;
			if(worldInfos == null) {
				return;
			}

			for(int i = 0, l = worldInfos.Count; i < l; i++) {
				int worldNumber = i + 1;

				var worldInfo = worldInfos[i];
				// A world is revealed only when all its local fragments are cached and the remote
				// manager also reports it downloaded.
				if(!worldInfo.allFragmentsCached) {
					continue;
				}

				if(!this.remoteContentManager.AreAllFragmentsDownloadedForWorldNumber(worldNumber)) {
					continue;
				}

				worldInfo.isCached = true;

				this.loadingClouds.ChangeClouds(i, false, animated);
			}

			// Обновить позицию уведомления
			Vector3 pos;
			// The notification moves to the next world that is still not cached.
			if(this.TryGetDownloadingNewWorldsNotificationPosition(out pos)) {
				this.SetLoadingWorldsNotificationTargetPosition(pos, true);
			}
		}

		private bool TryGetDownloadingNewWorldsNotificationPosition(out Vector3 position) {

			bool horizontal = this.mapViewManager.horizontal;

			var worldInfos = this.worldFragmentInfos;

			// Uses the first world, in index order, that is not cached, and places the
			// notification at the left edge for a horizontal map or the bottom edge otherwise. For
			// example, center (0,500) and extents (300,200) on a vertical map give (0,300).
			for(int i = 0, l = worldInfos.Count; i < l; i++) {
				var worldInfo = worldInfos[i];

				if(worldInfo.isCached) {
					continue;
				}

				Bounds cloudBounds = this.loadingClouds.GetWorldRelatedCloudBounds(i, this.loadingWorldsAnchor.parent);
				Vector3 extents = cloudBounds.extents;
				Vector3 offset = horizontal ? new Vector3(-extents.x, 0, 0) : new Vector3(0, -extents.y, 0);

				Vector3 center = cloudBounds.center;
				position = center + offset;
				return true;
			}

			position = Vector3.zero;
			return false;
		}

		private static Vector4 GetFragmentBounds(int fragmentIndex, int fragmentWidth, int fragmentHeight) {
			Vector2 center = GetFragmentCenter(fragmentIndex, fragmentWidth, fragmentHeight);
			return new Vector4(center.x, center.y, fragmentWidth, fragmentHeight);
		}

		private static Vector2 GetFragmentCenter(int fragmentIndex, int fragmentWidth, int fragmentHeight) {
			return new Vector2(0, (fragmentIndex + 0.5f) * fragmentHeight);
		}

		private void OnAllStarsAnimationComplete() {
			// Called through SafeCall, so an empty event is fine.
			DataUtils.SafeCall(this.onAllStarsAnimationCompleted);
		}

		public void OnUnlockAnimationComplete() {
			// Public and reached from scheduled calls, so a destroyed component returns without
			// raising the event.
			if(this == null) {
				return;
			}
			DataUtils.SafeCall(this.onUnlockAnimationCompleted);
		}

		private void SetLoadingWorldsNotificationVisible(bool visible, bool animated) {
			// Repeated calls with the same state do nothing, so visibility tweens are not
			// restarted.
			if(this.loadingWorldsNotificationIsVisible == visible) {
				return; // was set to desire state
			}

			this.loadingWorldsNotificationIsVisible = visible;
			if(this.remoteContentManager != null) {
				this.remoteContentManager.UpdateProgressBaseValues();
			}

			var container = this.loadingWorldsContainer;

			if(container != null) {

				var setAlpha = container.GetUI();
				var containerTransform = container.transform;

				// Tweens already on the container are disabled before new ones are started.
				container.DisableUITweens(true);

				if(animated) {
					if(visible) {
						this.loadingWorldsAnchor.localPosition = this.loadingWorldsNotificationTargetPosition;

						// A show starts at 10% scale. Alpha is reset to 0 only if the container
						// was inactive, so a re-show during a fade continues from the current
						// alpha.
						containerTransform.localScale = Vector3.one * 0.1f;
						if(!container.activeSelf) {
							setAlpha.alpha = 0.0f;
							container.SetActive(true);
						}
						var tweenAlpha = TweenAlpha.Begin(container, 0.3f, 1.0f);
						tweenAlpha.method = UITweener.Method.EaseOut;
						var scaleTween = TweenScale.Begin(container, 0.3f, Vector3.one);
						scaleTween.method = UITweener.Method.EaseOut;

					} else {
						var tweenAlpha = TweenAlpha.Begin(container, 0.3f, 0.0f);
						tweenAlpha.method = UITweener.Method.EaseIn;
						// Old finish handlers are dropped. A one-shot handler then deactivates the
						// container after the fade out.
						tweenAlpha.onFinished.Clear();
						EventDelegate.Add(tweenAlpha.onFinished, () => container.SetActive(false), true);
						var scaleTween = TweenScale.Begin(container, 0.3f, Vector3.one * 0.1f);
						scaleTween.method = UITweener.Method.EaseIn;

					}
				} else {
					if(visible) {
						this.loadingWorldsAnchor.localPosition = this.loadingWorldsNotificationTargetPosition;
						containerTransform.localScale = Vector3.one;
						setAlpha.alpha = 1.0f;
						container.SetActive(true);
					} else {
						setAlpha.alpha = 0.0f;
						container.SetActive(false);
					}
				}
			}
		}

		private void SetLoadingWorldsNotificationTargetPosition(Vector3 newPosition, bool animated) {

			if(this.loadingWorldsNotificationTargetPosition == newPosition) {
				return;
			}

			var loadingWorldsAnchor = this.loadingWorldsAnchor;
			var loadingWorldsAnchorGo = loadingWorldsAnchor.gameObject;
			this.loadingWorldsNotificationTargetPosition = newPosition;

			// While hidden, the position is only stored and is applied on the next show.
			if(this.loadingWorldsNotificationIsVisible) {
				if(animated) {
					TweenPosition position = TweenPosition.Begin(loadingWorldsAnchorGo, 0.6f, newPosition, false);
					position.method = UITweener.Method.EaseInOut;
				} else {
					loadingWorldsAnchor.localPosition = newPosition;
				}
			}
		}

		private void SetLoadingWorldsNotificationState(DownloadingWorldsNotificationState state) {
			// Exactly one of the two layouts is active. Error is anything other than Normal.
			bool isMain = state == DownloadingWorldsNotificationState.Normal;
			bool isError = !isMain;
			if(this.loadingWorldsStateNormal) {
				this.loadingWorldsStateNormal.SetActive(isMain);
			}
			if(this.loadingWorldsStateError) {
				this.loadingWorldsStateError.SetActive(isError);
			}
		}

		// ---------------------------------------------------------------------

		private void ShowDownloadingNewWorldsCompleted() {
			// Does nothing while the notice is already showing, so repeated download ends do not
			// restart it.
			if(this == null || !this.loadingWorldsCompletedNotification || this.loadingWorldsCompletedNotification.activeSelf) {
				return;
			}

			var pendingActions = this.pendingActions;
			if(pendingActions == null) {
				return;
			}

			if(this.loadingWorldsCompletedNotification == null) {
				return;
			}

			// Activated at alpha 0 and faded in by the sequence below.
			this.loadingWorldsCompletedNotification.SetActive(true);

			this.loadingWorldsCompletedNotification.SetUIAlpha(0);

			// actions
			var show = EaseSinOut.Give(FadenGUIObject.Give(1f, 0.2f));
			var wait = Wait.Give(2.6f);
			var hide = EaseSinIn.Give(FadenGUIObject.Give(0f, 0.2f));
			var callHide = Call.Give(delegate {
				if(this.loadingWorldsCompletedNotification) {
					this.loadingWorldsCompletedNotification.SetActive(false);
				}
			});

			// 0.2 s fade in, 2.6 s hold, 0.2 s fade out, then deactivate, about 3 seconds in
			// total.
			var sequenceAction = Sequence.Give(show, wait, hide, callHide);
			// The appended call removes the finished sequence from pendingActions. An abort cleans
			// up the same way and hides the notice.
			sequenceAction.AddAction(Call.Give(() => {
				if(this != null && pendingActions != null) {
					pendingActions.CancelAction(sequenceAction);
				}
			}));
			sequenceAction.onAbort += () => {
				if(this != null && pendingActions != null) {
					pendingActions.CleanupAction(sequenceAction);
					if(this.loadingWorldsCompletedNotification) {
						this.loadingWorldsCompletedNotification.SetActive(false);
					}
				}
			};
			// ---
			this.pendingActions.StartAction(sequenceAction, this.loadingWorldsCompletedNotification);
		}

		// ---------------------------------------------------------------------

		private void CheckLastVisibleLevel() {
			int lastVisibleLevel = this.LastVisibleLevelNumber();
			int prevLevel = this.previousLastVisibleLevel;

			// The event fires only on change, and the new value is stored first.
			if(prevLevel != lastVisibleLevel) {
				this.previousLastVisibleLevel = lastVisibleLevel;
				DataUtils.SafeCall(this.onLastVisibleLevelChange);
			}
		}

		// ---------------------------------------------------------------------

		private static int CompareByGameObjectName(Transform a, Transform b) {
			// Ordinal comparison by character code. For example, "10" sorts before "9".
			return string.Compare(a.name, b.name, StringComparison.Ordinal);
		}

		private static bool AllFragmentsCached(List<FragmentInfo> fragments) {
			int cachedCount = 0;
			int fragmentsCount = fragments.Count;
			for(int j = 0; j < fragmentsCount; j++) {
				if(fragments[j].cached) {
					cachedCount++;
				}
			}

			// An empty list reports true, so a world that no fragment touches counts as cached
			// locally.
			return cachedCount == fragmentsCount;
		}

		private static int CompareByYPosition(Transform tr1, Transform tr2) {
			// The arguments are swapped to get descending Y, so higher elements come first.
			return tr2.position.y.CompareTo(tr1.position.y);
		}

		// ---------------------------------------------------------------------

		// Static
		// -------------------------------------------------------------------------
		private class FragmentInfo {
			public int index;
			public bool cached;
		}

		private class WorldFragmentsInfo {

			public bool isCached;
			public readonly List<FragmentInfo> fragments = new List<FragmentInfo>();

			/// <summary>
			/// Recomputed on each read from the shared fragment flags.
			/// </summary>
			public bool allFragmentsCached {
				get {
					return AllFragmentsCached(this.fragments);
				}
			}
		}

		private class ControlPointInfo {
			public Transform point;
			public GameObject visibleInstance;

			public GameObject prefab;

			public bool unlockAnimationInProgress;
			public bool starsAnimationInProgress;
			public bool goldenGemAnimationInProgress;

			public bool isInVisibleArea;

			public string levelName;
			public string objectiveName;
			public int levelNumber;

			public int stars;

			/// <summary>
			/// True exactly while an instance exists.
			/// </summary>
			public bool isVisible {
				get {
					return this.visibleInstance != null;
				}
			}

			/// <summary>
			/// True while any of the three animations still needs the item to exist.
			/// </summary>
			public bool keepVisible {
				get {
					return this.unlockAnimationInProgress || this.starsAnimationInProgress || this.goldenGemAnimationInProgress;
				}
			}

			public MapItem mapItem {
				get {
					// Read only while visibleInstance is set, since it calls GetComponent on it.
					return this.visibleInstance.GetComponent<MapItem>();
				}
			}
		}
		// ---------------------------------------------------------------------

		private enum DownloadingWorldsNotificationState {
			Normal = 0,
			Error = 1
		}

		/// <summary>
		/// The depth gap between neighbouring height ranks. For example, rank 3 gets a depth offset
		/// of 60.
		/// </summary>
		private const int DEPTH_SPACE = 20;

		/// <summary>
		/// The delay before the diamond flight when it starts from OnEnable.
		/// </summary>
		private const float INITIAL_STAR_ANIMATION_DELAY = 0.5f;
		/// <summary>
		/// The one item chosen in OnEnable as the start of the diamond flight, or null when none
		/// was chosen.
		/// </summary>
		private MapItem dsMapItem;
		/// <summary>
		/// One-shot callback that releases dsMapItem's golden-gem flag. It is cleared before it
		/// runs.
		/// </summary>
		private Action onDsMapItemAnimationEnd = null;

		public static class Static {
			/// <summary>
			/// Returns null when no MapManager is alive. Otherwise the level number is clamped like
			/// GetLevelControlPoint.
			/// </summary>
			public static Transform LevelControlPoint(int levelNumber) {

				if(instance) {
					return instance.GetLevelControlPoint(levelNumber);
				}
				return null;
			}
		}

		private List<FragmentInfo> fragmentInfos;
		private DataLibrary dataLibrary;
		private RemoteContentManager remoteContentManager;
		private PopupFactory popupFactory;
		private List<WorldFragmentsInfo> worldFragmentInfos;
		private List<Transform> levelsControlPoints;
		private List<Transform> gatesControlPoints;
		/// <summary>
		/// Counts the item and diamond animations still running. The all-stars event fires when it
		/// reaches zero.
		/// </summary>
		private int starsAnimationsInProgressCount;

		/// <summary>
		/// The last requested notification position, applied when the notification is shown.
		/// </summary>
		private Vector3 loadingWorldsNotificationTargetPosition;
		/// <summary>
		/// Mirrors whether the notification was last set visible, and is used to skip repeated
		/// calls.
		/// </summary>
		private bool loadingWorldsNotificationIsVisible;

		/// <summary>
		/// Reset at the start of each OnEnable pass. These decide which item animates and when gold
		/// is paid.
		/// </summary>
		private bool anyLevelItemWillAnimate;
		private bool anyCrystalStarlWillAnimate;

		// -------------------------------------------------------------------------
		private GameObject grantedHCIcon;

		// -------------------------------------------------------------------------
		private GameObject diamondStarIcon;

		/// <summary> Иконка, которая летит вверх, занимая место HC большого кристала </summary>
		private ActionHolder grantedHCAnimation;

		private ActionHolder diamondStarAnimation;

		/// <summary> Last visible level to let us know when it changes </summary>
		private int previousLastVisibleLevel;
		/// <summary>
		/// Set in Awake and cleared in OnDestroy. Static.LevelControlPoint reads it.
		/// </summary>
		private static MapManager instance = null;

		// ---------------------------------------------------------------------

		private GameObjectPool pool;

		/// <summary>
		/// Built once in Initialize and index-aligned with levelsControlPoints.
		/// </summary>
		private List<ControlPointInfo> controlPointsInfo;
	}
}
