/*
 * Drives a draggable gas-tank booster widget. SetProgress stores a fill value that sizes a
 * progress bar and indicator, and when the fill reaches exactly 1 the tank pulses and can be
 * dragged. While it is held, Update moves the tank with the pointer and raycasts from its anchor
 * into the gem camera. It then asks the "gastankAffectedBalloons" query for the nodes hit, scales
 * them up with the first as center, and broadcasts selection changes. Releasing over balloons
 * plays effects and, after one second, dispatches "performAffectedBalloons", returns the tank and
 * drains the bar; releasing elsewhere only returns it.
 */
using CodeStage.AntiCheat.ObscuredTypes;
using Garravel;
using CaldaDex.Popups;
using Parse;
using System.Collections.Generic;
using UnityEngine;

namespace Bubble
{
	public class UIGastankTutorial : MonoBehaviour
	{
		/// <summary>
		/// Burst geometry: each particle starts half a tile (18 units) from the container and moves
		/// a further 1.1 tiles (39.6 units) over particlesDuration.
		/// </summary>
		const float tileSize = 36;
		const float particlesDuration = 0.2f;

		public UIWidget progress;
		public Transform anchor;
		public Camera cameraGems;
		public Camera cameraUI;
		public StageView stage;
		public Transform indicator;
		/// <summary>
		/// The bar width is fill times progressIndicatorThreshold2. Once the width passes
		/// progressIndicatorThreshold1, the indicator shrinks toward indicatorLowScale.
		/// </summary>
		public float progressIndicatorThreshold1;
		public float progressIndicatorThreshold2;
		public Vector2 indicatorLowScale;
		public UIBasicSprite topSprite;
		public GameObject particlesPrefab;
		public GameObject particlesStaticPrefab;
		public Transform particlesContainer;
		public ParticleSystem emitParticles;

		Vector3 originalLocalPosition;
		float fillAmount;
		/// <summary>
		/// True only while the last UpdateView saw a fill of exactly 1. It gates dragging,
		/// per-frame selection and the idle pulse.
		/// </summary>
		ObscuredBool gastankAvailable = false;
		/// <summary>
		/// Z rotations in degrees: the resting angle and the tilted angle used while dragging or
		/// targeting.
		/// </summary>
		float defaultAngle = -90;
		float dragAngle = -45;
		public float rotateDuration = 0.5f;
		ActionHolder rotateAction;
		ActionHolder translateAction;
		/// <summary>
		/// Non-null only between press and release. It also triples the bubble scroll speed.
		/// </summary>
		UICamera.MouseOrTouch touch;
		Vector3 dragOffset;
		/// <summary>
		/// These three dictionaries are keyed by node. balloonsToScaleUp holds the views currently
		/// enlarged, balloonsToScaleUpAreCenter holds a parallel center flag, and currentActions
		/// holds the one running scale action per node. ScaleUp, ScaleDown and
		/// CancelSelectionAnimations keep them in step.
		/// </summary>
		Dictionary<Node, NodeView> balloonsToScaleUp = new Dictionary<Node, NodeView>();
		Dictionary<Node, bool> balloonsToScaleUpAreCenter = new Dictionary<Node, bool>();
		Dictionary<Node, ActionHolder> currentActions = new Dictionary<Node, ActionHolder>();
		/// <summary>
		/// Set whenever the selected set or its center changes. Update consumes it once per frame
		/// and dispatches a single event.
		/// </summary>
		bool refreshSelectionView;
		List<NodeView> viewsList = new List<NodeView>(5);
		NodeView centerView;
		int uvOfsetPropertyId;
		public Vector2 bubblesVelocity = new Vector2(0.2f, 0);
		float enableTime;
		float idleAnimTime;
		bool touchLocked;
		GameObject[] particles = new GameObject[4];
		GameObject[] particlesStatic = new GameObject[4];
		/// <summary>
		/// Update calls UpdateView on each of the component's first 120 frames. The counter is
		/// never re-armed.
		/// </summary>
		int updateViewFrames = 120;
	
		void Awake()
		{
			// Kept so that Reset and the return animations bring the tank back to the same local
			// spot.
			originalLocalPosition = transform.localPosition;

			if (cameraUI == null)
			{
				cameraUI = NGUITools.FindCameraForLayer(LayerMask.NameToLayer("UI"));
			}

			// Builds four moving and four static copies, one pair per direction. The container
			// stays hidden until SetParticlesPosition shows it.
			if (particlesContainer)
			{
				particles[0] = particlesPrefab.InstantiateWithParent(particlesContainer.gameObject);
				particles[1] = particlesPrefab.InstantiateWithParent(particlesContainer.gameObject);
				particles[2] = particlesPrefab.InstantiateWithParent(particlesContainer.gameObject);
				particles[3] = particlesPrefab.InstantiateWithParent(particlesContainer.gameObject);

				particlesStatic[0] = particlesStaticPrefab.InstantiateWithParent(particlesContainer.gameObject);
				particlesStatic[1] = particlesStaticPrefab.InstantiateWithParent(particlesContainer.gameObject);
				particlesStatic[2] = particlesStaticPrefab.InstantiateWithParent(particlesContainer.gameObject);
				particlesStatic[3] = particlesStaticPrefab.InstantiateWithParent(particlesContainer.gameObject);

				particlesContainer.gameObject.SetActive(false);
			}

			UpdateView();
		}

		/// <summary>
		/// Example: a value of 0.5 with progressIndicatorThreshold2 at 200 gives a bar width of
		/// 100. Only exactly 1 makes the tank available.
		/// </summary>
		public void SetProgress(float values)
		{
			fillAmount = values;
			UpdateView();
		}

		/// <summary>
		/// Shows the burst at a world position and lays out the four pairs pointing up, right, left
		/// and down (z rotations 0, -90, 90 and 180). Only the moving copies then travel outward,
		/// ending 1.6 tiles from the center, while the static copies stay at half a tile. The
		/// container is hidden again after 1.2 s.
		/// </summary>
		void SetParticlesPosition(Vector3 position)
		{
			particlesContainer.gameObject.SetActive(true);
			particlesContainer.position = position;

			// The chained assignment puts each static copy and its moving copy at the same offset.
			particlesStatic[0].transform.localPosition = particles[0].transform.localPosition = Vector3.up * tileSize * 0.5f;
			particlesStatic[1].transform.localPosition = particles[1].transform.localPosition = Vector3.right * tileSize * 0.5f;
			particlesStatic[1].transform.localRotation = particles[1].transform.localRotation = Quaternion.Euler(0, 0, -90);
			particlesStatic[2].transform.localPosition = particles[2].transform.localPosition = Vector3.left * tileSize * 0.5f;
			particlesStatic[2].transform.localRotation = particles[2].transform.localRotation = Quaternion.Euler(0, 0, 90);
			particlesStatic[3].transform.localPosition = particles[3].transform.localPosition = Vector3.down * tileSize * 0.5f;
			particlesStatic[3].transform.localRotation = particles[3].transform.localRotation = Quaternion.Euler(0, 0, 180);

			ActionInterval m0 = MoveLocalBy.Give(Vector3.up * tileSize * 1.1f, particlesDuration);
			ActionInterval m1 = MoveLocalBy.Give(Vector3.right * tileSize * 1.1f, particlesDuration);
			ActionInterval m2 = MoveLocalBy.Give(Vector3.left * tileSize * 1.1f, particlesDuration);
			ActionInterval m3 = MoveLocalBy.Give(Vector3.down * tileSize * 1.1f, particlesDuration);
			m0 = EaseSine01Concave.Give(m0);
			m1 = EaseSine01Concave.Give(m1);
			m2 = EaseSine01Concave.Give(m2);
			m3 = EaseSine01Concave.Give(m3);
			m0.Start(particles[0]);
			m1.Start(particles[1]);
			m2.Start(particles[2]);
			m3.Start(particles[3]);

			for (int i = 0; i < 4; i++)
			{
				particles[i].GetComponent<ParticleSystem>().Play();
			}

			GemExplosionsFacade.instance.TintBackground();
			GemExplosionsFacade.instance.TintShadows();
			GemExplosionsFacade.instance.ShakeCamera();

			Delayed.Call(0.4f, () =>
			        {
				GemExplosionsFacade.instance.UntintBackground();
				GemExplosionsFacade.instance.UntintShadows();
			});
			Delayed.Call(1.2f, () =>
			        {
				// Unity's destroyed-object check, since the component may be gone 1.2 s later.
				if (this)
				{
					particlesContainer.gameObject.SetActive(false);
				}});
		}
		/// <summary>
		/// Only shows the container. It neither repositions nor restarts the particles.
		/// </summary>
		void PlayParticles()
		{
			particlesContainer.gameObject.SetActive(true);
		}
		void Start()
		{
			// Cached before the render callback is registered on the next line, because that
			// callback uses this id.
			uvOfsetPropertyId = Shader.PropertyToID("uvOffset");
			progress.onRender += OnProgressRenderCallBack;
		}
	
		void OnEnable()
		{
			// Resetting both timestamps restarts the bubble scroll at offset zero and makes the
			// idle pulse wait a full 10 s.
			enableTime = Time.realtimeSinceStartup;
			idleAnimTime = Time.realtimeSinceStartup;
			Evt.Register("touchLocked", OnTouchLocked);
			Evt.Register("touchUnlocked", OnTouchUnlocked);
			UICamera.onScreenResize += UpdateView;
		}
	
		void OnDisable()
		{
			// Mirrors every registration made in OnEnable. Pulse animations are cancelled so scale
			// and tint stop while the tank is disabled.
			Evt.Unregister("touchLocked", OnTouchLocked);
			Evt.Unregister("touchUnlocked", OnTouchUnlocked);
			UICamera.onScreenResize -= UpdateView;
			pulseActions.CancelAllActions();
			pulseActions.CleanupAllActions();
		}

		void OnTouchLocked()
		{
			touchLocked = true;
		}

		void OnTouchUnlocked()
		{
			touchLocked = false;
		}

		/// <summary>
		/// Snaps the tank to its home position and resting angle instantly, with no animation.
		/// </summary>
		public void Reset()
		{
			gameObject.transform.localPosition = originalLocalPosition;
			gameObject.transform.localRotation = Quaternion.Euler(0, 0, defaultAngle);
		}

		/// <summary>
		/// Tilts the tank to the drag angle and moves it in world space to target over
		/// rotateDuration. Each sequence cleans up its own holder when it ends.
		/// </summary>
		public void RotateAndMove(Transform target)
		{
			var animationRotate = Sequence.Give(EaseSineInOut.Give(RotateQuaternionSpherically.Give(Quaternion.Euler(0, 0, dragAngle), rotateDuration)), Call.Give(rotateAction.Cleanup));
			rotateAction.StartAction(animationRotate, gameObject);
			var animationMove = Sequence.Give(EaseSineInOut.Give(MoveTo.Give(target.position, rotateDuration)), Call.Give(() => translateAction.Cleanup()));
			translateAction.StartAction(animationMove, gameObject);
		}

		/// <summary>
		/// Reverses RotateAndMove, going back to the resting angle and the local home position.
		/// </summary>
		public void RotateAndMoveOut()
		{
			var animationRotate = Sequence.Give(EaseSineInOut.Give(RotateQuaternionSpherically.Give(Quaternion.Euler(0, 0, defaultAngle), rotateDuration)), Call.Give(rotateAction.Cleanup));
			rotateAction.StartAction(animationRotate, gameObject);
			var animationMove = Sequence.Give(EaseSineInOut.Give(MoveLocalTo.Give(originalLocalPosition, rotateDuration)), Call.Give(() => translateAction.Cleanup()));
			translateAction.StartAction(animationMove, gameObject);
		}

		/// <summary>
		/// Runs on every render of the progress widget. The scroll offset is bubblesVelocity times
		/// the elapsed time, and only its fractional part is kept. Example: velocity (0.2, 0) after
		/// 7.5 s gives 1.5, which becomes 0.5; while held, the time counts as 22.5 s, giving 4.5,
		/// which also becomes 0.5.
		/// </summary>
		void OnProgressRenderCallBack(Material progressMaterial)
		{
			var timeOffset = (Time.realtimeSinceStartup - enableTime); // to display started bubbles after play state
			if (touch != null)
			{
				timeOffset *= 3; // speedUp when drag
			}
			var uvOfsetVector = bubblesVelocity * timeOffset;
			// The int cast truncates toward zero, so a negative velocity yields offsets in (-1,
			// 0].
			uvOfsetVector.x -= (int)uvOfsetVector.x;
			uvOfsetVector.y -= (int)uvOfsetVector.y;
			progressMaterial.SetVector(uvOfsetPropertyId, uvOfsetVector);

			// The idle pulse fires every 10 s of real time while the tank is available, unlocked
			// and not held. Releasing the tank restarts this wait.
			if (gastankAvailable && !touchLocked && touch == null)
			{
				timeOffset = (Time.realtimeSinceStartup - idleAnimTime);
				if (timeOffset > 10)
				{
					idleAnimTime = Time.realtimeSinceStartup;
					AnimPulseIdle();
				}
			}
		}

		/// <summary>
		/// Plays the emitter and the use sound, then stops the emitter after 0.9 s if the component
		/// and emitter still exist.
		/// </summary>
		public void EmitGasParticles()
		{
			emitParticles.Play();
			PlayGastankUseEffect();
			Delayed.Call(0.9f, () =>
			        {
				if (this && emitParticles)
				{
					emitParticles.Stop();
				}
			});
		}
	
		void NotifyUnlock()
		{
			Evt<string>.Dispatch("unlockBoost", "gastank");
		}

		void OnDestroy()
		{
			progress.onRender -= OnProgressRenderCallBack;
		}

		/// <summary>
		/// Responds only when the stage is unlocked and the tank is available. Pressing stores the
		/// touch and the offset between the tank and the pointer in UI world space, so dragging
		/// keeps that grip point.
		/// </summary>
		void OnPress(bool isPressed)
		{
			if (!stage.touchLocked && gastankAvailable)
			{
				// Cancels any running tilt so the new one starts from the current rotation.
				rotateAction.CancelAction();
				if (isPressed) //change state
				{
					touch = UICamera.currentTouch;
					dragOffset = transform.position - cameraUI.ScreenToWorldPoint(touch.pos);
					var animationRotate = Sequence.Give(EaseSineInOut.Give(RotateQuaternionSpherically.Give(Quaternion.Euler(0, 0, dragAngle), rotateDuration)), Call.Give(rotateAction.Cleanup));
					rotateAction.StartAction(animationRotate, gameObject);
				}
				else
				{
					// Drops the hover scaling first, then finds the targets again at the release
					// position.
					CancelSelectionAnimations();
					var affectedBalloons = FindListOfAffectedBalloons();
					if (affectedBalloons != null && affectedBalloons.Count > 0)
					{
						PlayGastankUseEffect();
						// Marks a stage animation as running. The matching decrement happens after
						// the bar drains, so the two must stay paired.
						stage.anim++;
						emitParticles.Play();

						foreach (var node in affectedBalloons)
						{
							var nodeView = stage.GetNodeView(node);
							var gemView = nodeView.gemView;
							if (gemView)
							{
								// The first entry in the list is the center. It goes to
								// gemsTopPanel2 and the others go to gemsTopPanel.
								var isCenter = (node == affectedBalloons[0]);
								gemView.transform.parent = isCenter == true ? stage.gemsTopPanel2 : stage.gemsTopPanel;
								gemView.gameObject.UpdateLayer();
								gemView.gameObject.MarkParentAsChanged();

								// Grows each gem's anchor3 to 1.7 times its size over 1 s.
								var bound = EaseSine01Convex.Give(ScaleTo.Give(Vector3.one * 1.7f, 1.0f, false, true, true, true));
								bound.Start(gemView.anchor3);
							}
						}
						Delayed.Call(0.9f, emitParticles.Stop);
						Delayed.Call(1.0f, () =>
						        {
							Evt.Dispatch("performAffectedBalloons");
							var animationRotate = Sequence.Give(EaseSineInOut.Give(RotateQuaternionSpherically.Give(Quaternion.Euler(0, 0, defaultAngle), rotateDuration)), Call.Give(rotateAction.Cleanup));
							rotateAction.StartAction(animationRotate, gameObject);
							var animationTranslate = Sequence.Give(EaseSineInOut.Give(MoveLocalTo.Give(originalLocalPosition, rotateDuration)), Call.Give(() => translateAction.Cleanup()));
							translateAction.StartAction(animationTranslate, gameObject);
							// Drains the bar from 1 to 0 over 0.4 s through the forced progress,
							// without touching fillAmount. The final UpdateView then redraws from
							// whatever SetProgress last stored.
							var animationUpdateVelue = Sequence.Give(UpdateValue.Give(1.0f, 0.0f, 0.4f, (float value) => UpdateProgress(value)), Call.Give(() => 
							                                                                                                               {
								stage.anim--;
								UpdateView();
							}));
							animationUpdateVelue.Start();
						});
					}
					else
					{
						// With no targets, the tank only returns home.
						var animationRotate = Sequence.Give(EaseSineInOut.Give(RotateQuaternionSpherically.Give(Quaternion.Euler(0, 0, defaultAngle), rotateDuration)), Call.Give(rotateAction.Cleanup));
						rotateAction.StartAction(animationRotate, gameObject);
						var animationTranslate = Sequence.Give(EaseSineInOut.Give(MoveLocalTo.Give(originalLocalPosition, rotateDuration)), Call.Give(() => translateAction.Cleanup()));
						translateAction.StartAction(animationTranslate, gameObject);
					}
					// Clearing the touch stops the per-frame selection in Update and ends the fast
					// scroll.
					touch = null;
					idleAnimTime = Time.realtimeSinceStartup;
				}
			}
		}
		
		/// <summary>
		/// Opens the "purchase_gastank" popup. A purchase closes it and refreshes the view, and a
		/// cancel just closes it. Too little hard currency opens the Shop on its "hc" tab over the
		/// popup, and the Shop closes on either success or failure.
		/// </summary>
		void Purchase()
		{
			var popupFactory = ApplicationManager.instance.popupFactory;
			var popup = (PurchaseGastankPopup)popupFactory.Show("purchase_gastank");
			
			// procced purchase
			popup.onPurchased += a =>
			{
				popup.Close();
				UpdateView();
			};
		
			popup.onCanceled += a =>
			{
				popup.Close();
			};
		
			popup.onNotEnoughHardCurrency += a =>
			{
				var shop = (ShopPopup)popupFactory.Show("Shop", popup);
				shop.SetActiveTab("hc");
				shop.onPurchaseSuccess +=  b => shop.Close();
				shop.onPurchaseFail += c => shop.Close();
			};
		}

		/// <summary>
		/// As a side effect, moves the tank to the pointer plus dragOffset; calling this each frame
		/// is what drags the tank. The first hit carrying a NodeView decides the result. RaycastAll
		/// does not order hits by distance. Returns null when nothing is held or nothing is hit.
		/// </summary>
		List<Node> FindListOfAffectedBalloons()
		{
			if (touch != null)
			{
				transform.position = cameraUI.ScreenToWorldPoint(touch.pos) + dragOffset;
				var ray = cameraGems.ScreenPointToRay(cameraUI.WorldToScreenPoint(anchor.position));
				var castResults = Physics.RaycastAll(ray);
				foreach (var result in castResults)
				{
					var nodeView = result.collider.GetComponent<NodeView>();
					if (nodeView)
					{
						return Querry<List<Node>, Node>.Ask("gastankAffectedBalloons", nodeView.node);
					}
				}
			}
			return null;
		}

		void Update()
		{
			if (gastankAvailable && touch != null)
			{
				var affectedBalloons = FindListOfAffectedBalloons();
				if (affectedBalloons == null || affectedBalloons.Count == 0)
				{
					CancelSelectionAnimations();
				}
				else
				{
					AnimateAffectedBalloons(affectedBalloons);
				}
			}
			// viewsList is reused and cleared before each dispatch, so listeners get the same list
			// instance every time.
			if (refreshSelectionView)
			{
				refreshSelectionView = false;
				viewsList.Clear();
				var affectedBalloons = FindListOfAffectedBalloons();
				if (affectedBalloons != null)
				{
					foreach (var balloon in affectedBalloons)
					{
						viewsList.Add(stage.GetNodeView(balloon));
					}
				}
				Evt<List<NodeView>, NodeView>.Dispatch("gastankSelectionChange", viewsList, centerView);
			}
			if (updateViewFrames > 0)
			{
				updateViewFrames--;
				UpdateView();
			}
		}

		void CancelSelectionAnimations()
		{
			// ScaleDown removes entries from balloonsToScaleUp, so the views are copied first;
			// removing during a foreach over the dictionary would throw.
			if (balloonsToScaleUp.Count > 0)
			{
				var scaleDownList = new List<NodeView>();
				foreach (var balloon in balloonsToScaleUp)
				{
					scaleDownList.Add(balloon.Value);
				}
				foreach (var nodeView in scaleDownList)
				{
					ScaleDown(nodeView);
				}
				balloonsToScaleUp.Clear();
				balloonsToScaleUpAreCenter.Clear();
				refreshSelectionView = true;
			}
		}

		/// <summary>
		/// Scales down the nodes that left the set, then calls ScaleUp for every affected node,
		/// with index 0 as center. ScaleUp returns early when nothing changed, so calling this
		/// every frame does not restart animations.
		/// </summary>
		void AnimateAffectedBalloons(List<Node> affectedBalloons)
		{
			var scaleDownList = new List<NodeView>();
			foreach (var balloon in balloonsToScaleUp)
			{
				if (!affectedBalloons.Contains(balloon.Key))
				{
					scaleDownList.Add(balloon.Value);
				}
			}
			foreach (var nodeView in scaleDownList)
			{
				ScaleDown(nodeView);
			}
			foreach (var node in affectedBalloons)
			{
				ScaleUp(node, node == affectedBalloons[0]);
			}
		}

		/// <summary>
		/// Returns the gem to gemsContainer and eases its anchor back to scale 1 over 0.3 s. Any
		/// running scale for the node is cancelled and replaced, and the new action's entry is
		/// removed when it finishes.
		/// </summary>
		void ScaleDown(NodeView nodeView)
		{
			var gemView = nodeView.gemView;
			balloonsToScaleUp.Remove(nodeView.node);
			balloonsToScaleUpAreCenter.Remove(nodeView.node);
			refreshSelectionView = true;
			if (gemView)
			{
				gemView.transform.parent = stage.gemsContainer.transform;
				gemView.gameObject.UpdateLayer();
				gemView.gameObject.MarkParentAsChanged();
			}
			var g = gemView.anchor;
			var animationScaleTo = Sequence.Give(EaseSineInOut.Give(ScaleTo.Give(Vector3.one, 0.3f, false, true, true, true))
			                                     , Call.Give(() =>
			            {
				if (this && nodeView)
				{
					currentActions.Remove(nodeView.node);
				}
			}));
			ActionHolder a;
			if (currentActions.TryGetValue(nodeView.node, out a))
			{
				currentActions.Remove(nodeView.node);
				a.CancelAction();
			}
			a.StartAction(animationScaleTo, g);
			currentActions.Add(nodeView.node, a);
		}

		/// <summary>
		/// The center grows to 1.3 times and the others to 1.05 times over 0.3 s. A node whose
		/// center flag flips, for example from true to false, animates to its new scale. A node
		/// with moveOutLocked keeps its parent, and an unbreakable gem stays tracked but is never
		/// scaled.
		/// </summary>
		void ScaleUp(Node node, bool center)
		{
			var nodeView = stage.GetNodeView(node);
			var gemView = nodeView.gemView;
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
				var oldIsCenter = balloonsToScaleUpAreCenter[node];
				if (oldIsCenter == center)
				{
					return;
				}
				balloonsToScaleUpAreCenter[node] = center;
				refreshSelectionView = true;
			}
			else
			{
				balloonsToScaleUp.Add(node, nodeView);
				balloonsToScaleUpAreCenter.Add(node, center);
				refreshSelectionView = true;
			}

			if (gemView && !nodeView.node.moveOutLocked)
			{
				gemView.transform.parent = center == true ? stage.gemsTopPanel2 : stage.gemsTopPanel;
				gemView.gameObject.UpdateLayer();
				gemView.gameObject.MarkParentAsChanged();
			}
			if (!gemView.gem.unbreakable)
			{
				var g = nodeView.gemView.anchor;
				var animationScaleTo = Sequence.Give(EaseSineInOut.Give(ScaleTo.Give(Vector3.one * (center == true ? 1.3f : 1.05f), 0.3f, false, true, true, true))
			                                         , Call.Give(() =>
				            {
					if (this && nodeView)
					{
						currentActions.Remove(nodeView.node);
					}
				}));
				ActionHolder action;
				if (currentActions.TryGetValue(nodeView.node, out action))
				{
					currentActions.Remove(nodeView.node);
					action.CancelAction();
				}
				action.StartAction(animationScaleTo, g);
				currentActions.Add(nodeView.node, action);
			}
		}
	
		void OnGasTankValueChange(int prevValue, int newValue, int change)
		{
			UpdateView();
		}

		/// <summary>
		/// A forceProgress of 0 or more overrides fillAmount; the default of -1 uses fillAmount.
		/// Example with thresholds 150 and 200 and a fill of 0.875: the width is 175, which is
		/// above 150, so t = (175 - 150) / 50 = 0.5 and the indicator sits halfway to
		/// indicatorLowScale.
		/// </summary>
		float UpdateProgress(float forceProgress = -1)
		{
			var progressAmount = (forceProgress >= 0) ? forceProgress : fillAmount;
			progress.width = (int)(progressAmount * progressIndicatorThreshold2);
			if (indicator)
			{
				if (progress.width > progressIndicatorThreshold1)
				{
					indicator.localScale = Vector3.Lerp(Vector3.one, indicatorLowScale, (progressAmount * progressIndicatorThreshold2 - progressIndicatorThreshold1) / (progressIndicatorThreshold2 - progressIndicatorThreshold1));
				}
				else
				{
					indicator.localScale = Vector3.one;
				}
			}
			return progressAmount;
		}
	
		void UpdateView()
		{
			var progressAmount = UpdateProgress();

			// An exact float comparison, so a fill of 0.999 stays unavailable. The pulse plays
			// only on the change from unavailable to available.
			var available = progressAmount == 1;
			if (available && !gastankAvailable)
			{
				AnimPulse();
			}
			gastankAvailable = available;
		}

		/// <summary>
		/// Scales the tank to 1.2 and back while tinting the top sprite gray and back, each half
		/// taking 0.3 s. The holders are kept in pulseActions so OnDisable can cancel them.
		/// </summary>
		void AnimPulse()
		{
			var pulseDuration = 0.3f;
			var animationScale = Sequence.Give(EaseSineInOut.Give(ScaleTo.Give(Vector3.one * 1.2f, pulseDuration, false, true, true, true))
			                                   , EaseSineInOut.Give(ScaleTo.Give(Vector3.one, pulseDuration, false, true, true, true)))
				.Start(gameObject);
			var animationTint = Sequence.Give(EaseSineInOut.Give(TintTo.Give(Color.gray, pulseDuration))
			                                  , EaseSineInOut.Give(TintTo.Give(Color.white, pulseDuration)))
				.Start(topSprite.gameObject);
			pulseActions.AddAction(animationScale);
			pulseActions.AddAction(animationTint);
		}

		/// <summary>
		/// A double pulse to 1.05 in four 0.15 s steps, 0.6 s in total, with matching tint flashes.
		/// </summary>
		void AnimPulseIdle()
		{
			var pulseStep = 0.15f;
			var animationScale = Sequence.Give(EaseSineInOut.Give(ScaleTo.Give(Vector3.one * 1.05f, pulseStep, false, true, true, true))
			                                   , EaseSineInOut.Give(ScaleTo.Give(Vector3.one, pulseStep, false, true, true, true))
			                                   , EaseSineInOut.Give(ScaleTo.Give(Vector3.one * 1.05f, pulseStep, false, true, true, true))
			                                   , EaseSineInOut.Give(ScaleTo.Give(Vector3.one, pulseStep, false, true, true, true)))
				.Start(gameObject);
			var animationTint = Sequence.Give(EaseSineInOut.Give(TintTo.Give(Color.gray, pulseStep))
			                                  , EaseSineInOut.Give(TintTo.Give(Color.white, pulseStep))
			                                  , EaseSineInOut.Give(TintTo.Give(Color.gray, pulseStep))
			                                  , EaseSineInOut.Give(TintTo.Give(Color.white, pulseStep)))
				.Start(topSprite.gameObject);
			pulseActions.AddAction(animationScale);
			pulseActions.AddAction(animationTint);
		}

		#region Sounds

		/// <summary>
		/// Does nothing when no SoundManager instance exists.
		/// </summary>
		static void PlayGastankUseEffect()
		{
			var soundManager = SoundManager.instance;
			if (soundManager != null)
			{
				soundManager.PlaySound(SoundType.effect_gastank_use, 1.0f, 1.0f);
			}
		}
		#endregion Sounds

		/// <summary>
		/// Initialized with the other field initializers before Awake runs, even though it is
		/// declared last.
		/// </summary>
		List<ActionHolder> pulseActions = new List<ActionHolder>();
	}
}
