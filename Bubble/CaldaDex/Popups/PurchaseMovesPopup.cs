/*
 * Runs the popup that uses the no_moves_popup localization keys, offering two move purchases (a
 * plain one and one with a special item), a surrender path through the close button, and a link to
 * the message center. OnEnable wires the buttons to handlers that invoke public PopupAction
 * callbacks set by the caller. It also subscribes UpdateUI to the social service's authorization
 * changes, fills the labels from session and game data, and resets to the standard content;
 * OnDisable removes the same subscriptions. Because OnEnable resets the content,
 * SetMineWillExplode only takes effect when called after the popup is enabled.
 */
using System.Collections.Generic;
using Garravel;
using JsonFx.Json;
using UnityEngine;

namespace CaldaDex.Popups
{
	public class PurchaseMovesPopup : Match3Popup
	{
		[NotEmptyReference]
		public GameObject containerAuthorized;

		[NotEmptyReference]
		public GameObject containerNotAuthorized;

		[NotEmptyReference]
		public UIButton purchaseButton;
		
		[NotEmptyReference]
		public UIButton purchaseButton2;

		[NotEmptyReference]
		public UIButton closeButton;

		[NotEmptyReference]
		public UIButton openMessageCenterButton;

		[NotEmptyReference]
		public UILabel descriptionLabel;

		[NotEmptyReference]
		public UILabel purchaseButtonLabel;
		
		[NotEmptyReference]
		public UILabel purchaseButtonLabel2;

		[NotEmptyReference]
		public UILabel extraMovesLabel;
		
		[NotEmptyReference]
		public UILabel extraMovesLabel2;

		[NotEmptyReference]
		public UISprite objectiveSprite;

		[NotEmptyReference]
		public UISprite specialSprite;
		
		[NotEmptyReference]
		public TextAsset objectiveIconNames;

		[NotEmptyReference]
		public GameObject standardContent;

		[NotEmptyReference]
		public GameObject mineContent;

		/// <summary>
		/// Null until the first UpdateTranslations, then kept for the popup's lifetime; lookups are
		/// case-sensitive, which is why the objective is lowercased before its lookup.
		/// </summary>
		private Dictionary<string, string> objectiveNameToSpriteName;

		/// <summary>
		/// Re-read on every enable; when null, UpdateUI treats the user as not authorized.
		/// </summary>
		private Garravel.Social.ISocialService socialService;

		public override void OnPrepareToShow()
		{
			base.OnPrepareToShow();
			// reset gold widget to visible
			Evt.Dispatch("showGoldCounter");
		}
		
		public override void OnHiden()
		{
			Evt.Dispatch("hideGoldCounter");
			base.OnHiden();
		}

		/// <summary>
		/// Each callback receives this popup; if it is left null, the matching click does nothing.
		/// </summary>
		public PopupAction onPurchaseMovesClick;
		
		public PopupAction onPurchaseMovesClick2;
		/// <summary>
		/// Also raised by the escape key, because OnEscapeButton routes to OnCloseClick.
		/// </summary>
		public PopupAction onGameSurrenderClick;

		protected override void OnEnable()
		{
			base.OnEnable();

			var app = ApplicationManager.instance;
			socialService = app.socialService;


			// These null checks use Unity's object truthiness, so destroyed buttons are skipped as
			// well as unassigned ones.
			if (purchaseButton)
			{
				EventDelegate.Add(purchaseButton.onClick, OnPurchaseClick);
			}
			
			if (purchaseButton2)
			{
				EventDelegate.Add(purchaseButton2.onClick, OnPurchaseClick2);
			}

			if (closeButton)
			{
				EventDelegate.Add(closeButton.onClick, OnCloseClick);
			}

			if (openMessageCenterButton)
			{
				EventDelegate.Add(openMessageCenterButton.onClick, OnOpenMessageCenterClick);
			}

			// Paired with the removal in OnDisable so a disabled popup no longer reacts to
			// authorization changes.
			if (socialService != null)
			{
				socialService.onAuthorizationChange += UpdateUI;
			}

			UpdateTranslations();
			UpdateUI();

			// Reset on every enable, so a mine state set before showing is overwritten.
			standardContent.SetActive(true);
			mineContent.SetActive(false);
		}

		/// <summary>
		/// Swaps to the mine layout; must run after OnEnable.
		/// </summary>
		public void SetMineWillExplode()
		{
			standardContent.SetActive(false);
			mineContent.SetActive(true);
		}

		protected override void OnDisable()
		{
			if (purchaseButton)
			{
				EventDelegate.Remove(purchaseButton.onClick, OnPurchaseClick);
			}
			
			if (purchaseButton2)
			{
				EventDelegate.Remove(purchaseButton2.onClick, OnPurchaseClick2);
			}

			if (closeButton)
			{
				EventDelegate.Remove(closeButton.onClick, OnCloseClick);
			}

			if (openMessageCenterButton)
			{
				EventDelegate.Remove(openMessageCenterButton.onClick, OnOpenMessageCenterClick);
			}

			if (socialService != null)
			{
				socialService.onAuthorizationChange -= UpdateUI;
			}

			base.OnDisable();
		}

		protected override void OnEscapeButton()
		{
			OnCloseClick();
		}

		private void OnPurchaseClick()
		{
			if (onPurchaseMovesClick != null)
			{
				onPurchaseMovesClick(this);
			}
		}

		private void OnPurchaseClick2()
		{
			if (onPurchaseMovesClick2 != null)
			{
				onPurchaseMovesClick2(this);
			}
		}

		private void OnCloseClick()
		{
			if (onGameSurrenderClick != null)
			{
				onGameSurrenderClick(this);
			}
		}

		private void OnOpenMessageCenterClick()
		{
			// Unlike the purchase and close handlers, this one is ignored unless the popup is
			// fully shown and accepting input.
			if (ignoreInput || popupState != PopupState.Showed)
			{
				return;
			}

			var app = ApplicationManager.instance;
			var popupFactory = app.popupFactory;
			popupFactory.Show("message_center_messages", this);
		}

		private void UpdateTranslations()
		{
			var app = ApplicationManager.instance;
			var dataLibrary = app.dataLibrary;
			var sessionData = dataLibrary.sessionData;
			var gameData = dataLibrary.gameData;
			var levelData = sessionData.selectedLevelData;
			var levelResult = sessionData.currentCompletedLevelResult;
			var objective = levelData.objective;

			// The objective is appended as is, so an objective "Collect" gives the key
			// "no_moves_popup.description.Collect", with the unmet objectives passed as a format
			// argument.
			descriptionLabel.SetLocalizationKey("no_moves_popup.description." + objective, levelResult.notFulfilledObjectives);
			purchaseButtonLabel.SetLocalizationKey("no_moves_popup.buy_button", gameData.AdditionalMovesCount, gameData.AdditionalMovesCost);
			extraMovesLabel.SetLocalizationKey("no_moves_popup.buy_button_extra_moves_value", gameData.AdditionalMovesCount);
			// The second button reuses the first button's keys but takes the special-offer count
			// and cost.
			purchaseButtonLabel2.SetLocalizationKey("no_moves_popup.buy_button", gameData.AdditionalMovesWithSpecialCount, gameData.AdditionalMovesWithSpecialCost);
			extraMovesLabel2.SetLocalizationKey("no_moves_popup.buy_button_extra_moves_value", gameData.AdditionalMovesWithSpecialCount);

			InitializeObjectiveIcons();
			string spriteName;
			// The special type is looked up without lowercasing; on a miss the sprite keeps
			// whatever it had.
			if (specialSprite && objectiveNameToSpriteName != null && objectiveNameToSpriteName.TryGetValue(gameData.AdditionalMovesSpecialType, out spriteName))
			{
				specialSprite.SetSprite(spriteName, false);
			}

			string objectiveLowerCase = objective.ToLower();
			// Lowercased before lookup, so "Collect" looks up "collect"; an empty sprite name
			// leaves the sprite unchanged.
			if (objectiveNameToSpriteName != null && objectiveNameToSpriteName.TryGetValue(objectiveLowerCase, out spriteName) && !string.IsNullOrEmpty(spriteName))
			{
				objectiveSprite.SetSprite(spriteName, false);
			}
		}

		private void InitializeObjectiveIcons()
		{
			if (objectiveNameToSpriteName == null)
			{
				// Parsed only once per instance; the text must be a JSON object mapping strings to
				// strings.
				objectiveNameToSpriteName = JsonReader.Deserialize<Dictionary<string, string>>(objectiveIconNames.text);
			}
		}

		private void UpdateUI()
		{
			// Exactly one of the two containers ends up active whenever both are assigned.
			bool userAuthorized = (socialService != null && socialService.isUserAuthorized);

			if (containerAuthorized)
			{
				containerAuthorized.SetActive(userAuthorized);
			}

			if (containerNotAuthorized)
			{
				containerNotAuthorized.SetActive(!userAuthorized);
			}
		}
	}
}
