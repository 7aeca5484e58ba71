/*
 * Presents a match-3 board as Unity objects and gates player input while the board animates. Init
 * builds a view for every graph node, its gem and its child obstacles under one container, then
 * places that container and the gem camera so the current area is centred in a stageWidth by
 * stageHeight window. Input is locked while the anim counter or the force-lock counter is above
 * zero, and every change in that state dispatches touchLocked or touchUnlocked. Taps and swipes
 * from the detectors go through OnFirstClick and OnPairSwap, which select a gem, run a node
 * interaction, apply the active boost or dispatch m3InteractionSwap. Each m3OnResult is played
 * through the registered animators one after another, and once both anim and loop are back to zero
 * the view dispatches m3StartLoop.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Bubble.Extensions.Boosts;
using Bubble.Extensions.Obstacles;
using Bubble.Extensions.UberGem;
using UnityEngine;
using Garravel;

namespace Bubble
{
    public class StageView : MonoBehaviour
    {
        /// <summary>
        /// Init registers StartLevel for this event, and StartLevel re-sends it both to this
        /// object's components and through Evt.
        /// </summary>
        public const string startLevelEvent = "StartLevel";
        public const string lockViewEvent = "LockView";
        public const string unlockViewEvent = "UnlockView";
        public const string querryLocked = "QuerryLocked";

        /// <summary>
        /// Other code raises these to move the anim counter, which keeps touch locked while it is
        /// above zero.
        /// </summary>
        public const string increaseAnim = "IncreaseAnim";
        public const string decreaseAnim = "DecreaseAnim";

        /// <summary>
        /// Holds the prefabs by key for gems, node objects and obstacles; gem lookups are also
        /// cached in gemPrefabsLut.
        /// </summary>
        public GameObjectList prefabsList;

        public GameObject nodeViewPrefab;
        public GameObject spawnerViewPrefab;
        public GameObject portalViewPrefab;
        public GameObject finishLinePrefab;

        /// <summary>
        /// Parent of every node, gem and obstacle view. Init offsets it by (-stageWidth/2 + 0.5)
        /// and -nodesUnderCenter tiles; with 9 columns, 4 rows under centre and 50-unit tiles that
        /// is (-200, -200), so grid cell (4, 4) lands on the origin.
        /// </summary>
        public GameObject gemsContainer;

        /// <summary>
        /// Start looks up the camera that draws each panel's layer; gemsTopPanel3 is also the
        /// parent of finish lines.
        /// </summary>
        public Transform gemsBottomPanel;
        public Transform gemsTopPanel;
        public Transform gemsTopPanel2;
        public Transform gemsTopPanel3;
        public Transform gemsTopPanel3b;
        public Transform gemsTopPanel4;

        /// <summary>
        /// Init moves this transform, in tile units scaled by tileSize, to frame the current area.
        /// </summary>
        public Transform gemsGamera;

        /// <summary>
        /// Gem views are popped from this pool and pushed back to it; node and obstacle views are
        /// instantiated instead.
        /// </summary>
        public Garravel.Pool pool;
        public UISprite selectView;

        /// <summary>
        /// Awake sums these as under + 1 + above to get stageHeight, so the default 4 and 4 give 9
        /// visible rows.
        /// </summary>
        public int nodesUnderCenter = 4;
        public int nodesAboveCenter = 4;
        public int stageWidth = 9;
        public float tileSize = 50;

        /// <summary>
        /// Derived in Awake and never serialized, so any inspector value is replaced.
        /// </summary>
        [System.NonSerialized] [HideInInspector] public int stageHeight = 9;

        /// <summary>
        /// SwitchGem attaches an instance of this to gems that are diamond stars carrying a true
        /// "isSuper" flag.
        /// </summary>
        public GameObject superDsParticles;

        /// <summary>
        /// Filled by InstantiateNode through Add, so building a view twice for one node throws.
        /// </summary>
        public readonly Dictionary<Node, NodeView> viewByNode = new Dictionary<Node, NodeView>();
        /// <summary>
        /// GetNodeView falls back to this map; OnLoopEnd destroys every view it holds and clears
        /// it.
        /// </summary>
        public readonly Dictionary<Node, NodeView> viewByNodesToRemove = new Dictionary<Node, NodeView>();
        /// <summary>
        /// Live gem views, kept in step with NodeView.gemView by LinkGem and UnlinkGemView.
        /// </summary>
        public readonly Dictionary<Gem, GemView> viewByGem = new Dictionary<Gem, GemView>();
        /// <summary>
        /// Obstacle objects keyed by their model; a second instantiation for the same model
        /// overwrites the entry.
        /// </summary>
        public readonly Dictionary<BubbleObjectBase, GameObject> viewByNodeObject = new Dictionary<BubbleObjectBase, GameObject>();
        /// <summary>
        /// Views detached from their gem by UnlinkGemView but possibly still on screen; cleared at
        /// each loop end.
        /// </summary>
        public readonly Dictionary<Gem, GemView> gemsViewsWhichBeingCurrentlyRemoved = new Dictionary<Gem, GemView>();

        [System.NonSerialized] [HideInInspector] public Graph graph;
        [System.NonSerialized] [HideInInspector] public iBoard stage;

        /// <summary>
        /// One animator per result-action type; RegisterAnimator uses Add, so registering a type
        /// twice throws.
        /// </summary>
        private Dictionary<System.Type, IAnimator> animators = new Dictionary<System.Type, IAnimator>();

        /// <summary>
        /// Taken from this GameObject in Start; the boost setter dereferences both, so a boost must
        /// not be set before Start runs.
        /// </summary>
        [System.NonSerialized] [HideInInspector] public NodePairClickDetector clickDetector;
        [System.NonSerialized] [HideInInspector] public NodePairSwipeDetector swipeDetector;

        /// <summary>
        /// Init sets this to a callback that tries to start a replay with the string passed to
        /// Init.
        /// </summary>
        [System.NonSerialized] [HideInInspector] public EvtDelegate onStartFinish;
        /// <summary>
        /// Grid row shown at the bottom of the window; Init sets it and UpdateVisibleArea and
        /// SetVisibleNodesEnabled measure from it.
        /// </summary>
        [System.NonSerialized] [HideInInspector] public int currentLowPosY;
        [System.NonSerialized] [HideInInspector] public int oldLowPosY;
        /// <summary>
        /// Static, so it reflects the last instance to run Awake or OnDestroy.
        /// </summary>
        public static bool active { get; private set; }

        /// <summary>
        /// True while at least one animation is counted or at least one force-lock is still
        /// outstanding.
        /// </summary>
        public bool touchLocked
        {
            get
            {
                return anim > 0 || forceTouchLocked > 0;
            }
        }

        /// <summary>
        /// Result batches still being animated: OnResult adds one, and ProcessAnimations removes it
        /// once no animator is left.
        /// </summary>
        public int loop { get; private set; }
        public NodeView selected { get; private set; }

        /// <summary>
        /// Starts at 1, so input stays locked from creation until a matching ForceTouchUnlock.
        /// prevTouchLocked starts true to match, so the first event sent is touchUnlocked.
        /// </summary>
        private int _forceTouchLocked = 1;
        private bool prevTouchLocked = true;
        private int forceTouchLocked
        {
            get
            {
                return _forceTouchLocked;
            }
            set
            {
                _forceTouchLocked = value;
                CheckTouchLockedChange();
            }
        }

        /// <summary>
        /// Compares the cached state with the recomputed one and flips it only on a real change, so
        /// stacked locks send one event. Example: anim 0 and force-lock going from 1 to 0 makes
        /// touchLocked false against a cached true, and touchUnlocked is dispatched.
        /// </summary>
        private void CheckTouchLockedChange()
        {
            if (prevTouchLocked != touchLocked)
            {
                prevTouchLocked = !prevTouchLocked;

                if (prevTouchLocked)
                {
                    Evt.Dispatch("touchLocked");
                }
                else
                {
                    Evt.Dispatch("touchUnlocked");
                }
            }
        }

        private BoostController _boost;
        /// <summary>
        /// Swipes are enabled only while no boost is active. Setting the boost clears the current
        /// selection and any pending click or swipe state, so a pair begun before the change is not
        /// completed by it.
        /// </summary>
        public BoostController boost
        {
            get
            {
                return _boost;
            }
            private set
            {
                _boost = value;
                swipeDetector.enabled = _boost == null;
                DeselectSelected();
                clickDetector.Clear();
                swipeDetector.Clear();
            }
        }

        private int _anim = 0;

        /// <summary>
        /// Mirrors "above zero" into stage.viewAnim and dispatches "anim" on every set that leaves
        /// the count positive, including a drop from 2 to 1. A move from any nonzero value to zero
        /// calls OnAnimSet0, which may start the engine loop. The touch-lock check runs last so it
        /// sees the new count.
        /// </summary>
        public int anim
        {
            get
            {
                return _anim;
            }
            set
            {
                bool a0 = _anim != 0 && value == 0;
                _anim = value;
                if (stage != null)
                {
                    stage.viewAnim = _anim > 0;
                }

                if (_anim > 0)
                {
                    Evt.Dispatch("anim");
                }

                if (a0)
                {
                    OnAnimSet0();
                }

                CheckTouchLockedChange();
            }
        }

        /// <summary>
        /// Cache of gem prefabs indexed by the gem's integer key; a key outside 0..127 throws
        /// IndexOutOfRangeException.
        /// </summary>
        private GameObject[] gemPrefabsLut = new GameObject[128];

        /// <summary>
        /// Gem views already pushed back to the pool that still wait for ManualReuse; Update drains
        /// one per frame.
        /// </summary>
        private List<GemView> gemsToReuse = new List<GemView>(32);

        public bool GetTouchLocked()
        {
            return touchLocked;
        }

        /// <summary>
        /// Runs before Start and Init, so stageHeight is ready when Init computes the window.
        /// </summary>
        private void Awake()
        {
            active = true;
            stageHeight = nodesUnderCenter + 1 + nodesAboveCenter;
        }

        /// <summary>
        /// The result and balloon-frenzy listeners are registered here instead of OnEnable, so they
        /// stay active while the component is disabled and are removed only in OnDestroy.
        /// </summary>
        private void Start()
        {
            clickDetector = GetComponent<NodePairClickDetector>();
            swipeDetector = GetComponent<NodePairSwipeDetector>();

            Evt.Register<Result>("m3OnResult", OnResult);
            Evt.Register("startBalloonFrenzyEvent", OnBalloonFrenzyStart);

            // This local hides the pool field and is used only to log when the wave pool singleton
            // is absent.
            var pool = Garravel.MonoSingleton<FlexiWavePool>.instance;
            if (pool == null)
            {
                Debug.LogError("FlexiWavePool missing");
            }

            gemsCamera_m1 = NGUITools.FindCameraForLayer(gemsBottomPanel.gameObject.layer);
            gemsCamera_0 = NGUITools.FindCameraForLayer(gemsContainer.layer);
            gemsCamera_p1 = NGUITools.FindCameraForLayer(gemsTopPanel.gameObject.layer);
            gemsCamera_p2 = NGUITools.FindCameraForLayer(gemsTopPanel2.gameObject.layer);
            gemsCamera_p3 = NGUITools.FindCameraForLayer(gemsTopPanel3.gameObject.layer);
            gemsCamera_p4 = NGUITools.FindCameraForLayer(gemsTopPanel4.gameObject.layer);
        }

        /// <summary>
        /// Each listener added here is removed again in UnregisterListeners, which runs on disable
        /// and on destroy.
        /// </summary>
        private void OnEnable()
        {
            Evt.Register<Board.LoopEndState>("loopEnd", OnLoopEnd);
            Evt.Register<Gem, bool>("SwitchGem", SwitchGem);
            Evt.Register(lockViewEvent, ForceTouchLock);
            Evt.Register(unlockViewEvent, ForceTouchUnlock);
            Evt.Register<BoostController, bool>("boostButtonActive", OnBoostActivate);
            Evt.Register(querryLocked, GetTouchLocked);
            UICamera.onScreenResize += OnScreenResize;

            Evt.Register(increaseAnim, IncreaseAnim);
            Evt.Register(decreaseAnim, DecreaseAnim);

            Evt.Register("uber gem wants trigger engine loop", OnAnimationsFinish);
        }

        private void UnregisterListeners()
        {
            Evt.Unregister(querryLocked, GetTouchLocked);
            Evt.Unregister<Board.LoopEndState>("loopEnd", OnLoopEnd);
            Evt.Unregister<Gem, bool>("SwitchGem", SwitchGem);
            Evt.Unregister(lockViewEvent, ForceTouchLock);
            Evt.Unregister(unlockViewEvent, ForceTouchUnlock);
            Evt.Unregister<BoostController, bool>("boostButtonActive", OnBoostActivate);
            Evt.Unregister("uber gem wants trigger engine loop", OnAnimationsFinish);
            UICamera.onScreenResize -= OnScreenResize;

            Evt.Unregister(increaseAnim, IncreaseAnim);
            Evt.Unregister(decreaseAnim, DecreaseAnim);
        }

        private void OnDisable()
        {
            UnregisterListeners();
        }

        /// <summary>
        /// Only sets a flag; the panels are rebuilt on the next FixedUpdate, so several resize
        /// events in a row cost one rebuild.
        /// </summary>
        private void OnScreenResize()
        {
            refreshDrawCalls = true;
        }

        /// <summary>
        /// Once the frenzy event arrives, OnFirstClick rejects every tap.
        /// </summary>
        bool balloonFrenzy;
        private void OnBalloonFrenzyStart()
        {
            balloonFrenzy = true;
        }

        private bool refreshDrawCalls;

        /// <summary>
        /// Reuse runs only if the view still reports needReuseEvent; InstantiateGem applies the
        /// same check when it pops a view from the pool.
        /// </summary>
        private void Update()
        {
            if (gemsToReuse.Count > 0)
            {
                GemView gemView = Garravel.ListExtensions.PopFirst(gemsToReuse);
                if (gemView.needReuseEvent)
                {
                    gemView.ManualReuse();
                }
            }
        }

        private void FixedUpdate()
        {
            RefreshDrawCalls();
        }

        /// <summary>
        /// Clears the flag first, then refills and dirties the draw calls of every NGUI panel.
        /// </summary>
        private void RefreshDrawCalls()
        {
            if (refreshDrawCalls)
            {
                refreshDrawCalls = false;

                foreach (var panel in UIPanel.list)
                {
                    panel.FillAllDrawCalls();
                    panel.SetDirty();
                }
            }
        }

        /// <summary>
        /// Removes the listeners from Start and Init as well as the OnEnable ones, drops references
        /// and clears all view maps, so no delayed callback can reach old views through them.
        /// </summary>
        private void OnDestroy()
        {
            Evt.Unregister<Result>("m3OnResult", OnResult);
            Evt.Unregister(startLevelEvent, StartLevel);
            Evt.Unregister("startBalloonFrenzyEvent", OnBalloonFrenzyStart);

            UnregisterListeners();

            graph = null;
            stage = null;

            clickDetector = null;
            swipeDetector = null;

            onStartFinish = null;

            viewByNode.Clear();
            viewByNodesToRemove.Clear();
            viewByGem.Clear();
            gemsViewsWhichBeingCurrentlyRemoved.Clear();
            viewByNodeObject.Clear();

            selected = null;
            animators = null;

            _boost = null;

            active = false;
        }

        /// <summary>
        /// Goes through the anim property so viewAnim, the events and the touch-lock check all run.
        /// </summary>
        private void IncreaseAnim()
        {
            anim += 1;
        }

        private void DecreaseAnim()
        {
            anim -= 1;
        }

        /// <summary>
        /// Counted rather than a flag, so each lock needs its own unlock. Example: from the initial
        /// 1, two locks make 3, and input unlocks only after three unlocks, provided anim is also
        /// zero.
        /// </summary>
        public void ForceTouchLock()
        {
            forceTouchLocked++;
        }

        public void ForceTouchUnlock()
        {
            forceTouchLocked--;
        }

        private bool started;

        /// <summary>
        /// Returns early once StartLevel has run. Otherwise it builds all views, positions the
        /// container and camera, locks every node and unlocks only the visible ones, and registers
        /// StartLevel last so the level cannot start before the views exist.
        /// </summary>
        public void Init(iBoard stage, string replayString = null)
        {
            if (started)
            {
                return;
            }

            this.stage = stage;
            graph = stage.graph;

            // Sent before any view is built so sibling components hold this reference while nodes
            // are created; RequireReceiver logs an error when nothing handles it.
            gameObject.SendMessage("SetStageView", this, SendMessageOptions.RequireReceiver);

            foreach (Node node in graph.nodes)
            {
                NodeView nodeView = InstantiateNode(node);
                if (node.gem != null)
                {
                    var gemView = InstantiateGem(nodeView, node.gem);
                    // Gems on spawner nodes are created fully transparent so they stay hidden
                    // until they drop out.
                    if (node.spawner)
                    {
                        var widg = gemView.anchor.GetComponent<UIWidget>();
                        if (widg)
                        {
                            widg.alpha = 0f;
                        }
                    }
                }
                foreach (var item in node.childs)
                {
                    InstantiateNodeObject(nodeView, item.Value as INodeObject);
                }
            }

            Vector3 gemsContainerPosition = new Vector3((-stageWidth / 2f + 0.5f) * tileSize,
                                                        -nodesUnderCenter * tileSize);
            gemsContainer.transform.localPosition = gemsContainerPosition;

            SetAllNodesEnabled(false);

            GraphArray a = graph.array;
            Vector4i area = a.currentArea;

            // g is 1 when the lowest row holds only hidden nodes, so that row is skipped. sh is
            // the number of spare window rows. Example: stageHeight 9, area.w 6 (seven rows), g 0
            // gives sh = 2, so the camera drops one tile and the seven rows are centred.
            int g = graph.LowestRowContainsOnlyHiddenNodes() ? 1 : 0;
            int sh = stageHeight - (area.w + 1 - g);
            currentLowPosY = area.y + g;
            // Centres the area's columns. Example: stageWidth 9, area.x 0, area.z 6 (seven
            // columns) gives x = -1, so the camera moves one tile left and columns 0 to 6 centre
            // on column 3.
            float x = area.x - (stageWidth - area.z - 1f) / 2f;

            // When the area is taller than the window, sh is not positive and no centring shift is
            // applied, so the view stays aligned to currentLowPosY.
            gemsGamera.transform.localPosition = (Vector3.up * (currentLowPosY - (sh > 0 ? (sh * 0.5f) : 0)) + Vector3.right * x) * tileSize;

            UpdateVisibleArea();
            SetVisibleNodesEnabled(true, false);

            gameObject.SendMessage("OnStageInit");

            onStartFinish = () =>
            {
                gameObject.SafeComponent<Replay>().TryStartReplay(replayString, this);

            };

            // StartLevel is registered only after this, so a start event sent earlier is not seen.
            gameObject.SendMessage("PrepareMultiAreasPresentation");
            Evt.Register(startLevelEvent, StartLevel);
        }

        /// <summary>
        /// Detaches the view from its node and from viewByGem and parks it under the gem in the
        /// removal map; Remove before Add replaces an older parked view instead of throwing.
        /// </summary>
        public void UnlinkGemView(NodeView nodeView, GemView gemView, Gem gem)
        {
            nodeView.gemView = null;
            gemView.parent = null;
            viewByGem.Remove(gem);
            gemView.gem = null;

            gemsViewsWhichBeingCurrentlyRemoved.Remove(gem);
            gemsViewsWhichBeingCurrentlyRemoved.Add(gem, gemView);
        }

        /// <summary>
        /// Prefabs found through the gem's integer key are cached, while a custom key is looked up
        /// every call. With link false the view is placed and initialised but neither the NodeView
        /// nor viewByGem refers to it.
        /// </summary>
        public GemView InstantiateGem(NodeView nodeView, Gem gem, string customKey = null, bool link = true)
        {
                GameObject prefab;
                if (string.IsNullOrEmpty(customKey))
                {
                    int code = gem._key_int;

                    prefab = gemPrefabsLut[code];
                    if (prefab == null)
                    {
                        gemPrefabsLut[code] = prefab = prefabsList.GetObject(gem.key);
                    }
                }
                else
                {
                    prefab = prefabsList.GetObject(customKey);
                }
            GameObject gemObject = pool.PopInstance(prefab, gemsContainer);
            GemView gemView = gemObject.GetComponent<GemView>();

            if (gemView.needReuseEvent)
            {
                gemView.ManualReuse();
            }

            // x and y come from the node view, while z stays the prefab's own so depth ordering
            // matches the prefab.
            Vector3 nodePosition = nodeView.gameObject.transform.localPosition;
            nodePosition.z = prefab.transform.localPosition.z;
            gemObject.transform.localPosition = nodePosition;
            // Stored so PushGemBack returns the object to the pool bucket of the prefab it came
            // from.
            gemView.prefabRef = prefab;
            gemView.InitWithGem(gem, nodeView);
            if (link)
            {
                LinkGem(gemView);
            }
            return gemView;
        }

        /// <summary>
        /// Flags the view and queues it so Update calls ManualReuse on a later frame, then returns
        /// the object to the pool.
        /// </summary>
        public void PushGemBack(GemView gemView)
        {
            gemView.needReuseEvent = true;
            gemsToReuse.Add(gemView);
            pool.PushInstance(gemView.prefabRef, gemView.gameObject);
        }

        /// <summary>
        /// Relies on InitWithGem having set parent and gem. Remove before Add overwrites an
        /// existing entry for the same gem instead of throwing.
        /// </summary>
        public void LinkGem(GemView gemView)
        {
            gemView.parent.gemView = gemView;
            viewByGem.Remove(gemView.gem);
            viewByGem.Add(gemView.gem, gemView);
        }

        /// <summary>
        /// Returns null for a null object. otherKey replaces the object's own prefab key. The
        /// object must be a BubbleObjectBase, since the map lookup uses the cast result as its key
        /// and a null key throws.
        /// </summary>
        public GameObject InstantiateNodeObject(NodeView nodeView, INodeObject inodeObject, string otherKey = null, Transform otherParent = null)
        {
            if (inodeObject != null)
            {
                string key = string.IsNullOrEmpty(otherKey) ? inodeObject.key : otherKey;

                GameObject obstacleObject = prefabsList.GetObject(key).InstantiateWithParent(gemsContainer);
                obstacleObject.transform.localPosition = nodeView.transform.localPosition;
                BubbleObjectBase bob = inodeObject as BubbleObjectBase;

                if (viewByNodeObject.ContainsKey(bob))
                {
                    viewByNodeObject[bob] = obstacleObject;
                }
                else
                {
                    viewByNodeObject.Add(bob, obstacleObject);
                }
                // Sent in this order with DontRequireReceiver, so a prefab may handle any subset
                // of the three.
                obstacleObject.SendMessage("InitWithNodeView", nodeView, SendMessageOptions.DontRequireReceiver);
                obstacleObject.SendMessage("SetParentView", this, SendMessageOptions.DontRequireReceiver);
                obstacleObject.SendMessage("SetNodeObject", inodeObject, SendMessageOptions.DontRequireReceiver);
                return obstacleObject;
            }

            return null;
        }

        public void RegisterAnimator(IAnimator animator, System.Type type)
        {
            animators.Add(type, animator);
        }

        /// <summary>
        /// Returns true when the tap was used. While no animation runs and no frenzy is active it
        /// tries, in order: a node interaction, the active boost, then plain gem selection.
        /// </summary>
        public bool OnFirstClick(NodeView view)
        {
            if (anim == 0 && !balloonFrenzy)
            {
                DeselectSelected();

                if (view.node.interactionEnabled)
                {
                    // The interaction calls this back. It releases the anim hold, and for a match
                    // it listens to m3OnResult only for the length of DestroyMatch. If the first
                    // result seen has an empty list it sends matchAnimDestroy, since no animator
                    // would play that match; rec makes later results count for nothing.
                    Action<Match> del = delegate (Match match)
                    {
                        anim--;
                        if (match != null)
                        {
                            bool rec = false;
                            EvtDelegate<Result> del1 = delegate (Result result)
                            {
                                if (result != null && result.list.Count == 0 && !rec)
                                {
                                    Evt<Match>.Dispatch("matchAnimDestroy", match);
                                }
                                rec = true;
                            };

                            Evt.Register<Result>("m3OnResult", del1);
                            stage.DestroyMatch(match, false);
                            Evt.Unregister<Result>("m3OnResult", del1);
                        }
                    };

                    // Held before PerformInteraction so input stays locked until the callback
                    // releases it, even if that callback runs synchronously.
                    anim++;
                    view.node.PerformInteraction(del);
                    DeselectSelected();
                    clickDetector.Clear();
                    swipeDetector.Clear();
                    return true;
                }

                // requireGem needs a gem, and for swap and pin boosts that gem must allow the
                // boost; swap also needs the node not move-out-locked. requireGemOrObstacle passes
                // on any obstacle, or else on a gem under the same per-boost checks, any gem being
                // enough for other boosts. Boosts with neither flag accept any node.
                if (boost != null)
                {
                    bool requirementsMet = false;
                    if (boost.requireGem)
                    {
                        requirementsMet = !(view.node.gem == null);
                        if (requirementsMet)
                        {
                            if (boost is BoostSwap)
                            {
                                requirementsMet = view.node.gem.GetBoostSwapEnabled() && !view.node.moveOutLocked;
                            }
                            else if (boost is BoostPin)
                            {
                                requirementsMet = view.node.gem.GetBoostPinEnabled();
                            }
                        }
                    }
                    else if (boost.requireGemOrObstacle)
                    {
                        requirementsMet = ObstacleController.ContainsAnyObstacle(view.node);
                        if (!requirementsMet && view.node.gem != null)
                        {
                            if (boost is BoostSwap)
                            {
                                requirementsMet = view.node.gem.GetBoostSwapEnabled() && !view.node.moveOutLocked;
                            }
                            else if (boost is BoostPin)
                            {
                                requirementsMet = view.node.gem.GetBoostPinEnabled();
                            } else {
                                requirementsMet = true;
                            }
                        }
                        else
                        {
                            requirementsMet = ObstacleController.ContainsAnyObstacle(view.node);
                        }
                    }
                    else
                    {
                        requirementsMet = true;
                    }

                    if (requirementsMet)
                    {
                        var nodeList = new List<Node>() { view.node };
                        bool canPerform = boost.CanPerform(nodeList);
                        if (canPerform)
                        {
                            anim++;
                            Evt<BoostController>.Dispatch("boostHasBeenApplied", boost);
                            // Pin boosts wait for the dart animation's returned duration and other
                            // boosts for 0.1 s. The callback stops if this view was destroyed and
                            // re-reads boost, since it may have been cleared during the wait.
                            Garravel.Delayed.Call(boost is BoostPin ? GemExplosionsFacade.instance.dartAnimation.PlayWithTarget(view, this) : 0.1f, () =>
                            {
                                if (this == null)
                                {
                                    return;
                                }

                                if (boost != null)
                                {
                                    boost.Perform(nodeList);
                                    boost = null;
                                }

                                anim--;
                            });
                        }
                        // A swap boost that cannot act on one node keeps that node selected and
                        // glowing as the first half of a pair.
                        if (!canPerform && boost is BoostSwap)
                        {
                            SelectWithGlow(view);
                        }
                        return requirementsMet;
                    }
                }
                else if (view.node.gem != null && !view.node.moveOutLocked)
                {
                    Select(view);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Ignored while anything animates. With a boost active and its gem rules met, the pair
        /// goes to the boost; if those rules fail, the pair falls through to an ordinary swap.
        /// </summary>
        public void OnPairSwap(NodeView view1, NodeView view2)
        {
            if (anim == 0)
            {
                Action deselect = delegate ()
                {
                    DeselectSelected();
                    clickDetector.Clear();
                    swipeDetector.Clear();
                };


                if (boost != null)
                {
                    // Passes when the boost needs no gem, or when both nodes hold gems and, for a
                    // swap boost, both gems allow swapping and neither node is move-out-locked.
                    if (!boost.requireGem || (view1.node.gem != null && view2.node.gem != null && (boost is BoostSwap ? (view1.node.gem.GetBoostSwapEnabled() && !view1.node.moveOutLocked && view2.node.gem.GetBoostSwapEnabled() && !view2.node.moveOutLocked) : true)))
                    {
                        var pair = new List<Node>() { view1.node, view2.node };
                        bool boostCanPerform = boost.CanPerform(pair);
                        if (boostCanPerform)
                        {
                            anim++;
                            Garravel.Delayed.Call(0.1f, () =>
                            {
                                if (this == null)
                                {
                                    return;
                                }
                                deselect();
                                // The applied event is sent only when Perform reports success, but
                                // the boost is cleared either way.
                                if (boost != null && boost.Perform(pair))
                                {
                                    Evt<BoostController>.Dispatch("boostHasBeenApplied", boost);
                                }

                                boost = null;
                                anim--;
                            });
                        }
                        else
                        {
                            deselect();
                        }
                        return;
                    }
                }

                deselect();
                StartMatch3EngineLoop(view1.node, view2.node);
            }
        }

        /// <summary>
        /// Checks live views first, then views waiting for removal, and returns null when neither
        /// map has the node.
        /// </summary>
        public NodeView GetNodeView(Node node)
        {
            return viewByNode.ContainsKey(node) ? viewByNode[node] : viewByNodesToRemove.ContainsKey(node) ? viewByNodesToRemove[node] : null;
        }

        public void StartMatch3EngineLoop(Node node1, Node node2)
        {
            Evt<Node, Node, bool>.Dispatch("m3InteractionSwap", node1, node2, false);
        }

        /// <summary>
        /// area.w is an inclusive extent, so stageHeight - 1 gives stageHeight rows. Example:
        /// currentLowPosY 2 and stageHeight 9 show rows 2 to 10.
        /// </summary>
        public void UpdateVisibleArea()
        {
            GraphArray a = graph.array;
            Vector4i area = a.currentArea;

            a.SetVisibleArea(new Vector4i(area.x, currentLowPosY, area.z, stageHeight - 1));
        }

        /// <summary>
        /// nextSubLevel targets the previous area index; an index out of range does nothing. The
        /// window rows are clamped to the area. Example: currentLowPosY 2, stageHeight 9, area.y 0
        /// and w 12 give rows 2 to 10. The current area index is restored before returning, and
        /// spawners are skipped.
        /// </summary>
        public void SetVisibleNodesEnabled(bool enable, bool nextSubLevel)
        {
            GraphArray a = stage.graph.array;

            int prevAreaIndex = a.currentAreaIndex;
            int newAreaIndex = nextSubLevel ? a.currentAreaIndex - 1 : a.currentAreaIndex;

            if (newAreaIndex < 0 || newAreaIndex >= a.amountOfAreas)
            {
                return;
            }

            a.SetTo(newAreaIndex);
            Vector4i area = a.currentArea;

            int left = area.x;
            int right = area.x + area.z;
            int bottom = Mathf.Max(currentLowPosY, area.y);
            int top = Mathf.Min(currentLowPosY + stageHeight - 1, area.y + area.w);

            for (int x = left; x <= right; x++)
            {
                for (int y = bottom; y <= top; y++)
                {
                    Node node = a[x, y, newAreaIndex];
                    if (node != null && !node.spawner)
                    {
                        if (enable)
                        {
                            node.Unlock();
                        }
                        else
                        {
                            node.Lock();
                        }
                    }
                }
            }

            a.SetTo(prevAreaIndex);
        }

        /// <summary>
        /// Walks every area from Rewind through Next using global coordinates, skipping spawners;
        /// do-while handles the first area even when Next finds no other. The prior area index is
        /// restored at the end.
        /// </summary>
        public void SetAllNodesEnabled(bool enable)
        {
            GraphArray a = stage.graph.array;
            int prevAreaIndex = a.currentAreaIndex;

            a.Rewind();
            do
            {
                Vector4i area = a.currentArea;
                for (int x = area.x; x <= area.x + area.z; x++)
                {
                    for (int y = area.y; y <= area.y + area.w; y++)
                    {
                        Node node = a.GetGlobalNode(x, y);
                        if (node != null && !node.spawner)
                        {
                            if (enable)
                            {
                                node.Unlock();
                            }
                            else
                            {
                                node.Lock();
                            }
                        }
                    }
                }
            }
            while (a.Next());

            a.SetTo(prevAreaIndex);
        }

        /// <summary>
        /// Ignored before the level starts. Destroys the node views queued for removal and clears
        /// both removal maps; if no one consumed the loop end, it tries an automatic replay swap
        /// and marks the state consumed if that succeeds.
        /// </summary>
        public void OnLoopEnd(Board.LoopEndState state)
        {
            if (stage == null || !stage.started)
            {
                return;
            }

            foreach (var item in viewByNodesToRemove)
            {
                GameObject.Destroy(item.Value.gameObject);
            }

            viewByNodesToRemove.Clear();
            gemsViewsWhichBeingCurrentlyRemoved.Clear();

            if (!state.consumed)
            {
                state.consumed = gameObject.SafeComponent<Replay>().TryAutoReplaySwap();
            }
        }

        /// <summary>
        /// Spawner nodes take the spawner prefab at widget depth -19 so they draw behind other
        /// widgets; otherwise portals and plain nodes take their own prefabs. Position is grid cell
        /// times tileSize with the prefab's z, so cell (3, 2) at tile 50 sits at (150, 100).
        /// </summary>
        public NodeView InstantiateNode(Node node)
        {
            GameObject nodeObject;

            if (node.spawner)
            {
                nodeObject = spawnerViewPrefab.InstantiateWithParent(gemsContainer);

                var widg = nodeObject.GetComponent<UIWidget>();
                if (widg)
                {
                    widg.depth = -19;
                }
            }
            else
            {
                if (node.portal)
                {
                    nodeObject = portalViewPrefab.InstantiateWithParent(gemsContainer);
                }
                else
                {
                    nodeObject = nodeViewPrefab.InstantiateWithParent(gemsContainer);
                }
            }

            var z = nodeObject.transform.localPosition.z;
            nodeObject.transform.localPosition = new Vector3(node.position.x * tileSize, node.position.y * tileSize, z);

            NodeView nodeView = nodeObject.GetComponent<NodeView>();
            nodeView.InitWithNode(node, this);

            viewByNode.Add(node, nodeView);

            // A finish line is drawn only under a goal node whose lower neighbour is missing or
            // not a goal, so each goal column gets one line at its bottom edge, half a tile below
            // the node; goal nodes on row 0 get none.
            if (node.GetIsGoal())
            {
                if (node.position.y > 0)
                {
                    Node bellow = stage.graph.array.GetGlobalNode(node.position.x, node.position.y - 1);
                    if (bellow == null || !(bellow.GetIsGoal()))
                    {
                        GameObject goal = finishLinePrefab.InstantiateWithParent(gemsTopPanel3.gameObject);
                        UIFollow follow = goal.AddComponent<UIFollow>();
                        follow.target = nodeObject.transform;
                        follow.SetLocalOffset(-Vector3.up * 0.5f * tileSize);
                    }
                }
            }

            return nodeView;
        }

        public static void InstantiateWave(GameObject prefab, Vector3 position)
        {
            var wave = Garravel.MonoSingleton<FlexiWavePool>.instance.InstantiateWave(prefab, position);
            wave.PerformWaveActivities();
        }

        /// <summary>
        /// Ignored before the level starts. A deactivation clears the boost only if it is the
        /// current one, so an older boost switching off does not cancel a newer one.
        /// </summary>
        private void OnBoostActivate(BoostController boostController, bool active)
        {
            if (!stage.started)
            {
                return;
            }

            if (active)
            {
                boost = boostController;
            }
            else
            {
                if (boost == boostController)
                {
                    boost = null;
                }
            }
        }

        /// <summary>
        /// Cameras for the bottom panel, the container and the top panels, found from their layers
        /// in Start.
        /// </summary>
        [System.NonSerialized] [HideInInspector] public Camera gemsCamera_m1;
        [System.NonSerialized] [HideInInspector] public Camera gemsCamera_0;
        [System.NonSerialized] [HideInInspector] public Camera gemsCamera_p1;
        [System.NonSerialized] [HideInInspector] public Camera gemsCamera_p2;
        [System.NonSerialized] [HideInInspector] public Camera gemsCamera_p3;
        [System.NonSerialized] [HideInInspector] public Camera gemsCamera_p4;

        /// <summary>
        /// Runs once; the started flag also makes later Init calls return at once.
        /// </summary>
        private void StartLevel()
        {
            if (started)
            {
                return;
            }

            started = true;

            gameObject.SendMessage(startLevelEvent);
            Evt.Dispatch(startLevelEvent);
        }

        /// <summary>
        /// Replaces a gem's view with a fresh one from the gem's current key at the old on-screen
        /// position. Unlinking first matters, because InstantiateGem links the new view into the
        /// same node and map slot. The old view is parked in the removal map, optionally given to
        /// the new view as a stub, and then pushed back to the pool.
        /// </summary>
        private void SwitchGem(Gem gem, bool setStub)
        {
            if (!stage.started)
            {
                return;
            }

            if (!viewByGem.ContainsKey(gem))
            {
                return;
            }

            Node node = gem.parent;
            GemView gemView = viewByGem[gem];
            Vector3 localPosition = gemView.transform.localPosition;

            NodeView nodeView = GetNodeView(node);
            UnlinkGemView(nodeView, gemView, gem);

            GemView newGemView = InstantiateGem(nodeView, gem);

            object isSuper;
            if (gem.isDiamodStar && gem.ext.TryGetValue("isSuper", out isSuper) && isSuper != null && (bool)isSuper)
            {
                if (superDsParticles)
                {
                    // The particles go into the view's trash list and are disabled by its destroy
                    // flash.
                    var superParticles = superDsParticles.InstantiateWithParent(newGemView.gameObject);
                    newGemView.trash.Add(superParticles);
                    var flash = newGemView.gameObject.SafeComponent<OnDestroyFlash>();
                    flash.gameObjectsToDisable.Add(superParticles);
                }
            }

            newGemView.transform.localPosition = localPosition;
            if (setStub)
            {
                var swap = newGemView.GetComponent<GemStubView>();
                if (swap)
                {
                    swap.SetStub(gemView);
                }
            }

            PushGemBack(gemView);
        }
        /// <summary>
        /// The list is copied so the animators work on their own list and not on the result's.
        /// </summary>
        private void OnResult(Result result)
        {
            if (!stage.started)
            {
                return;
            }

            List<Result.ResultAction> actions = new List<Result.ResultAction>(result.list);

            loop++;
            ProcessAnimations(actions);
        }

        /// <summary>
        /// Hands the whole list to the animator of the first action type that has one, holding anim
        /// until its callback, which then rescans. The chain ends only when no remaining action has
        /// an animator; then the batch is closed in loop and the engine loop may restart.
        /// </summary>
        private void ProcessAnimations(List<Result.ResultAction> actions)
        {
            foreach (var action in actions)
            {
                System.Type type = action.GetType();
                if (animators.ContainsKey(type))
                {
                    animators[type].Animate(actions, delegate (int loopCount)
                    {
                        if (this)
                        {
                            anim--;
                            ProcessAnimations(actions);
                        }
                    });
                    anim++;

                    return;
                }
            }

            loop--;
            OnAnimationsFinish();
        }

        private void OnAnimSet0()
        {
            OnAnimationsFinish();
        }

        /// <summary>
        /// Starts the engine loop only when no animation is counted and no result batch is open;
        /// the uber gem event also calls this.
        /// </summary>
        private void OnAnimationsFinish()
        {
            if (anim == 0 && loop == 0)
            {
                Evt.Dispatch("m3StartLoop");
            }
        }

        /// <summary>
        /// Clears selected before sending UnHighlightGem, so receivers see no current selection;
        /// RequireReceiver logs an error when no component handles it.
        /// </summary>
        private void DeselectSelected()
        {
            if (selected)
            {
                selected.Select(false);
                var selectedTemp = selected;
                selected = null;
                SendMessage("UnHighlightGem", selectedTemp, SendMessageOptions.RequireReceiver);
            }
        }

        /// <summary>
        /// Does not deselect the previous view; OnFirstClick calls DeselectSelected before reaching
        /// this.
        /// </summary>
        private void Select(NodeView view)
        {
            selected = view;
            selected.Select(true);
            SoundManager.instance.PlaySound(SoundType.effect_gem_tap);
        }

        private void SelectWithGlow(NodeView view)
        {
            Select(view);
            SendMessage("HighLightGem", view, SendMessageOptions.RequireReceiver);
        }

        /// <summary>
        /// Projects the point to the screen with cam1 and back into the world with cam2, so an
        /// object moved between layers drawn by different cameras keeps its screen position.
        /// </summary>
        public Vector3 LocalPositionAfterReparent(Transform tr, Transform newParent, Camera cam1, Camera cam2)
        {
            return newParent.InverseTransformPoint(cam2.ScreenToWorldPoint(cam1.WorldToScreenPoint(tr.position)));
        }

        /// <summary>
        /// Builds a report of mismatches between model and views for every non-spawner node: no
        /// node view, gem parent not this node, no gem view on the node view, no viewByGem entry,
        /// or the two gem views differ. When both differing views are null or gemless it is not
        /// reported, and the missing gem view error is dropped as well.
        /// </summary>
        private string Validate(ref bool errors)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Node n in graph.array)
            {
                if (n != null && !n.spawner)
                {
                    NodeView v = null;

                    if (!viewByNode.ContainsKey(n))
                    {
                        sb.Append("[01] ViewByNode collection doesn't contain view for node: " + n.ToString() + "\n");
                    }
                    else
                    {
                        v = viewByNode[n];
                    }

                    if (n.gem != null)
                    {
                        string err02 = null;
                        string err03 = null;
                        string err04 = null;
                        string err05 = null;

                        if (n.gem.parent != n)
                        {
                            err02 = "[02] Gem's parent is not node which contains them: " + n.ToString() + "\n";
                        }

                        GemView v1 = v != null ? v.gemView : null;
                        if (!v1)
                        {
                            err03 = "[03] NodeView doesn't contain GemView: " + n.ToString() + "\n";
                        }

                        GemView v2 = null;
                        if (viewByGem.ContainsKey(n.gem))
                        {
                            v2 = viewByGem[n.gem];
                        }
                        else
                        {
                            err04 = "[04] ViewByGem collection doesn't contain view for gem: " + n.ToString() + "\n";
                        }

                        if (v1 != v2)
                        {
                            bool nullCheck1 = v1 == null || v1.gem == null;
                            bool nullCheck2 = v2 == null || v2.gem == null;

                            if (nullCheck1 && nullCheck2)
                            {
                                err03 = null;
                            }
                            else
                            {
                                err05 = "[05] GemView in ViewByGem collection is different than GemView in NodeView: " + n.ToString() +
                                                ", gem1:" + (nullCheck1 ? "(null)" : v1.gem.key) +
                                                ", gem2:" + (nullCheck2 ? "(null)" : v2.gem.key) + "\n";
                            }
                        }

                        if (!string.IsNullOrEmpty(err02))
                        {
                            sb.Append(err02);
                        }

                        if (!string.IsNullOrEmpty(err03))
                        {
                            sb.Append(err03);
                        }

                        if (!string.IsNullOrEmpty(err04))
                        {
                            sb.Append(err04);
                        }

                        if (!string.IsNullOrEmpty(err05))
                        {
                            sb.Append(err05);
                        }
                    }
                }
            }

            errors = sb.Length > 0;

            if (errors)
            {
                return "Stage Validation Log:\n" + sb.ToString();
            }

            return "Stage Validation Log: OK!";
        }
    }
}
