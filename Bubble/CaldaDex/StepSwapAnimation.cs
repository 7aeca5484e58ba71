/*
 * Plays one looping tutorial scene in which two gems are swapped. The scene fades in, a finger
 * sprite presses each gem, rainbow and glow effects link them, the gems trade places, the listed
 * gems play their burst animation, and the refill gems drop in before the widget fades out. Step1
 * through Step6 are chained by callbacks at the end of timed actions, and every action is handed
 * to StoreActions. Play must run to restore the positions that the previous loop changed. Rainbow
 * and glow objects come from two pools that are emptied and destroyed in OnDestroy.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Garravel;
using Bubble;

namespace CaldaDex
{
	namespace Popups
	{
		[RequireComponent(typeof (UIWidget))]
		public class StepSwapAnimation : TutorialAnimation
		{
			public Transform swapGem1;
			public Transform swapGem2;
	
			public GemView[] destroyedGems;
			public UIWidget[] flashes;
			public Transform[] refill;
			/// <summary>
			/// Length of both the swap motion in Step3 and the wait before Step4 starts.
			/// </summary>
			public float boostSwapDuration = 0.6f;
			/// <summary>
			/// Divisor that turns a gem-to-gem distance into the rainbow's y scale. For example,
			/// gems 75 units apart with the default 150 give a y scale of 0.5.
			/// </summary>
			public float rainbowLength = 150;

			public AnimationClip boostSwapAnimation;
			public string finger0SpriteName;
			public string finger1SpriteName;
			public UISprite fingerSprite;
			public Transform fingerTransform;

			[NotEmptyReference]
			public GameObject boostSwapRainbow;
			[NotEmptyReference]
			public GameObject boostGlow;

			public TutorialAnimation nextPrefab;

			private UIWidget widget;

			/// <summary>
			/// Parallel to refill; holds each refill gem's starting local position so that every
			/// loop can put it back.
			/// </summary>
			private Vector3[] orgPositions;
			private Vector3 gem1StartPos;
			private Vector3 gem2StartPos;
			/// <summary>
			/// Keyed by gem transform. Each list holds the glow actions started for that gem, so
			/// that UnHighlightGem can cancel them together.
			/// </summary>
			private readonly Dictionary<Transform, List<ActionHolder>> highlightActions = new Dictionary<Transform, List<ActionHolder>>();
			private readonly List<GameObject> rainbowPool = new List<GameObject>();
			private readonly List<GameObject> glowPool = new List<GameObject>();
			/// <summary>
			/// Layer of this object, copied onto newly created pooled instances so that they render
			/// with the tutorial.
			/// </summary>
			private int layer;
			private Action<GameObject> onStop;
			private bool initialized;

			private void Awake()
			{
				Init();
			}

			protected override void OnDestroy()
			{
				DestroyAll(rainbowPool);
				DestroyAll(glowPool);

				base.OnDestroy();
			}

			/// <summary>
			/// Guarded by initialized, so it runs only once whether Awake or Play reaches it first.
			/// It snapshots the start positions that Play restores on every loop.
			/// </summary>
			private void Init()
			{
				if (initialized)
				{
					return;
				}

				initialized = true;
				layer = gameObject.layer;
				widget = GetComponent<UIWidget>();
				orgPositions = new Vector3[refill.Length];
				for (int i = 0; i < refill.Length; ++i)
				{
					orgPositions[i] = refill[i].localPosition;
				}
				gem1StartPos = swapGem1.localPosition;
				gem2StartPos = swapGem2.localPosition;

				fingerSprite.alpha = 0;

				swapGem1.localScale = Vector3.one;
				swapGem2.localScale = Vector3.one;
			}
				
			public override void Play(Action<GameObject> onStop, Action onLoopEnd)
			{
				if (this == null)
				{
					return;
				}

				Init();

				this.onStop = onStop;
				this.onLoopEnd = onLoopEnd;

				// Reactivates the gems that Step6 hid. Any component that handles "Reuse" can
				// reset itself; the call does not fail when no receiver exists.
				foreach (var destroyedGem in destroyedGems)
				{
					destroyedGem.gameObject.SetActive(true);
					destroyedGem.gameObject.SendMessage("Reuse", SendMessageOptions.DontRequireReceiver);
				}

				// Undoes the drop from Step5 and the swap from Step3, so each loop starts from the
				// same layout.
				for (int i = 0; i < refill.Length; ++i)
				{
					refill[i].localPosition = orgPositions[i];
				}
				swapGem1.localPosition = gem1StartPos;
				swapGem2.localPosition = gem2StartPos;

				Step1();
			}

			private void Step1()
			{
				if (this == null)
				{
					return;
				}

				// Starts fully transparent; the sequence fades in over 0.5s and waits 0.5s, so
				// Step2 begins 1.0s after Play.
				widget.alpha = 0;

				var action = Sequence.Give(
					FadeUIWidgetTo.Give(1, 0.5f),
					DelayTime.Give(0.5f),
					Call.Give(Step2)
				);
				action.Start(gameObject);
				StoreActions(action);
			}

			private void Step2()
			{
				if (this == null)
				{
					return;
				}

				const float fingerMove1Duration = 0.5f;
				const float delayAfterHighLigh = 0.2f;
				fingerSprite.alpha = 0;
				// Using SetSprite to be sure we are using the snapped version of the spritename
				fingerSprite.SetSprite(finger0SpriteName);
				var fadeInFingerAction = FadeUISpriteTo.Give(1, fingerMove1Duration); 
				fadeInFingerAction.onAbort += () => fingerSprite.alpha = 0;
				StoreActions(fadeInFingerAction.Start(fingerSprite.gameObject));

				// The finger starts 50 units below gem1 and glides onto it over 0.5s while fading
				// in.
				fingerTransform.localPosition = swapGem1.localPosition.Translate(Vector3.down * 50);
				var swapAction = EaseSineInOut.Give(MoveLocalTo.Give(swapGem1.localPosition, fingerMove1Duration));
				StoreActions(swapAction.Start(fingerTransform.gameObject));

				// Timeline relative to Step2: at 0.6s the finger shows its pressed sprite, and at
				// 0.8s it is released. gem1 then pulses to 1.2 scale, gains a glow, and the finger
				// starts moving to gem2.
				StoreActions(Delayed
					.Call(fingerMove1Duration + 0.1f, () =>
				{
					// Gem1 push
					if (this)
					{
						fingerSprite.SetSprite(finger1SpriteName);
					}
				})
					.AddAction(DelayTime.Give(delayAfterHighLigh))
					.AddAction(Call.Give(() =>
				{
					fingerSprite.SetSprite(finger0SpriteName);

					StoreActions(
						EaseSine01Convex
						.Give(ScaleTo.Give(Vector3.one * 1.2f, 0.3f, false, true, true, true))
						.Start(swapGem1.gameObject)
						.SetOnAbort(() => swapGem1.localScale = Vector3.one)
					);

					// The target is read when this callback runs, at 0.8s, so it uses gem2's
					// position at that moment.
					var swapAction2 = EaseSineInOut.Give(MoveLocalTo.Give(swapGem2.localPosition, fingerMove1Duration));
					StoreActions(swapAction2.Start(fingerTransform.gameObject));

					HighLightGemPrivate(swapGem1);
				})));

				// Fires at 0.5 + 0.1 + 0.2 + 0.5 = 1.3s, once the finger has had 0.5s to reach
				// gem2. The release follows 0.2s later, at 1.5s.
				StoreActions(Delayed
					.Call(
					fingerMove1Duration + 0.1f + delayAfterHighLigh + fingerMove1Duration,
					() =>
				{
					// Gem 2
					if (this && fingerSprite)
					{
						fingerSprite.SetSprite(finger1SpriteName);
					}
				})
					.AddAction(DelayTime.Give(delayAfterHighLigh))
					.AddAction(Call.Give(() =>
				{
					fingerSprite.SetSprite(finger0SpriteName);

					// FadeOut finger
					var fadeOutFingerAction = FadeUISpriteTo.Give(0, fingerMove1Duration); 
					fadeOutFingerAction.onAbort += () => fingerSprite.alpha = 0;
					StoreActions(fadeOutFingerAction.Start(fingerSprite.gameObject));

					StoreActions(
						EaseSine01Convex
						.Give(ScaleTo.Give(Vector3.one * 1.2f, 0.3f, false, true, true, true))
						.Start(swapGem2.gameObject)
						.SetOnAbort(() => swapGem2.localScale = Vector3.one)
					);
				})));

				// 0.5 * 2 + 0.1 + 0.2 * 2 = 1.5s, the same moment as the second release, so Step3
				// starts as the finger fades out.
				StoreActions(Delayed
					.Call(fingerMove1Duration * 2 + 0.1f + delayAfterHighLigh * 2, Step3)
				);
			}

			private void Step3()
			{
				if (this == null)
				{
					return;
				}

				var swapGem1GO = swapGem1.gameObject;
				var swapGem2GO = swapGem2.gameObject;
				// Cleanup callbacks collected while the effects build up. They all run together
				// just before the gems move, in the order they were added.
				var beforeSwap = new List<Action>();

				// Timeline after the bridge appears: at 0.2s gem2 plays its boost animation and
				// glows, at 0.4s a second rainbow appears, at 0.6s gem1 animates, and at 1.0s the
				// cleanups run and the gems swap.
				Action swapBoom = () =>
				{
					swapGem2GO.GetComponent<Animation>().Play(boostSwapAnimation.name);

					HighLightGemPrivate(swapGem2);

					beforeSwap.Add(() =>
					{
						UnHighlightGem(swapGem1);
						UnHighlightGem(swapGem2);
					});

					StoreActions(Delayed.Call(0.2f, () =>
						{
							if (this == null)
							{
								return;
							}

							var rainbowGo = GetRainbow();
							var rainbow = rainbowGo.transform;
							rainbow.SetParent(swapGem1GO.transform.parent, false);
							rainbow.SetDepthOffset(5);
							rainbowGo.GetComponent<UIWidget>().alpha = 1;
							rainbowGo.transform.position = swapGem2.position;
							// Points from gem2 to gem1, the opposite direction to the bridge's
							// offset. Angle2 sets the z rotation, and the length sets the stretch
							// target.
							var offset = swapGem1.localPosition - swapGem2.localPosition;
							rainbowGo.transform.localRotation = Quaternion.Euler(0, 0, offset.Angle2());
							rainbowGo.transform.localScale = new Vector3(0.6f, 0.01f, 1);

							var stretchAction = EaseSineInOut.Give(ScaleTo.Give(new Vector3(1, offset.magnitude / rainbowLength, 1), 0.2f, false, false, true, false));
							var moveAction = EaseSineInOut.Give(MoveLocalTo.Give((swapGem2.localPosition + swapGem1.localPosition) * 0.5f, 0.2f));

							StoreActions(stretchAction, moveAction);

							stretchAction.Start(rainbowGo);
							moveAction.Start(rainbowGo);							

							const float duration = 0.4f;

							// Pulses the scale between 0.3 and 0.6. CeilToInt(4 / 0.4) = 10
							// repeats of 0.8s each, which gives about 8s, well past the point
							// where beforeSwap fades the rainbow out.
							var rainbowFade = Repeat.Give
								(
									Sequence.Give(
										EaseSineInOut.Give(ScaleTo.Give(Vector3.one * 0.3f, duration, false, true, false, false)),
										EaseSineInOut.Give(ScaleTo.Give(Vector3.one * 0.6f, duration, false, true, false, false))
									),
									Mathf.CeilToInt(4 / duration)
								);

							StoreActions(rainbowFade);
							rainbowFade.Start(rainbowGo);

							beforeSwap.Add(() =>
								{
									var fadeAction = Sequence.Give
										(
											FadeUIWidgetTo.Give(0, 0.2f),
											Call.Give(() =>
												{
													if (this == null)
														return;
													ReturnRainbow(rainbowGo);
												})
										);

									StoreActions(fadeAction);
									fadeAction.Start(rainbowGo);
								});

							StoreActions(Delayed.Call(0.2f, () =>
								{
									swapGem1GO.GetComponent<Animation>().Play(boostSwapAnimation.name);

									// gem1's entry was already removed by an earlier cleanup in
									// the list, so this call finds nothing to cancel by the time
									// it runs.
									beforeSwap.Add(() => UnHighlightGem(swapGem1));

									StoreActions(Delayed.Call(0.4f, () =>
										{
											if (this)
											{
												// Untint background
												GemExplosionsFacade.instance.UntintBackground();

												beforeSwap.ExecuteAll();

												var swapDuration = boostSwapDuration;
												var gem1 = swapGem1;
												var gem2 = swapGem2;
												ActionInterval gem1Motion = null;
												ActionInterval gem2Motion = null;
												var gem1Start = gem1.localPosition;
												var gem2Start = gem2.localPosition;
												var mid = (gem1Start + gem2Start) * 0.5f;
												// The middle point lies 20 units past the midpoint,
												// toward the other gem. For gem1 at (0,0) and gem2
												// at (100,0), the midpoint is (50,0), curve1 passes
												// (70,0) and curve2 passes (30,0).
												Vector3[] curve1 = { gem1Start, mid + (mid - gem1.localPosition).normalized * 20, gem2Start };
												Vector3[] curve2 = { gem2Start, mid + (mid - gem2.localPosition).normalized * 20, gem1Start };
												gem1.localPosition = gem1Start;
												gem2.localPosition = gem2Start;
												gem1Motion = MoveLocalThroughPoints.Give(curve1, swapDuration);
												gem2Motion = MoveLocalThroughPoints.Give(curve2, swapDuration);

												var action1 = Sequence.Give(EaseExponentialOut.Give(gem1Motion), 
													Call.Give(() =>
														{
															if (this == null)
																return;
														}));
												var action2 = Sequence.Give(EaseExponentialOut.Give(gem2Motion),
													Call.Give(() =>
														{
															if (this == null)
																return;
														}));

												StoreActions(action1, action2);

												action1.Start(swapGem1GO);
												action2.Start(swapGem2GO);

												// Step4 starts as the motion ends, because both use
												// swapDuration.
												StoreActions(Delayed.Call(swapDuration, Step4));

												MonoSingleton<SoundManager>.instance.PlaySoundAfterDelay(0.05f, SoundType.effect_swap_gems, 0.8f, 1f);
											}
										}
									));
								}));
						}));
				};

				// Rainbow bridge between the exploding gems
				var bridgeGo = GetRainbow();
				// The bridge is built at once, and swapBoom is delayed 0.2s. The bridge stretches
				// from gem1 toward gem2 over that same 0.2s.
				var bridge = bridgeGo.transform;
				bridge.SetParent(swapGem1GO.transform.parent, false);
				bridge.SetDepthOffset(5);
				bridgeGo.GetComponent<UIWidget>().alpha = 1;
				bridgeGo.transform.position = swapGem1.position;
				var bridgeOffset = swapGem2.localPosition - swapGem1.localPosition;
				bridgeGo.transform.localRotation = Quaternion.Euler(0, 0, bridgeOffset.Angle2());
				bridgeGo.transform.localScale = new Vector3(0.6f, 0.01f, 1);

				var bridgeStretchAction = EaseSineInOut.Give(ScaleTo.Give(new Vector3(1, bridgeOffset.magnitude / rainbowLength, 1), 0.2f, false, false, true, false));
				var bridgeMoveAction = EaseSineInOut.Give(MoveLocalTo.Give((swapGem2.localPosition + swapGem1.localPosition) * 0.5f, 0.2f));

				const float bridgeFadeDuration = 0.4f;

				var bridgeFade = Repeat.Give
					(
						Sequence.Give(
							EaseSineInOut.Give(ScaleTo.Give(Vector3.one * 0.3f, bridgeFadeDuration, false, true, false, false)),
							EaseSineInOut.Give(ScaleTo.Give(Vector3.one * 0.6f, bridgeFadeDuration, false, true, false, false))
						),
						Mathf.CeilToInt(4 / bridgeFadeDuration)
					);

				StoreActions(bridgeStretchAction, bridgeMoveAction, bridgeFade);

				bridgeStretchAction.Start(bridgeGo);
				bridgeMoveAction.Start(bridgeGo);
				bridgeFade.Start(bridgeGo);

				// Added before swapBoom runs, so the bridge fade-out is the first cleanup
				// executed.
				beforeSwap.Add(() =>
					{
						if (this == null)
						{
							return;
						}

						var bridgeFadeOutAction = Sequence.Give
							(
								FadeUIWidgetTo.Give(0, 0.2f),
								Call.Give(() =>
									{
										if (this != null)
										{
											ReturnRainbow(bridgeGo);
										}
									})
							);

						StoreActions(bridgeFadeOutAction);
						bridgeFadeOutAction.Start(bridgeGo);
					});

				StoreActions(Delayed.Call(0.2f, () => swapBoom()));
			}

			private void Step4()
			{
				if (this == null)
				{
					return;
				}

				// Each gem in destroyedGems waits DELAY_BETWEEN_EXPLOSIONS, then plays its
				// animation and a burst sound, giving a staggered chain. Step5 follows 0.2s after
				// the last gem.
				var beforeExplosion = Sequence.Give();

				foreach (var gemView in destroyedGems)
				{
					var _gemView = gemView;
					beforeExplosion.AddAction(DelayTime.Give(DELAY_BETWEEN_EXPLOSIONS));
					beforeExplosion.AddAction(Call.Give(() =>
						{
							_gemView.animStandard.Play();
							MonoSingleton<SoundManager>.instance.PlaySound(SoundType.effect_burst_single);
						}));
				}

				beforeExplosion.AddAction(DelayTime.Give(0.2f));
				beforeExplosion.AddAction(Call.Give(Step5));

				beforeExplosion.Start(gameObject);
				StoreActions(beforeExplosion);
			}

			private void Step5()
			{
				if (this == null)
				{
					return;
				}

				var actions = new BaseAction[refill.Length];

				for (var i = 0; i < refill.Length; ++i)
				{
					var refillGem = refill[i];

					// A random start delay of up to 0.03s keeps the refill gems from landing in
					// perfect unison.
					var refillMotion = Sequence.Give(DelayTime.Give(UnityEngine.Random.value * 0.03f),
						MoveLocalBy.Give(UPPER_TILE_OFFSET, SINGLE_TILE_MOVE_DURATION),
						GetBounceAction(refillGem));

					// Only the last refill gem's sequence continues to Step6. The others start at
					// most 0.03s apart, so they finish at nearly the same time.
					if (i == refill.Length - 1)
					{
						refillMotion.AddAction(Call.Give(Step6));
					}

					actions[i] = refillMotion;

					refillMotion.Start(refill[i].gameObject);
				}

				StoreActions(actions);
				// With no refill gems no sequence carries the Step6 call, so it is invoked
				// directly.
				if (refill.Length == 0)
				{
					Step6();
				}
			}

			private void Step6()
			{
				if (this == null)
				{
					return;
				}

				var action = Sequence.Give(DelayTime.Give(0.4f),
					FadeUIWidgetTo.Give(0, 0.4f),
					Call.Give(() =>
						{
							// Reuse all gems
							foreach (var destroyedGem in destroyedGems)
							{
								destroyedGem.gameObject.SetActive(false);
							}

							NotifyLoopEnd();

							// With a next prefab, the tutorial hands over to a new sibling object,
							// passes on both callbacks and reports the new object through onStop
							// once before destroying itself. Without one, the scene replays
							// itself.
							if (nextPrefab)
							{
								// Create new animation object from prefab
								var go = nextPrefab.gameObject.InstantiateWithParent(transform.parent.gameObject);
								var tut = go.GetComponent<TutorialAnimation>();

								// Play it
								if (tut)
								{
									tut.Play(onStop, onLoopEnd);
								}
								if (onStop != null)
								{
									onStop(go);
									onStop = null;
								}

								// Destroy self
								Destroy(gameObject);
							}
							else
							{
								// Passing null clears onStop, so the stop callback is reported
								// only on the first loop.
								Play(null, onLoopEnd);
							}


						}));
				action.Start(gameObject);

				StoreActions(action);
			}

			private void HighLightGemPrivate(Transform target)
			{
				List<ActionHolder> actions;
				// The first highlight for a gem creates its list; later highlights on the same gem
				// add more actions to it.
				highlightActions.TryGetValue(target, out actions);

				// Keep plussing actions
				if (actions == null)
				{
					highlightActions[target] = actions = new List<ActionHolder>();
				}

				var highLight = GetGlow();
				var highLightTransform = highLight.transform;
				highLightTransform.SetDepthOffset(4);
				highLightTransform.SetParent(target.parent, false);
				highLightTransform.position = target.position;
				var widget = highLight.GetComponent<UIWidget>();
				widget.alpha = 0;

				const float highLightFadeDuration = 1;
				const float highLightScaleDuration = 1;

				// The glow fades between 0.4 and 1 alpha and scales between 1 and 1.3, looping
				// until it is cancelled.
				BaseAction fadeOutBgInAction =
					RepeatForever.Give(Sequence.Give(
						FadeUIWidgetTo.Give(0.4f, highLightFadeDuration),
						FadeUIWidgetTo.Give(1f, highLightFadeDuration)));
				BaseAction scaleUpAndDowmAction =
					RepeatForever.Give(Sequence.Give(
						ScaleTo.Give(Vector3.one * 1.3f, highLightScaleDuration, false, true, true, true),
						ScaleTo.Give(Vector3.one * 1f, highLightScaleDuration, false, true, true, true)));

				// Only the scale loop's abort hands the glow back to its pool. highLight is then
				// set to null so a second abort cannot return the same instance twice.
				scaleUpAndDowmAction.onAbort += () =>
				{
					// Abort
					if (this == null)
					{
						return;
					}

					if (highLight != null)
					{
						ReturnGlow(highLight);
						highLight = null;
					}			

				};

				// Registering in the per-gem list lets UnHighlightGem cancel these two loops.
				// StoreActions also hands them to the base class.
				actions.StartAction(fadeOutBgInAction, highLight);
				actions.StartAction(scaleUpAndDowmAction, highLight);

				StoreActions(fadeOutBgInAction);
				StoreActions(scaleUpAndDowmAction);
			}

			private void UnHighlightGem(Transform target)
			{
				List<ActionHolder> actions;
				if(highlightActions.TryGetValue(target, out actions))
				{
					// The entry is removed before cancelling, so a later call for the same gem
					// does nothing.
					highlightActions.Remove(target);
					actions.CancelAllActions();
				}
			}

			private GameObject GetRainbow()
			{
				return GetFromPool(boostSwapRainbow, rainbowPool);
			}

			private void ReturnRainbow(GameObject instance)
			{
				ReturnToPool(instance, rainbowPool);
			}

			private GameObject GetGlow()
			{
				return GetFromPool(boostGlow, glowPool);
			}

			private void ReturnGlow(GameObject instance)
			{
				ReturnToPool(instance, glowPool);
			}

			private GameObject GetFromPool(GameObject prefab, List<GameObject> pool)
			{
				// Return from pool if available
				GameObject instance = null;
				// Pops from the end and skips entries whose objects have been destroyed, because
				// Unity reports those as equal to null.
				while (instance == null && pool.Count > 0)
				{
					var lastIndex = pool.Count - 1;
					instance = pool[lastIndex];

					pool.RemoveAt(lastIndex);
				}

				// Create otherwise
				if (instance == null)
				{
					// Only freshly created instances get the layer; pooled instances keep the
					// layer set when they were created.
					instance = Instantiate(prefab);
					NGUITools.SetLayer(instance, layer);
				}

				instance.SetActive(true);

				return instance;
			}

			private void ReturnToPool(GameObject instance, List<GameObject> pool)
			{
				if (instance == null)
				{
					return;
				}

				// Destroy if pool is null
				if (pool == null)
				{
					Destroy(instance);
				}
				else
				{
					// Return
					instance.SetActive(false);

					// Add to pool
					pool.Add(instance);
				}
			}

			/// <summary>
			/// Destroys every live instance still in the pool, then empties the list so that no
			/// destroyed references remain.
			/// </summary>
			private void DestroyAll(IList<GameObject> list)
			{
				if (list == null || list.Count <= 0)
				{
					return;
				}
					
				for (int i = 0, imax = list.Count; i < imax; ++i)
				{
					var go = list[i];
					if (go != null)
					{
						Destroy(go);
					}
				}

				list.Clear();
			}
		}
	}
}
