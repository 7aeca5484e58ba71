/*
 * Drives the in-game objective display: it shows what is left to collect, counts down as objective
 * views are destroyed, and pulses icons when collection particles reach them. SetComponent
 * supplies the detector, pop mode and board, picks one icon variant and resets the counters.
 * Counts arrive through string-keyed events: per color when pop mode is active, otherwise one
 * shared counter. Update turns those counts into remaining-amount labels and rewrites only the
 * labels whose text changed. A static list of containers lets other code find the active one
 * through objectiveTransform.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

using Parse;
using JsonFx.Json;
using Garravel;
using CodeStage.AntiCheat.ObscuredTypes;

namespace Bubble.Extensions
{
	public class UIGameModes : MonoBehaviour
	{
		/// <summary>
		/// One icon layout. The icons, labels and checkmarks arrays are indexed in parallel by
		/// objective slot, and SetComponent rebuilds iconActions with one holder per icon.
		/// </summary>
		[Serializable]
		public class IconVariant
		{
			public GameObject container;
			public UISprite[] icons;
			public Transform[] checkmarks;

			public UILabel[] labels;

			[NonSerialized] public ActionHolder[] iconActions;
		}

		public TextAsset objectiveIcons;								// for keyword to sprite lookup
		public Transform objectivesContainer;							// just store along with the world location for ease of use

		public IconVariant[] iconVariants;

		public ObjectiveGenericParticles[] objectiveParticles;

		/// <summary>
		/// Registered in Awake. The string argument is the key of the destroyed objective view,
		/// which is matched against pop mode colors when pop mode is active.
		/// </summary>
		public const string onGameModeObjectViewDestroyEvent = "ogmovde";

		private Dictionary<string, string> objectiveToSpriteName;		// from the above

		private GameModeCompleteDetector gameModes;		// set in SetComponent()
		private GemDestroyMode popMode;					// as above
		/// <summary>
		/// Last text written for each slot, so the per-slot SetText only runs on a change. This
		/// allows at most 10 slots.
		/// </summary>
		private string[] prevText = new string[10];

		private bool awake = false;

		private BaseAction action;
		private ulong actionToken;

		/// <summary>
		/// Single count used when pop mode is inactive. Cotton spawns decrement it, while uber
		/// animations and objective-destroy events increment it.
		/// </summary>
		private ObscuredInt _objectiveViewDestroyed;
		/// <summary>
		/// Per-key destroyed counts used while pop mode is active.
		/// </summary>
		private Dictionary<string, ObscuredInt> objectiveViewDestroyed = new Dictionary<string, ObscuredInt>();

		/// <summary>
		/// Number of slots in use. It also selects iconVariants[activeIcons - 1], so 0 means
		/// nothing is set up and Update skips the particle pass.
		/// </summary>
		private int activeIcons = 0;

		private iBoard board;
		
		/// <summary>
		/// Returns the first registered container that is active in the hierarchy, or null if none
		/// is.
		/// </summary>
		public static Transform objectiveTransform
		{
			get
			{
				foreach (Transform tf in objectiveTransforms)
				{
					if (tf.gameObject.activeInHierarchy)
					{
						return tf;
					}
				}
				
				return null;
			}
		}

		/// <summary>
		/// Each instance adds its container in Awake and removes it in OnDestroy.
		/// </summary>
		private static List<Transform> objectiveTransforms = new List<Transform>();		// just so we can use a static property

		public void SetComponent(GameModeCompleteDetector gameModes, GemDestroyMode popMode, iBoard board)
		{
			// Awake is guarded by the awake flag, so this call loads the lookup and registers
			// events even if Unity has not yet run Awake, and never does it twice.
			Awake(); // just to make sure everything is initialized at this point

			this.gameModes = gameModes;
			this.popMode = popMode;

			this.board = board;

			if (iconVariants == null || iconVariants.Length == 0)
			{
				return;
			}

			objectiveViewDestroyed.Clear();
			_objectiveViewDestroyed = 0;

			for (int i = 0, iCount = iconVariants.Length; i < iCount; ++i)
			{
				IconVariant curIconVariant = iconVariants[i];

				// A fresh holder array per icon. Every variant is hidden here and only the chosen
				// one is re-enabled below.
				curIconVariant.iconActions = new ActionHolder[curIconVariant.icons.Length];

				curIconVariant.container.SetActive(false);
			}

			// Lower-cased to match the keys of the objectiveIcons lookup.
			string keyword = gameModes.objective.ToLower();

			if (popMode.IsActive() && !popMode.IsLolloon())
			{
				int colorIndex = 0;

				// gem pop

				activeIcons = popMode.config.Count;

				// The variant is chosen by color count: a config with 3 colors uses
				// iconVariants[2], whose arrays must hold at least 3 entries. Slots follow the
				// config's enumeration order, and SetText enumerates it the same way.
				int iconVariantIndex = activeIcons - 1;

				IconVariant curIconVariant = iconVariants[iconVariantIndex];

				curIconVariant.container.SetActive(true);

				foreach (KeyValuePair<string, ObscuredInt> colorChunk in popMode.config)
				{
					string color = colorChunk.Key;
					int requiredAmount = (int) colorChunk.Value;
					int totalCollected = (int) popMode.collected[color];


					string spriteName = "gem_" + color;

					UILabel curLabel = curIconVariant.labels[colorIndex];
					UISprite curIcon = curIconVariant.icons[colorIndex];
					Transform curCheckmark = curIconVariant.checkmarks[colorIndex];

					// turn it on
					curIcon.SetSprite(spriteName);
					// Initial remaining amount: 20 required with 5 collected shows "15".
					curLabel.text = (requiredAmount - totalCollected).ToString();
					curCheckmark.gameObject.SetActive(false);

					// Ties this slot's particles to its gem color.
					objectiveParticles[colorIndex].relatedGemType = color;


					++colorIndex;
				}
			}
			else
			{
				// Non-pop objectives and the Lolloon pop case use one icon in the first variant.
				// The sprite changes only when the keyword has a mapping.
				activeIcons = 1;

				iconVariants[0].container.SetActive(true);

				if (objectiveToSpriteName != null && objectiveToSpriteName.ContainsKey(keyword))
				{
					iconVariants[0].icons[0].SetSprite(objectiveToSpriteName[keyword]);
				}
			}

			for (int i = 0, iCount = objectiveParticles.Length; i < iCount; ++i)
			{
				ObjectiveGenericParticles curParticles = objectiveParticles[i];

				// The slot index is read back in OnParticleHitTarget to find which icon to pulse.
				// Only the first activeIcons particle objects stay enabled.
				curParticles.index = i;

				curParticles.gameObject.SetActive(i < activeIcons);
			}
		}

		private void Awake()
		{
			// re-entrancy protection
			if (awake)
			{
				return;
			}

			awake = true;

			// Expects a JSON object mapping objective keywords to sprite names.
			objectiveToSpriteName = JsonReader.Deserialize<Dictionary<string, string>>(objectiveIcons.text);

			objectiveTransforms.Add(objectivesContainer.transform);

			EvtBase<EvtDelegate<string>>.Register(onGameModeObjectViewDestroyEvent, OnObjectiveDestroy);
			EvtBase<EvtDelegate>.Register("instantiateCottonView", OnCottonSpawn);
			EvtBase<EvtDelegate>.Register("uberAnimCompleted", OnUberGemAnimCompleted);
		}

		// Update is called once per frame
		private void Update()
		{
			if (gameModes != null)
			{
				SetText();
			}


			if (objectiveParticles != null && objectivesContainer != null && iconVariants != null && activeIcons > 0)
			{
				// Particles are retargeted to their icon's current world position every frame.
				IconVariant curIconVariant = iconVariants[activeIcons - 1];

				// just an insanity check
				for (int i = 0, iCount = Math.Min(activeIcons, Math.Min(objectiveParticles.Length, curIconVariant.icons.Length)); i < iCount; ++i)
				{
					ObjectiveGenericParticles curParticles = objectiveParticles[i];
					UISprite curIcon = curIconVariant.icons[i];

					if (curParticles != null && curIcon != null)
					{
						curParticles.SetTargetPosition(curIcon.transform.position);
					}
				}
			}
		}

		private void OnDestroy()
		{
			// scene unloaded and cleanup is causing this.
			if (this == null)
			{
				return;
			}
			
			if (objectiveTransforms != null && objectivesContainer != null)
			{
				objectiveTransforms.Remove(objectivesContainer.transform);
			}

			gameModes = null;

			action = null;
			// Stops every running icon pulse held in iconActions.
			CancelIconAction();

			EvtBase<EvtDelegate<string>>.Unregister(onGameModeObjectViewDestroyEvent, OnObjectiveDestroy);
			EvtBase<EvtDelegate>.Unregister("instantiateCottonView", OnCottonSpawn);
			EvtBase<EvtDelegate>.Unregister("uberAnimCompleted", OnUberGemAnimCompleted);
		}

		void OnCottonSpawn()
		{
			// Raises the displayed remaining count by one, since remaining is objectiveCount minus
			// this counter.
			if (gameModes != null && gameModes.objective == "cotton")
			{
				--_objectiveViewDestroyed;
			}
		}

		void OnUberGemAnimCompleted()
		{
			if (gameModes != null && gameModes.objective == "uber")
			{
				++_objectiveViewDestroyed;
			}
		}

		private void OnObjectiveDestroy(string key)
		{
			// Events after a loss are ignored, so the counts freeze.
			if (board.loose)
			{
				return;
			}

			if (popMode.IsActive())
			{
				ObscuredInt val = 0;

				// The first event for a key stores 1, and later events add one each.
				if (objectiveViewDestroyed.TryGetValue(key, out val))
				{
					objectiveViewDestroyed[key] = val + 1;
				}
				else
				{
					objectiveViewDestroyed.Add(key, 1);
				}
			}
			else
			{
				++_objectiveViewDestroyed;
			}
		}

		protected void OnEnable()
		{
			// Register delegates
			// just hook up each instance of these

			if (objectiveParticles != null)
			{
				for (int i = 0, iCount = objectiveParticles.Length; i < iCount; ++i)
				{
					ObjectiveGenericParticles curParticles = objectiveParticles[i];
				
					if (curParticles)
					{
						// Subscribed on enable and removed in OnDisable, so the handler is
						// attached once per enabled period.
						curParticles.onParticleHitTarget += OnParticleHitTarget;
					}
				}
			}
		}

		protected void OnDisable()
		{
			CancelIconAction();

			if (objectiveParticles != null)
			{
				for (int i = 0, iCount = objectiveParticles.Length; i < iCount; ++i)
				{
					ObjectiveGenericParticles curParticles = objectiveParticles[i];
					
					if (curParticles)
					{
						curParticles.onParticleHitTarget -= OnParticleHitTarget;
					}
				}
			}
		}

		/// <summary>
		/// Pulses the hit icon: it scales to 1.2 over 0.1s, eases elastically back to 1 over 0.4s,
		/// then clears its holder.
		/// </summary>
		private void OnParticleHitTarget(ObjectiveGenericParticles particles)
		{
			int index = particles.index;
			int iconVariantIndex = activeIcons - 1;

			IconVariant curIconVariant = iconVariants[iconVariantIndex];
			UISprite curIcon = curIconVariant.icons[index];

			if (curIcon == null)
			{
				return;
			}

			GameObject container = curIcon.gameObject;
			ActionHolder[] containerActions = curIconVariant.iconActions;

			ScaleTo curScale = ScaleTo.Give(Vector3.one * 1.2f, 0.1f);
			ActionInterval invert = EaseElasticOut.Give(ScaleTo.Give(Vector3.one, 0.4f));

			Call cleanupCall = Call.Give(delegate 
			                             {
				containerActions[index].Cleanup();

				if (container)
				{
					container.transform.localScale = Vector3.one;
				}
			});

			Sequence seq = Sequence.Give(curScale, invert, cleanupCall);

			// Restores the scale if the pulse is interrupted, so the icon is not left enlarged.
			seq.onAbort += delegate // container destroyed / scene change / etc
			{
				if (container)
				{
					container.transform.localScale = Vector3.one;
				}
			};

			// Cancelling first makes rapid hits restart the pulse instead of stacking sequences.
			containerActions[index].CancelAction();
			containerActions[index].StartAction(seq, container);
		}

		void CancelIconAction()
		{
			if (iconVariants == null)
			{
				return;
			}

			for (int i = 0, iCount = iconVariants.Length; i < iCount; ++i)
			{
				IconVariant curIconVariant = iconVariants[i];

				ActionHolder[] holders = curIconVariant.iconActions;

				if (holders != null)
				{
					for (int j = 0, jCount = holders.Length; j < jCount; ++j)
					{
						holders[j].CancelAction();
					}
				}

			}


		}

		private void SetText()
		{
			string text;

			if (popMode.IsActive())
			{
				int index = 0;

				foreach (KeyValuePair<string, ObscuredInt> chunk in popMode.config)
				{
					string color = chunk.Key;
					int element = (int) chunk.Value;

					ObscuredInt destroyed = 0;

					objectiveViewDestroyed.TryGetValue(color, out destroyed);

					// Clamped at zero: 10 required with 12 destroyed gives "0", which SetText
					// shows as a checkmark.
					text = Mathf.Max(0, element - (int)destroyed).ToString();

					if (text != prevText[index])
					{
						SetText(text, null, index);
					}

					++index;
				}
			}
			else
			{
				int current = _objectiveViewDestroyed;

				text = Mathf.Max(0, gameModes.objectiveCount - current).ToString();

				if (text != prevText[0])
				{
					SetText(text, null, 0);
				}
			}
		}

		void SetText(string newText, string color, int iconIndex)
		{
			if (iconVariants == null || iconVariants.Length == 0)
			{
				return;
			}

			prevText[iconIndex] = newText;

			// Must pick the same variant that SetComponent enabled.
			int iconVariantIndex = popMode.IsActive() ? popMode.config.Count - 1 : 0;

			IconVariant curIconVariant = iconVariants[iconVariantIndex];

			UILabel curLabel = curIconVariant.labels[iconIndex];
			Transform curCheckmark = curIconVariant.checkmarks[iconIndex];

			// Only one label bounce runs at a time across all slots; a new change aborts the
			// previous one through its token.
			if (action != null)
			{
				action.Abort(actionToken);
				action = null;
			}

			GameObject container;

			// A remaining count of "0" swaps the label for the checkmark, and the bounce targets
			// whichever object is now visible.
			if (newText == "0")
			{
				curLabel.text = string.Empty;
				curCheckmark.gameObject.SetActive(true);

				container = curCheckmark.gameObject;
			}
			else
			{
				curLabel.text = newText;
				curCheckmark.gameObject.SetActive(false);

				container = curLabel.gameObject;
			}

			ActionInterval enlarge = EaseSinIn.Give(ScaleTo.Give(Vector3.one * 1.2f, 0.2f));
			ActionInterval shrink = EaseSinOut.Give(ScaleTo.Give(Vector3.one, 0.2f));

			// Clearing action when the sequence ends keeps the next call from aborting a finished
			// sequence.
			Call reset = Call.Give(delegate
			{
				action = null;
			});

			action = Sequence.Give(enlarge, shrink, reset).Start(container);
			actionToken = action.token;
		}
	}
}
