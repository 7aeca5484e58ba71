/*
 * Shows the pre-level info popup: level number, objective icon or colour objectives, earned stars,
 * a gift marker and the leaderboard, all filled by SetData. Objective names are mapped to sprite
 * names through a JSON dictionary read from a TextAsset on first use. While enabled, the close and
 * play buttons raise onCloseClick and onPlayClick, and a "ui.button.preboosterUnavailable" event
 * briefly shows a notice naming the needed level. Showing and hiding the popup dispatch paired
 * events that raise the shop button layer and put it back.
 */
using Garravel;
using Quaravel.ComponentLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CaldaDex.Popups
{
	public class LevelInfoPopup : Match3Popup
	{
		//===============
		// 	Sub types
		//===============

		[Serializable]
		public class StarGraphics
		{
			public GameObject on, off;
		}

		//===============
		// 	Public fields
		//===============

		[NotEmptyReference]
		public UIButton closeButton;

		[NotEmptyReference]
		public UIButton playButton;

		[NotEmptyReference]
		public GameResultLeaderboard leaderboard;

		[NotEmptyReference]
		public UILabel mapLevel;

		[NotEmptyReference]
		public UILabel objectiveDescription;
		
		[NotEmptyReference]
		public UISprite objectiveIcon;

		[NotEmptyReference]
		public GameObject connectButtonsPrefab;

		[NotEmptyReference]
		public GameObject connectButtonsContainer;

		private GameObject connectButtons;

		public GameObject colorObjectiveContainer;

		public ObjectiveColorIcon[] colorObjective;

		public GameObject[] colorObjectiveLayout;
		
		public StarGraphics[] stars;

		public UIPreBoostButton[] preBoostButtons;
		
		public GameObject giftOnPlayButton;
		
		public UILabel preBoosterUnavailableInTutorial;

		public TextAsset objectiveIcons;
		
		//===============
		// 	PrivateFields
		//===============
		
		Dictionary<string, string> _objectiveToSpriteName;
		
		/// <summary>
		/// Parsed once and kept, so edits to objectiveIcons after the first use are not seen.
		/// </summary>
		Dictionary<string, string> objectiveToSpriteName
		{
			get
			{
				if(_objectiveToSpriteName == null)
					_objectiveToSpriteName = JsonFx.Json.JsonReader.Deserialize<Dictionary<string, string>>(objectiveIcons.text);

				return _objectiveToSpriteName;
			}
		}

		LevelData levelData;

		//===============
		// 	Public events
		//===============
		
		public event Popup.PopupAction onCloseClick;
		public event Popup.PopupAction onPlayClick;

		private void InstantiateConnectButtons()
		{
			if (!connectButtons && connectButtonsPrefab && connectButtonsContainer)
			{
				connectButtons = connectButtonsPrefab.InstantiateWithParent(connectButtonsContainer);
				connectButtons.SendMessage("SetParentPopup", this);
			}
		}

		public override void OnShowed()
		{
			base.OnShowed();

			Evt.Dispatch("Load DynamicGameplayBackgroundLoader");		
		}

		//==================
		// 	Public methods
		//==================
		
		public void SetData(int levelNumber, LevelData levelData, int score, int stars)
		{
			bool colorMode = levelData.isColorMode;
			this.levelData = levelData;
		
			mapLevel.text = levelNumber.ToString();

			colorObjectiveContainer.SetActive(colorMode);
			objectiveIcon.gameObject.SetActive(!colorMode);

			if(colorMode)
			{
				// Ends as the last objective's position, so -1 when there are none and count minus
				// one otherwise.
				int index = -1;

				foreach(var pair in levelData.objectiveColor)
				{
					index++;

					var objectiveName = pair.Key;
					var count = (int)pair.Value;
					
					// Objectives beyond the number of icon slots are not shown, but index still
					// counts them.
					if(index >= colorObjective.Length)
						continue;

					ObjectiveColorIcon icon = colorObjective[index];

					icon.SetActive(true);
					icon.SetCount(count);
					
					if(objectiveToSpriteName != null && objectiveToSpriteName.ContainsKey(objectiveName))
					{
						icon.SetSpriteName(objectiveToSpriteName[objectiveName]);
					}
				}

				// Hides the icon slots past the last objective.
				for(int i = index + 1, n = colorObjective.Length; i < n; i++)
				{
					colorObjective[i].SetActive(false);
				}

				for(int i = 0, n = colorObjectiveLayout.Length; i < n; i++)
				{
					colorObjectiveLayout[i].SetActive(false);
				}

				// Exactly one layout stays active, picked by the last objective index: 3
				// objectives give index 2 and layout 2, while 5 objectives with 3 layouts are
				// clamped to layout 2.
				colorObjectiveLayout[Garravel.MathUtils.Clamp(index, 0, Math.Min(index, colorObjectiveLayout.Length - 1))].SetActive(true);
			}
			else
			{
				// The icon lookup lowercases the objective, but UpdateTranslations builds its key
				// from the objective as stored.
				string objectiveName = levelData.objective.ToLower();
				if(objectiveToSpriteName != null && objectiveToSpriteName.ContainsKey(objectiveName))
				{
					objectiveIcon.SetSprite(objectiveToSpriteName[objectiveName]);
				}
			}

			
			// Here stars is the int parameter, which hides the stars field.
			SetStars(stars);
			
			UpdateTranslations();
			
			if(giftOnPlayButton)
			{
				// The gift marker follows the player's "retrySpecial" custom value.
				giftOnPlayButton.SetActive(ApplicationManager.instance.dataLibrary.userData.GetCustomScalar<bool>("retrySpecial"));
			}
			
			leaderboard.UpdateLeaderboard(levelNumber);
		}

		//==================
		// 	Private methods
		//==================

		protected override void Awake()
		{
			base.Awake();

			// Builds the connect buttons once under their container and hands them this popup
			// through SendMessage.
			InstantiateConnectButtons();

			leaderboard.parentPopup = this;
		}

		/// <summary>
		/// Clears the back reference set in Awake.
		/// </summary>
		protected override void OnDestroy()
		{
			if(leaderboard != null)
			{
				leaderboard.parentPopup = null;
			}

			base.OnDestroy();
		}
		
		protected override void OnEnable()
		{
			base.OnEnable();
			
			if(closeButton)
				EventDelegate.Add(closeButton.onClick, OnCloseClick);

			if(playButton)
				EventDelegate.Add(playButton.onClick, OnPlayClick);

			EvtBase<EvtDelegate<int>>.Register("ui.button.preboosterUnavailable", OnUnavailableSelectPreBooster);
		}
		
		protected override void OnDisable()
		{
			EvtBase<EvtDelegate<int>>.Unregister("ui.button.preboosterUnavailable", OnUnavailableSelectPreBooster);

			if(closeButton)
				EventDelegate.Remove(closeButton.onClick, OnCloseClick);

			if(playButton)
				EventDelegate.Remove(playButton.onClick, OnPlayClick);

			base.OnDisable();
		}
		
		protected void OnUnavailableSelectPreBooster(int level)
		{
			if(preBoosterUnavailableInTutorial)
			{
				preBoosterUnavailableInTutorial.SetLocalizationKey("prebooster.unavailable", level);
				ActionManager.AbortTarget(preBoosterUnavailableInTutorial.gameObject);
				// Aborting running actions first lets a repeat event restart the fade-in, wait and
				// fade-out from the start instead of stacking sequences.
				Sequence.Give(
					FadeUIWidgetTo.Give(1f, 0.30f),
					DelayTime.Give(1f),
					FadeUIWidgetTo.Give(0f, 0.20f)).Start(preBoosterUnavailableInTutorial.gameObject);
			}
		}

		protected override void OnEscapeButton()
		{
			OnCloseClick();
		}

		public override void OnPrepareToShow()
		{
			base.OnPrepareToShow();

			// Paired with the dispatch in OnHiden, which puts the shop button layer back.
			Evt.Dispatch("changeShopButtonLayerToUpper");
		}

		public override void OnHiden()
		{
			Evt.Dispatch("changeShopButtonLayerToNormal");

			base.OnHiden();
		}
		
		void OnCloseClick()
		{
			if(ignoreInput)
				return;
			
			// The close handler does not call Close; it clears all pre-boost selections and leaves
			// closing to the onCloseClick listener.
			if(preBoostButtons != null)
			{
				foreach(var button in preBoostButtons)
				{
					button.UnselectAll();
				}
			}
			
			if(onCloseClick != null)
			{
				onCloseClick(this);
			}
		}

		void OnPlayClick()
		{
			if(ignoreInput)
				return;
				
			if(onPlayClick != null)
			{
				onPlayClick(this);
			}
		}
		
		void UpdateTranslations()
		{
			if(levelData.requireGettingAllObjectiveObjects)
			{
				objectiveDescription.SetLocalizationKey("level_info.objective." + levelData.objective + ".all");
			}
			else
			{
				objectiveDescription.SetLocalizationKey("level_info.objective." + levelData.objective, levelData.objectiveCount);
			}
		}
		
		void SetStars(int value)
		{
			if(stars == null)
				return;
			
			for(int i = 0; i < stars.Length; ++i)
			{
				StarGraphics graph = stars[i];
				// The first value stars are lit: value 2 with 3 stars gives on, on, off.
				bool isOn = i < value;
				if(graph.on)
					graph.on.SetActive(isOn);
				if(graph.off)
					graph.off.SetActive(!isOn);
			}
		}
	}
}
