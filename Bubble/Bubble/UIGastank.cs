/*
 * Drives a draggable gas tank booster widget in Unity/NGUI. Its fill bar shows two user-data
 * counters summed against a capacity, and only when the bar is exactly full can the player press
 * it, drag it over the board and release it to act on a set of balloons returned by a query. Awake
 * hooks the counters and a view-refresh event, and OnEnable/OnDisable hook touch-lock and
 * screen-resize events. OnPress starts or ends a drag, and Update raycasts each frame to highlight
 * the balloons under the tank's anchor. Highlight state lives in three Node-keyed dictionaries
 * plus the refreshSelectionView flag, which makes Update broadcast the current selection. When the
 * tank is not usable, a release opens an unlock notice or the purchase popup instead.
 */
using CodeStage.AntiCheat.ObscuredTypes;
using Garravel;
using CaldaDex.Popups;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Bubble
{
    /// <summary>
    /// Expects progress, indicator, stage, cameraGems and topSprite to be assigned, because Start,
    /// Update and the animations use them without null checks.
    /// </summary>
    public class UIGastank : MonoBehaviour
    {
		private const float tileSize = 36.0f;
		private const float particlesDuration = 0.2f;

		/// <summary>
		/// Registered in Awake and unregistered in OnDestroy, so a dispatch of this event refreshes
		/// the view even while the component is disabled.
		/// </summary>
		private const string updateViewEvent = "gastankUpdateView";

		public GameObject viewEnabled;
		public GameObject viewDisabled;

        public UIWidget progress;
        public Transform anchor;
        public Camera cameraGems;
        public Camera cameraUI;
        public StageView stage;
        public Transform indicator;
        /// <summary>
        /// Thresholds are in bar-width units. progressIndicatorThreshold2 is the width of a full
        /// bar, and above progressIndicatorThreshold1 the indicator shrinks toward
        /// indicatorLowScale. With 100 and 200, a fill of 0.75 gives width 150 and a lerp factor of
        /// (150-100)/(200-100) = 0.5.
        /// </summary>
        public float progressIndicatorThreshold1;
		public float progressIndicatorThreshold2;
        public Vector2 indicatorLowScale;
		public UIBasicSprite topSprite;

        public GameObject particlesPrefab;
        public GameObject particlesStaticPrefab;
        public Transform particlesContainer;

		public ParticleSystem emitParticles;

		private Vector3 originalLocalPosition;

		private DataLibrary _dataLibraty;
		/// <summary>
		/// True only after UpdateView saw a fill of exactly 1.0 while unlocked. It gates dragging,
		/// the per-frame raycast and the idle pulse.
		/// </summary>
		private ObscuredBool gastankAvailable = false;
		/// <summary>
		/// Nodes currently highlighted, mapped to their views. The next dictionary holds each one's
		/// center flag, and both are always added to and removed from together.
		/// </summary>
		private Dictionary<Node, NodeView> balloonsToScaleUp = new Dictionary<Node, NodeView>();
		private Dictionary<Node, bool> balloonsToScaleUpAreCenter = new Dictionary<Node, bool>();
        /// <summary>
        /// At most one running scale action per node. Entries are dropped when the action completes
        /// or is replaced, which keeps the later Add calls from hitting a duplicate key.
        /// </summary>
        private Dictionary<Node, ActionHolder> currentActions = new Dictionary<Node, ActionHolder>();
		/// <summary>
		/// The same list instance is cleared, refilled and dispatched on every selection refresh.
		/// </summary>
		private List<NodeView> viewsList = new List<NodeView>(5);
		private ActionHolder rotateAction;
		private ActionHolder translateAction;
		/// <summary>
		/// Non-null exactly while a drag is in progress. It is set on press and cleared after
		/// release handling.
		/// </summary>
		private UICamera.MouseOrTouch touch = null;
		private Vector3 dragOffset = Vector3.zero;
		/// <summary>
		/// Replaced in Awake by the widget's starting z rotation, which releases rotate back to.
		/// dragAngle is the tilt held during a drag.
		/// </summary>
		private float defaultAngle = -90.0f;
		private float dragAngle = -45.0f;
		private bool refreshSelectionView = false;
		private NodeView centerView = null;
		private int uvOfsetPropertyId = 0;
		/// <summary>
		/// enableTime is the base of the bubble scroll. idleAnimTime marks the last idle pulse or
		/// release, so the idle pulse waits 10 s after either.
		/// </summary>
		private float enableTime = 0.0f;
		private float idleAnimTime = 0.0f;
		private bool touchLocked = false;
		/// <summary>
		/// Forces one extra UpdateView on the first Update after each enable.
		/// </summary>
		private bool updatedOnUpdate = false;
        private ActionHolder progressAction;

		public float rotateDuration = 0.5f;
		public Vector2 bubblesVelocity = new Vector2(0.2f, 0.0f);

		private event System.Action onDestroy;

		/// <summary>
		/// Caches the data library from ApplicationManager on first access.
		/// </summary>
		private DataLibrary dataLibraty { get { return _dataLibraty == null ? (_dataLibraty = ApplicationManager.instance.dataLibrary) : _dataLibraty; } }
		private Scalar gasTankScalar { get { return dataLibraty.userData.gasTank; } }
		private Scalar gasTankScalarTmp { get { return dataLibraty.userData.gasTankTmp; } }
		private int capacity { get { return dataLibraty.gameData.GasTankCapacity; } }
		/// <summary>
		/// Float division of the summed counters by capacity, e.g. (3 + 1) / 4 = 1.0, which makes
		/// the tank available. A capacity of 0 gives infinity or NaN rather than an exception.
		/// </summary>
		private float fillAmount { get { return (gasTankScalar.GetValue() + gasTankScalarTmp.GetValue()) / (float) capacity; } }

		private void Awake ()
		{
            originalLocalPosition = transform.localPosition;

			defaultAngle = transform.localRotation.eulerAngles.z;

			// Local copies are captured so the unsubscribe lambda detaches from the same Scalar
			// objects that were subscribed here.
			Scalar gasTankScalar = this.gasTankScalar;
			gasTankScalar.onChange += OnGasTankValueChange;
			Scalar gasTankScalarTmp = this.gasTankScalarTmp;
			gasTankScalarTmp.onChange += OnGasTankValueChange;
			onDestroy += () => {
				gasTankScalar.onChange -= OnGasTankValueChange;
				gasTankScalarTmp.onChange -= OnGasTankValueChange;
			};
			// Falls back to the camera that renders the "UI" layer, which is needed to map touch
			// positions into world space.
			if (cameraUI == null)
			{
				cameraUI = NGUITools.FindCameraForLayer(LayerMask.NameToLayer("UI"));
			}
			if (particlesContainer) {
				particlesContainer.gameObject.SetActive (false);
			}
			// Registered here rather than in OnEnable so the subscription lasts until OnDestroy.
			EvtBase<EvtDelegate>.Register (updateViewEvent, UpdateView);

			UpdateView ();
		}

		private void PlayParticles()
		{
			particlesContainer.gameObject.SetActive (true);
		}

		private void Start()
		{
			// Property id is looked up once and reused on every render of the progress widget.
			uvOfsetPropertyId = Shader.PropertyToID ("uvOffset");
		    progress.onRender += OnProgressRenderCallBack;
		}

        private void OnEnable()
        {
			// Restarting both time bases makes the bubble scroll and the 10 s idle timer start
			// fresh after each enable.
			enableTime = Time.realtimeSinceStartup;
			idleAnimTime = Time.realtimeSinceStartup;
			EvtBase<EvtDelegate>.Register ("touchLocked", OnTouchLocked);
			EvtBase<EvtDelegate>.Register ("touchUnlocked", OnTouchUnlocked);
            UICamera.onScreenResize += OnScreenResize;
			updatedOnUpdate = false;
			UpdateView ();
        }

		private void OnDisable()
		{
			EvtBase<EvtDelegate>.Unregister ("touchLocked", OnTouchLocked);
			EvtBase<EvtDelegate>.Unregister ("touchUnlocked", OnTouchUnlocked);
            UICamera.onScreenResize -= OnScreenResize;
			// Disabling counts as a cancelled release: the tank snaps back and no balloons are
			// affected.
			_OnPress (false, true);
            progressAction.CancelAction();
		}

		private void OnTouchLocked()
		{
			touchLocked = true;
		}

		private void OnTouchUnlocked()
		{
			touchLocked = false;
		}

		/// <summary>
		/// Scrolls the bar's bubble texture by keeping only the fractional part of velocity ×
		/// elapsed time. At 0.2 per second after 7 s the offset is 1.4, truncated to 0.4. Because
		/// elapsed time is tripled while touched, the offset also jumps when a press begins.
		/// </summary>
		private void OnProgressRenderCallBack(Material progressMaterial)
		{
			float currentTime = Time.realtimeSinceStartup - enableTime;
			if (touch != null)
			{
				currentTime *= 3.0f;
			}
			Vector2 velocity = bubblesVelocity * currentTime;
			velocity.x = velocity.x - (int) velocity.x;
            velocity.y = velocity.y - (int) velocity.y;
			progressMaterial.SetVector (uvOfsetPropertyId, velocity);

			// Also hosts the idle pulse, which fires at most once every 10 s while the tank is
			// usable, untouched and not touch-locked.
			if ((bool) gastankAvailable && !touchLocked && touch == null)
			{
				currentTime = Time.realtimeSinceStartup - idleAnimTime;
				if (currentTime > 10.0f) 
				{
					idleAnimTime = Time.realtimeSinceStartup;
					AnimPulseIdle ();
				}
			}
		}

        private void NotifyUnlock()
        {
            Evt<string>.Dispatch("unlockBoost", "gastank");
        }

		/// <summary>
		/// Runs the captured unsubscriptions from Awake, then clears the event so they cannot run
		/// twice.
		/// </summary>
		private void OnDestroy()
		{
		    progress.onRender -= OnProgressRenderCallBack;
			if (onDestroy != null)
			{
				onDestroy ();
			}
			onDestroy = null;
			EvtBase<EvtDelegate>.Unregister (updateViewEvent, UpdateView);
		}

        /// <summary>
        /// Screen positions go stale on resize, so any drag is cancelled and a null selection is
        /// broadcast before the view is refreshed.
        /// </summary>
        private void OnScreenResize()
        {
            _OnPress(false, true);
            Evt<List<NodeView>, NodeView>.Dispatch("gastankSelectionChange", null, null);
            UpdateView();
        }

		private void OnPress(bool isPressed)
		{
			_OnPress (isPressed, false);
		}

        /// <summary>
        /// Shared by press events and forced releases. With cancel true, a release skips the
        /// balloon query and snaps the widget straight back. Nothing happens while the stage is
        /// missing or touch-locked.
        /// </summary>
        private void _OnPress(bool isPressed, bool cancel)
		{
            if (stage && !stage.touchLocked)
            {
                if ((bool) gastankAvailable)
                {
                    rotateAction.CancelAction();
                    if (isPressed)
                    {
                        touch = UICamera.currentTouch;
                        // The offset between the widget and the finger keeps the tank from jumping
                        // under the finger when the drag starts.
                        dragOffset = transform.position - cameraUI.ScreenToWorldPoint(touch.pos);
                        var sequence = Sequence.Give(
                            EaseSineInOut.Give(RotateQuaternionSpherically.Give(Quaternion.Euler(0.0f, 0.0f, dragAngle), rotateDuration)),
                            Call.Give(rotateAction.Cleanup)
                        );
                        rotateAction.StartAction(sequence, gameObject);
                    }
                    else
                    {
                        CancelSelectionAnimations(cancel);
                        // This call also moves the widget to the finger's final position before
                        // raycasting.
                        var affectedBalloons = cancel ? null : FindListOfAffectedBalloons();
                        if (affectedBalloons != null && affectedBalloons.Count > 0)
                        {							
							PlayGastankUseEffect ();
                            // The stage's anim counter stays raised from here until the bar has
                            // drained in the delayed sequence below.
                            stage.anim++;
							emitParticles.Play ();
                            foreach (Node node in affectedBalloons)
                            {
                                NodeView nodeView = stage.GetNodeView (node);
                                GemView gemView = nodeView.gemView;
                                if (gemView)
                                {									
                                    // The first balloon in the query result is treated as the
                                    // center and goes to the separate top panel.
                                    bool isCenter = node == affectedBalloons [0];
                                    gemView.transform.parent = isCenter ? stage.gemsTopPanel2 : stage.gemsTopPanel;
                                    UITools.UpdateLayer(gemView.gameObject);
                                    NGUITools.MarkParentAsChanged(gemView.gameObject);
                                    var scaleTo = EaseSine01Convex.Give(ScaleTo.Give(Vector3.one * 1.7f, 1.0f, false, true, true));
									scaleTo.Start(gemView.anchor3);
                                }
                            }
							// Particles stop 0.1 s before the delayed step that applies the effect
							// and returns the tank.
							Delayed.Call(0.9f, emitParticles.Stop);
							Delayed.Call(1.0f, () => {
								Evt.Dispatch("performAffectedBalloons");
								var sequence = Sequence.Give(
									EaseSineInOut.Give(RotateQuaternionSpherically.Give(Quaternion.Euler(0.0f, 0.0f, defaultAngle), rotateDuration)),
									Call.Give(rotateAction.Cleanup)
								);
								rotateAction.StartAction(sequence, gameObject);
								sequence = Sequence.Give(
									EaseSineInOut.Give(MoveLocalTo.Give(originalLocalPosition, rotateDuration)),
									Call.Give(() => translateAction.Cleanup())
								);
								translateAction.StartAction(sequence, gameObject);
                                // Drains the bar from 1 to 0 over 0.4 s. Each forced value is
                                // below the current width, so UpdateProgress sets the width
                                // directly instead of tweening.
                                Sequence.Give(
                                    UpdateValue.Give(1.0f, 0.0f, 0.4f, value => UpdateProgress(value)),
									Call.Give(() =>
									{
										stage.anim--;
										UpdateView();
									})
                                ).Start();
							});
                        }
                        else
                        {
                            if (cancel)
                            {
                                // Immediate reset, so a disable or resize leaves the widget at
                                // rest without a running tween.
                                gameObject.transform.localRotation = Quaternion.Euler(0.0f, 0.0f, defaultAngle);
                                gameObject.transform.localPosition = originalLocalPosition;
                            }
                            else
                            {
                                var sequence = Sequence.Give(
                                    EaseSineInOut.Give(RotateQuaternionSpherically.Give(Quaternion.Euler(0.0f, 0.0f, defaultAngle), rotateDuration)),
                                    Call.Give(rotateAction.Cleanup)
                                );
                                rotateAction.StartAction(sequence, gameObject);
                                sequence = Sequence.Give(
                                    EaseSineInOut.Give(MoveLocalTo.Give(originalLocalPosition, rotateDuration)),
                                    Call.Give(() => translateAction.Cleanup())
                                );
                                translateAction.StartAction(sequence, gameObject);
                            }
                        }
                        touch = null;
                        // Resetting the idle timer keeps an idle pulse from firing right after a
                        // release.
                        idleAnimTime = Time.realtimeSinceStartup;
                    }
                }
                else if (!isPressed && !cancel)
				{
                    // A release on an unusable tank opens the unlock notice while the level is
                    // locked outside the tutorial, and the purchase popup otherwise.
                    if (IsLocked() && !IsTutorial())
                    {
                        NotifyUnlock();
                    }
                    else
                    {
                        Purchase();
                    }
				}
            }
		}

        /// <summary>
        /// Stays locked without an ApplicationManager or a "gastank" booster config. Otherwise
        /// unlocked when unlockedLevel - 1 reaches requiredPassLevel, e.g. unlockedLevel 5 against
        /// a required 4.
        /// </summary>
        private bool IsLocked()
        {
            bool locked = true;
            if (ApplicationManager.instance)
            {
                DataLibrary dataLibrary = ApplicationManager.instance.dataLibrary;
                BoosterData boosterData = dataLibrary.gameData.GetBooster("gastank");
                if (boosterData == null)
                {
                    Debug.LogError("Missing gastank config.");
                    locked = true;
                }
                else
                {
                    int currentLevel = dataLibrary.userData.unlockedLevel.GetValue() - 1;
                    locked = (currentLevel < boosterData.requiredPassLevel);
                }
            }
            return locked;
        }

        /// <summary>
        /// A successful purchase closes the popup and refreshes the view. Too little hard currency
        /// opens the shop on its "hc" tab, passing the purchase popup as the second argument, and
        /// leaves the purchase popup open.
        /// </summary>
        private void Purchase()
        {
            var popupFactory = ApplicationManager.instance.popupFactory;
            PurchaseGastankPopup popup = (PurchaseGastankPopup)popupFactory.Show("purchase_gastank", null);
            popup.onPurchased += a => {
                popup.Close();
                UpdateView();
            };
            popup.onCanceled += a => popup.Close();
            popup.onNotEnoughHardCurrency += a =>
            {
                ShopPopup shopPopup = (ShopPopup)popupFactory.Show("Shop", popup);
                shopPopup.SetActiveTab("hc");
                shopPopup.onPurchaseSuccess += b => shopPopup.Close();
                shopPopup.onPurchaseFail += c => shopPopup.Close();
            };
        }

        /// <summary>
        /// Besides the query, it moves the widget to the finger plus dragOffset. It then casts a
        /// ray through cameraGems from the anchor's screen point. Physics.RaycastAll does not sort
        /// hits, so the first NodeView in the array picks the target. It returns null with no touch
        /// or no NodeView hit.
        /// </summary>
        private List<Node> FindListOfAffectedBalloons()
        {
            if (touch != null)
            {
                transform.position = cameraUI.ScreenToWorldPoint(touch.pos) + dragOffset;
                Ray ray = cameraGems.ScreenPointToRay(cameraUI.WorldToScreenPoint(anchor.position));
                var hits = Physics.RaycastAll(ray);
                foreach (RaycastHit hit in hits)
                {
                    NodeView nodeView = hit.collider.GetComponent<NodeView>();
                    if (nodeView)
                    {
                        return Querry<List<Node>, Node>.Ask("gastankAffectedBalloons", nodeView.node);
                    }
                }
            }
            return null;
        }

		/// <summary>
		/// While dragging, the highlight set is recomputed every frame. An empty result clears it,
		/// and anything else is passed to AnimateAffectedBalloons.
		/// </summary>
		private void Update()
		{
			if ((bool) gastankAvailable)
			{
				if (touch != null)
				{
					var affectedBalloons = FindListOfAffectedBalloons();
					if (affectedBalloons == null || affectedBalloons.Count == 0)
					{
						CancelSelectionAnimations(false);
					}
					else
					{
						AnimateAffectedBalloons(affectedBalloons);
					}
				}
			}
			if (refreshSelectionView)
			{
				refreshSelectionView = false;
				viewsList.Clear();
				// Outside a drag this returns null, so the dispatched list is empty.
				var affectedBalloons = FindListOfAffectedBalloons();
				if (affectedBalloons != null)
				{
					foreach (Node node in affectedBalloons)
					{
						viewsList.Add(stage.GetNodeView (node));
					}	
				}
				Evt<List<NodeView>, NodeView>.Dispatch ("gastankSelectionChange", viewsList, centerView);
			}
			if (!updatedOnUpdate)
			{
				updatedOnUpdate = true;
				UpdateView ();
			}
			// Keeps the indicator offset left of the bar by its width times x scale, e.g. width
			// 120 at scale 0.5 puts it 60 units left.
			indicator.localPosition = progress.transform.localPosition + Vector3.left * (float) progress.width * progress.transform.localScale.x;
		}

		/// <summary>
		/// Values are copied out first because ScaleDown removes entries from balloonsToScaleUp,
		/// and changing a dictionary during its foreach would throw.
		/// </summary>
		private void CancelSelectionAnimations(bool cancel)
		{
			if (balloonsToScaleUp.Count > 0)				
			{
				List<NodeView> toRemove = new List<NodeView>();
				foreach (var node in balloonsToScaleUp)
				{
					toRemove.Add(node.Value);
				}
				foreach (NodeView view in toRemove)
				{					
					ScaleDown(view, cancel);
				}
				balloonsToScaleUp.Clear();
				balloonsToScaleUpAreCenter.Clear();
				refreshSelectionView = true;
			}
		}

		/// <summary>
		/// Shrinks highlighted balloons that left the result, then calls ScaleUp on every current
		/// one with the first as center. ScaleUp returns early for unchanged entries, so repeating
		/// this every frame does not restart animations.
		/// </summary>
		private void AnimateAffectedBalloons(List<Node> affectedBalloons)
		{
			List<NodeView> toRemove = new List<NodeView>();
			foreach (var node in balloonsToScaleUp)
			{
				if (!affectedBalloons.Contains(node.Key))
				{
					toRemove.Add(node.Value);
				}
			}
			foreach (NodeView view in toRemove)
			{					
				ScaleDown(view, false);
			}
			foreach (Node node in affectedBalloons)
			{
				ScaleUp (node, node == affectedBalloons [0]);
			}
		}

        /// <summary>
        /// Drops the node from both dictionaries, returns its gem to gemsContainer and cancels any
        /// running scale action. With cancel it resets the anchor scale to 1 at once; otherwise it
        /// tweens back over 0.3 s.
        /// </summary>
        private void ScaleDown(NodeView nodeView, bool cancel)
        {
            GemView gemView = nodeView.gemView;
			balloonsToScaleUp.Remove (nodeView.node);
			balloonsToScaleUpAreCenter.Remove (nodeView.node);
            refreshSelectionView = true;
			if (gemView)
			{								
                gemView.transform.parent = stage.gemsContainer.transform;
				UITools.UpdateLayer(gemView.gameObject);
                NGUITools.MarkParentAsChanged(gemView.gameObject);
            }
            ActionHolder actionHolder;
            if (currentActions.TryGetValue(nodeView.node, out actionHolder))
            {
                currentActions.Remove(nodeView.node);
				actionHolder.CancelAction();
            }		
            GameObject anchor = gemView.anchor;
			if (cancel)
			{
				anchor.transform.localScale = Vector3.one;
			}
			else
			{
				var sequence = Sequence.Give(
					EaseSineInOut.Give(ScaleTo.Give(Vector3.one, 0.3f)),
					Call.Give(() => {
						// The Unity null checks keep a completion after this widget or the node
						// view is destroyed from touching them.
						if (this && nodeView)
						{
                            currentActions.Remove(nodeView.node);
						}
					})
				);
                actionHolder.StartAction(sequence, anchor);
                currentActions.Add(nodeView.node, actionHolder);
			}      
		}

		/// <summary>
		/// Records the center view and tracks the node. It reparents the gem to a top panel unless
		/// the node is moveOutLocked, and scales unbreakable gems' entries not at all. Otherwise it
		/// scales the anchor to 1.3 for the center and 1.05 for others over 0.3 s. A node already
		/// tracked with the same center flag is left untouched.
		/// </summary>
		private void ScaleUp(Node node, bool center)
		{
            NodeView nodeView = stage.GetNodeView(node);
			GemView gemView = nodeView.gemView;

			if (center)
			{
				if (centerView != nodeView)
				{
					refreshSelectionView = true;
				}
				centerView = nodeView;
			}

			if (balloonsToScaleUp.ContainsKey(node))
			{
				bool wasCenter = balloonsToScaleUpAreCenter [node];
				if (wasCenter == center)
				{
					return;
				}
				else
				{
					balloonsToScaleUpAreCenter [node] = center;
					refreshSelectionView = true;
				}
			}
			else
			{
				balloonsToScaleUp.Add (node, nodeView);
				balloonsToScaleUpAreCenter.Add (node, center);
				refreshSelectionView = true;
			}
			if (gemView && !nodeView.node.moveOutLocked)
			{				
				gemView.transform.parent = center ? stage.gemsTopPanel2 : stage.gemsTopPanel;
				UITools.UpdateLayer(gemView.gameObject);
                NGUITools.MarkParentAsChanged(gemView.gameObject);
			}
			if (!gemView.gem.unbreakable)
			{
				GameObject anchor = nodeView.gemView.anchor;
				var sequence = Sequence.Give(
                    EaseSineInOut.Give(ScaleTo.Give(Vector3.one * (center ? 1.3f : 1.05f), 0.3f)),
					Call.Give(() => {
						if (this && nodeView)
						{
                            currentActions.Remove(nodeView.node);
						}
					})
				);
                ActionHolder actionHolder;
                if (currentActions.TryGetValue(nodeView.node, out actionHolder))
				{
                    currentActions.Remove(nodeView.node);
					actionHolder.CancelAction();
				}
				actionHolder.StartAction(sequence, anchor);
                currentActions.Add(nodeView.node, actionHolder);
            }			
		}

        /// <summary>
        /// A change to either counter refreshes the bar and availability.
        /// </summary>
        private void OnGasTankValueChange(int prevValue, int newValue, int change)
        {
            UpdateView();
        }

        /// <summary>
        /// A negative argument uses fillAmount, and any value from 0 upward forces the fill. A
        /// lower target width is set at once, a higher one is tweened over 0.3 s, and an equal
        /// width does nothing. It returns the fill used, which UpdateView compares with 1.0.
        /// </summary>
        private float UpdateProgress(float forceProgress = -1.0f)
        {
            var amount = (forceProgress >= 0.0f ? forceProgress : fillAmount);
            int amountAsInt = (int)(amount * progressIndicatorThreshold2);
            if (amountAsInt < progress.width)
            {
                progressAction.CancelAction();
                progress.width = amountAsInt;
                if (indicator)
                {
                    if (amountAsInt > progressIndicatorThreshold1)
                    {
                        // Vector3.Lerp clamps its factor to 0–1, so fills past threshold2 stay at
                        // indicatorLowScale.
                        indicator.localScale = Vector3.Lerp(Vector3.one, indicatorLowScale, ((amount * progressIndicatorThreshold2) - progressIndicatorThreshold1) / (progressIndicatorThreshold2 - progressIndicatorThreshold1));
                    }
                    else
                    {
                        indicator.localScale = Vector3.one;
                    }
                }
            }
            else
            {
                if (amountAsInt > progress.width)
                {
                    progressAction.CancelAction();
                    if (progress)
                    {
                        UpdateValue action = UpdateValue.Give(progress.width, amountAsInt, 0.3f,
                            (rate) =>
                            {
                                if (this && progress)
                                {
                                    progress.width = Mathf.RoundToInt(rate);
                                    if (indicator)
                                    {
                                        if (rate > progressIndicatorThreshold1)
                                        {
                                            indicator.localScale = Vector3.Lerp(Vector3.one, indicatorLowScale, ((amount * progressIndicatorThreshold2) - progressIndicatorThreshold1) / (progressIndicatorThreshold2 - progressIndicatorThreshold1));
                                        }
                                        else
                                        {
                                            indicator.localScale = Vector3.one;
                                        }
                                    }
                                }
                            }
                        );
                        progressAction.StartAction(EaseSineInOut.Give(action), progress.gameObject);
                    }
                }
            }
            return amount;
        }

        private bool IsTutorial()
        {
            return Querry<bool>.Ask("gastanktutorialLevel");
        }

        /// <summary>
        /// While locked outside the tutorial, it only swaps the views and leaves gastankAvailable
        /// unchanged. Otherwise availability needs a fill of exactly 1.0, and the pulse plays only
        /// on a change from unavailable to available.
        /// </summary>
        private void UpdateView()
        {
            if (IsLocked() && !IsTutorial())
            {
                if (viewEnabled)
                {
                    viewEnabled.SetActive(false);
                }
                if (viewDisabled)
                {
                    viewDisabled.SetActive(true);
                }
            }
            else
            {
                if (viewEnabled)
                {
                    viewEnabled.SetActive(true);
                }
                if (viewDisabled)
                {
                    viewDisabled.SetActive(false);
                }

                float amount = UpdateProgress();
                bool available = amount == 1.0f;
                if (available && !gastankAvailable)
                {
                    AnimPulse();
                }
                gastankAvailable = available;
            }
        }

		/// <summary>
		/// Returns if the component is already destroyed, using Unity's overloaded null check.
		/// Otherwise it scales the widget to 1.2 and tints the top sprite gray, then restores both,
		/// 0.6 s in total.
		/// </summary>
		private void AnimPulse()
		{
			if (this == null)
			{
				return;
			}
			float animTime = 0.3f;
			var sequence = Sequence.Give(
				EaseSineInOut.Give(ScaleTo.Give(Vector3.one * 1.2f, animTime)),
				EaseSineInOut.Give(ScaleTo.Give(Vector3.one, animTime))
			);
			sequence.Start (gameObject);

			sequence = Sequence.Give(
				EaseSineInOut.Give(TintTo.Give(Color.gray, animTime)),
				EaseSineInOut.Give(TintTo.Give(Color.white, animTime))
			);
			sequence.Start (topSprite.gameObject);
		}

		/// <summary>
		/// Two quick pulses to 1.05 scale with gray tints, 0.6 s in total, started from the render
		/// callback's 10 s idle timer.
		/// </summary>
		private void AnimPulseIdle()
		{
			float animTime = 0.15f;
			var sequence = Sequence.Give(
				EaseSineInOut.Give(ScaleTo.Give(Vector3.one * 1.05f, animTime)),
				EaseSineInOut.Give(ScaleTo.Give(Vector3.one, animTime)),
				EaseSineInOut.Give(ScaleTo.Give(Vector3.one * 1.05f, animTime)),
				EaseSineInOut.Give(ScaleTo.Give(Vector3.one, animTime))
			);
			sequence.Start (gameObject);

			sequence = Sequence.Give(
				EaseSineInOut.Give(TintTo.Give(Color.gray, animTime)),
				EaseSineInOut.Give(TintTo.Give(Color.white, animTime)),
				EaseSineInOut.Give(TintTo.Give(Color.gray, animTime)),
				EaseSineInOut.Give(TintTo.Give(Color.white, animTime))
			);
			sequence.Start (topSprite.gameObject);
		}

        /// <summary>
        /// The sound is skipped when no SoundManager instance exists.
        /// </summary>
        private static void PlayGastankUseEffect()
        {
            SoundManager soundManager = MonoSingleton<SoundManager>.instance;
            if (soundManager != null)
            {
                soundManager.PlaySound(SoundType.effect_gastank_use);
            }
        }
    }
}
