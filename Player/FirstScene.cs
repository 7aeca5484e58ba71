// The game's first scene, as the Unity editor would have saved it: the objects the code finds by name and the
// ApplicationManager object with its inspector fields. The tests load it too.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using Server;
using UnityEngine;

public static class FirstScene
{
	/// <summary>
	/// Gives the stand-in server what the game's own backend holds for it: the Quaravel client keys; and lists the game
	/// data's native packs with the billing stand-in, as the store's console does (0.99 EUR each; nobody pays for them).
	/// </summary>
	public static void Serve(StandInServer server)
	{
		var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(Resources.RootPath, "SoldeNoSettings.json")));
		server.Get<QuaravelService>().ClientKeys[(string)settings["ApplicationIdentifier"]] = (string)settings["ApplicationKey"];
		foreach (var pack in JsonNode.Parse(File.ReadAllText(GameDataFile.PlainPath))["prices"].AsArray())
			if ((string)pack["paymentMethod"] == "NativePayment") Prime31.GooglePlayStore.AddProduct((string)pack["resourceId"], 990000, "EUR");
	}

	/// <summary>
	/// Creates the scene's objects. The ApplicationManager object comes alive last but one, with its fields set as the
	/// editor saved them: its Awake starts the game; the map and the main menu, which read it, follow.
	/// </summary>
	public static ApplicationManager Load()
	{
		IDictionary description = GameDataFile.Description(File.ReadAllText(GameDataFile.PlainPath));
		new GameObject("ActionManager", typeof(Garravel.ActionManager));
		var uiRoot = new GameObject("UI Root", typeof(UIRoot));
		Child<UICamera>(uiRoot, "Camera").gameObject.AddComponent<Camera>();
		Child<UIPanel>(uiRoot, "GamePopupsContainer").depth = 1000;
		Child<UISprite>(uiRoot, "GamePopupsShadow");
		Scene<LevelLoader>(uiRoot, "GameLoader").gameObject.SetActive(true);
		var mainMenu = Scene<GameMap.MainMenu>(uiRoot, "MainMenu");
		var map = Map(uiRoot, description);
		var pile = Scene<GameMap.PlayerFacePile>(map.gameObject, "PlayerFacePile");
		// The active buffs' button by the map's spinner, and the options (sound, music, rotation, information) over every screen.
		var options = Scene<OptionsView>(uiRoot, "OptionsView");
		// The icons of the spinner's rewards and of the buffs, which show their multiplier (filled once the buffs are there).
		var icons = Prefab<GameObjectDictionary>("BuffIcons");
		var screens = new Component[] { Scene<Garravel.UIBuff>(map.gameObject, "Buffs", buffs => buffs.buffIcons = icons), options };
		// Its panel's language button shows the language choice (the handler the editor sets on the button).
		EventDelegate.Add(Child<UIButton>(options.optionsPanel, "languageButton").onClick, () => ApplicationManager.instance.popupFactory.Show("LanguageSelectPopup"));

		var go = new GameObject("ApplicationManager");
		go.SetActive(false);
		go.AddComponent<Garravel.PurchaseManager>();
		var manager = go.AddComponent<ApplicationManager>();
		// It changes the language that a language button names.
		go.AddComponent<LanguageSwitcher>();
		string hash;
		manager.buildInGameDataDescription = new TextAsset(GameDataFile.Encode(description, out hash));
		manager.buildInGameDataDescriptionHash = hash;
		var versionInfo = (IDictionary)description["version_info"];
		manager.buildInDefinitionClientVersion = Convert.ToInt32(versionInfo["client"]);
		manager.buildInDefinitionVersion = Convert.ToInt32(versionInfo["definition"]);
		manager.gameRunnerPrefab = Prefab<Bubble.BoardRunner>("GameRunner", runner => {
			runner.gemsDefinition = Resources.Load<TextAsset>("Board/Gems");
			runner.patternsDefinition = Resources.Load<TextAsset>("Board/Patterns");
			runner.baseMovesDefinition = Resources.Load<TextAsset>("Board/BaseMoves");
			runner.patternSpawnConfig = Resources.Load<TextAsset>("Board/PatternSpawnConfig");
			// The board: its view, the animators of the results and of the shuffle, its start, input, the explosions' shared effects, its frame,
			// the culling of what its panel clips and the camera that follows the uber gems.
			var stage = new GameObject("Stage", typeof(Bubble.StageView), typeof(Bubble.DestroyAnimator), typeof(Bubble.RefillAnimator),
				typeof(Bubble.StageViewPresentation), typeof(Bubble.NodePairClickDetector), typeof(Bubble.NodePairSwipeDetector), typeof(Bubble.FrenzyConvertAnimator), typeof(Bubble.SwapAnimator), typeof(Bubble.ShuffleAnimator),
				typeof(Bubble.GemExplosionsFacade), typeof(Bubble.BoardFrame), typeof(Bubble.BoardObjectsCulling), typeof(Bubble.Extensions.UberGem.FollowUberGem));
			stage.transform.SetParent(runner.transform);
			runner.stageView = stage.GetComponent<Bubble.StageView>();
			// The frame's pieces, named as its corners (1 to 15) and sides (top, bottom, left, right) that it sets them at.
			var frame = stage.GetComponent<Bubble.BoardFrame>();
			frame.corners = new GameObject[15];
			for (int i = 0; i < frame.corners.Length; i++) frame.corners[i] = Prefab<UISprite>((i + 1).ToString()).gameObject;
			frame.stripes = Array.ConvertAll(new[] { Bubble.BoardFrame.st, Bubble.BoardFrame.sb, Bubble.BoardFrame.sl, Bubble.BoardFrame.sr }, side => Prefab<UISprite>(side).gameObject);
			// The views of each gem and object the board knows, named by its key.
			runner.stageView.prefabsList = stage.AddComponent<GameObjectList>();
			// A gem can take its former view's look while it changes (its stub), and plays the change of heart's clip as
			// it is swapped; a fish carries the special it is swapped with and flies off as a rocket.
			var boostSwap = stage.GetComponent<Bubble.SwapAnimator>().boostSwapAnimation = new AnimationClip { name = "boostSwap", length = 0.4f };
			foreach (DictionaryEntry gem in (IDictionary)Garravel.JSON.Decode(runner.gemsDefinition.text))
				runner.stageView.prefabsList.list.Add(Prefab<Bubble.GemView>((string)gem.Key, view => {
					view.gameObject.AddComponent<Bubble.GemStubView>();
					var animation = view.gameObject.AddComponent<Animation>();
					animation.clip = boostSwap;
					animation.playAutomatically = false;
					if (!((string)gem.Key).EndsWith("_fish", StringComparison.Ordinal)) return;
					// Its trail puts a cloud every fifth of a tile flown, or every tenth of a second.
					var rocket = view.gameObject.AddComponent<Bubble.RocketTriggerAnimation>();
					rocket.distanceBetweenNextParticle = 10;
					rocket.maxTimeBwtweenNextParticle = 0.1f;
					foreach (var part in new[] { typeof(Bubble.FishView), typeof(Bubble.GemBombExplosion), typeof(Bubble.GemLineDestroyerExplosion), typeof(Bubble.GemRocketExplosion) })
						view.gameObject.AddComponent(part);
				}).gameObject);
			foreach (var c in stage.GetComponents<Component>()) Fill(c, 3);
			// The gems' top panels lie over their container, in its frame: a gem lifted onto one keeps its cell's local position.
			var stageView = runner.stageView;
			foreach (var panel in new[] { stageView.gemsTopPanel, stageView.gemsTopPanel2, stageView.gemsTopPanel3, stageView.gemsTopPanel3b, stageView.gemsTopPanel4 })
				panel.SetParent(stageView.gemsContainer.transform, false);
			// The uber gems' follower moves the stage's own camera.
			stage.GetComponent<Bubble.Extensions.UberGem.FollowUberGem>().gemsGamera = stageView.gemsGamera;
			// The swap's special effects lift themselves onto the stage's top panel when they wake.
			foreach (var multi in stage.GetComponentsInChildren<Bubble.SwapSpecialAnimationMulti>(true)) multi.gemsTopPanel = stageView.gemsTopPanel;
			// Each swap effect plays one clip of its own for every direction: a fish pair's particles, the flash at its
			// full, the first gem then the second stopped, a fish pair's end.
			foreach (var effect in stage.GetComponentsInChildren<MonoBehaviour>(true)) {
				if (!(effect is Bubble.SwapSpecialAnimation || effect is Bubble.SwapSpecialAnimationMulti || effect is Bubble.SwapTwoFishes)) continue;
				var events = new[] { "EmitParticles", "FlashFull", "Gem1Stop", "Gem2Stop", "OnAnimationCompleted" };
				var clip = new AnimationClip { name = effect.name, length = 0.5f,
					events = Array.ConvertAll(events, name => new AnimationEvent { functionName = name, time = 0.1f * (1 + Array.IndexOf(events, name)) }) };
				var animation = effect.GetComponent<Animation>() ?? effect.gameObject.AddComponent<Animation>();
				animation.clip = clip;
				animation.playAutomatically = false;
				foreach (var field in effect.GetType().GetFields())
					if (field.FieldType == typeof(AnimationClip)) field.SetValue(effect, clip);
			}
			// The gems' camera and the stage's UI, which the board's effects move gems between.
			var gemsCamera = Child<Camera>(runner.gameObject, Bubble.GameplayHelpers.gemsCameraName);
			Child<Transform>(runner.gameObject, Bubble.GameplayHelpers.stageUIName);
			// The score panel: the label of its score, and its debug counter, which it finds by name (and hides).
			var score = Child<Bubble.Extensions.UIScoreCounter>(runner.gameObject, "ScoreCounter");
			Child<UILabel>(score.gameObject, "debug_counter");
			score.label = score.valueLabel = Child<UILabel>(score.gameObject, "score");
			runner.uiScoreCounters = new[] { score };
			foreach (var c in score.GetComponentsInChildren<Component>(true)) Fill(c, 3);
			// The moves counter, with the label of the moves left.
			var moves = Child<Bubble.Extensions.UIMovesCounter>(runner.gameObject, "MovesCounter");
			moves.label = Child<UILabel>(moves.gameObject, "label");
			runner.uiMovesCounters = new[] { moves };
			Fill(moves, 3);
			// The combo caption over the board: its label, with the text's colours on the same object.
			runner.comboTextAnimator = Child<Bubble.Extensions.ComboTextAnimator>(runner.gameObject, "ComboText");
			runner.comboTextAnimator.comboText = Child<UIComboText>(runner.comboTextAnimator.gameObject, "label");
			runner.comboTextAnimator.comboLabel = runner.comboTextAnimator.comboText.GetComponent<UILabel>();
			Fill(runner.comboTextAnimator, 3);
			// The objectives' panel: a row of one to four icons, each with its count and checkmark, and the board's
			// particles that fly to each.
			var goals = Child<Bubble.Extensions.UIGameModes>(runner.gameObject, "GameModes");
			goals.iconVariants = Array.ConvertAll(new[] { 1, 2, 3, 4 }, count => {
				var row = Child<Transform>(goals.gameObject, "icons " + count).gameObject;
				return new Bubble.Extensions.UIGameModes.IconVariant { container = row, icons = Array.ConvertAll(new int[count], i => Child<UISprite>(row, "icon")),
					labels = Array.ConvertAll(new int[count], i => Child<UILabel>(row, "count")), checkmarks = Array.ConvertAll(new int[count], i => Child<Transform>(row, "checkmark")) };
			});
			runner.objectiveParticles = goals.objectiveParticles = Array.ConvertAll(new int[4], i => Child<ObjectiveGenericParticles>(goals.gameObject, "particles"));
			foreach (var c in goals.GetComponentsInChildren<Component>(true)) Fill(c, 3);
			// The gas tank beside the board, pressed on its collider: dragged, it fires on the cells under its anchor,
			// which a ray from the gems' camera finds by their views' tile-sized colliders.
			stageView.nodeViewPrefab.AddComponent<BoxCollider>().size = new Vector3(stageView.tileSize, stageView.tileSize, 1);
			var gastank = Child<Bubble.UIGastank>(runner.gameObject, "Gastank");
			gastank.transform.localPosition = new Vector3(300, -400, 0);
			gastank.gameObject.AddComponent<BoxCollider>().size = new Vector3(100, 100, 1);
			gastank.stage = stageView;
			gastank.cameraGems = gemsCamera;
			gastank.topSprite = Child<UISprite>(gastank.gameObject, "top");
			gastank.progress = Child<UISprite>(gastank.gameObject, "progress");
			gastank.progressIndicatorThreshold1 = 150;
			gastank.progressIndicatorThreshold2 = 200;
			Fill(gastank, 3);
			gastank.anchor.localPosition = new Vector3(0, 60, 0);
			// The boosters' buttons, each with the label of its count, and their tooltip with its message and icon.
			var tooltip = Child<Transform>(runner.gameObject, "uiBoostTooltip").gameObject;
			runner.uiBoostTooltip = new[] { tooltip };
			runner.uiBoostTooltipLabel = new[] { Child<UILabel>(tooltip, "message") };
			runner.uiBoostTooltipIcon = new[] { Child<UISprite>(tooltip, "icon") };
			Func<string, Bubble.UIBoostButton[]> boostButton = name => {
				var button = Child<Bubble.UIBoostButton>(runner.gameObject, name);
				button.countLabel = Child<UILabel>(button.gameObject, "count");
				return new[] { button };
			};
			runner.uiBoostButtonsPin = boostButton("pin");
			runner.uiBoostButtonsShuffle = boostButton("shuffle");
			runner.uiBoostButtonsSwap = boostButton("changeOfHeart");
			// They fade out while a booster is armed, its tooltip in their place.
			runner.uiBoostButtons = new[] { runner.uiBoostButtonsPin, runner.uiBoostButtonsShuffle, runner.uiBoostButtonsSwap }.Select(b => b[0].gameObject).ToArray();
		}).gameObject;
		go.GetComponent<Garravel.PopupFactory>().popupPrefabs = Popups(description, icons);
		foreach (var c in go.GetComponents<Component>()) Fill(c, 0);
		// The map's fragment of each world, named as the map's view names them (built into the player: Config/AssetBundlesInfo).
		go.GetComponent<GameMap.RemoteContentManager>().fragmentRequirements = Array.ConvertAll(QuaravelConstants.WORLDS,
			world => new GameMap.RemoteContentManager.MapFragmentRequirement { bundleName = "Map_" + (world.number - 1), relatedWorldNumbers = new[] { world.number } }).ToList();
		var flow = go.GetComponent<ApplicationFlow>();
		flow.mainMenu = mainMenu.gameObject;
		flow.mapManager = map;
		flow.playerPile = pile.gameObject;
		go.SetActive(true);
		// An icon for each spinner pack and each buff ("*": all of them at once), a sprite with the label of its multiplier;
		// the shop sale's value is a percentage, so its icons have none.
		foreach (var key in Garravel.SpinnerController.requiredPacks.Concat(manager.allBuffs.Select(buff => buff.Key)).Concat(new[] { "*" })) {
			var icon = Prefab<UISprite>(key, sprite => sprite.spriteName = key).gameObject;
			if (key != "spinner_buff_shopSale" && key != manager.buffShopSale.name) Child<UILabel>(icon, "multiplier");
			icons.entries.Add(new GameObjectDictionary.Entry { key = key, value = icon });
		}

		map.gameObject.SetActive(true);
		pile.gameObject.SetActive(true);
		mainMenu.gameObject.SetActive(true);
		foreach (var screen in screens) screen.gameObject.SetActive(true);
		return manager;
	}

	/// <summary>The popups the factory makes by name, each from its prefab.</summary>
	static List<Garravel.PopupFactory.StringGameObjectPair> Popups(IDictionary description, GameObjectDictionary icons)
	{
		var popups = new List<Garravel.PopupFactory.StringGameObjectPair>();
		Action<string, Type, Action<Component>> add = (name, type, setup) => {
			var prefab = Prefab<Transform>(name).gameObject;
			var popup = prefab.AddComponent(type);
			if (setup != null) setup(popup);
			foreach (var c in prefab.GetComponents<Component>()) Fill(c, 3);
			popups.Add(new Garravel.PopupFactory.StringGameObjectPair { Key = name, Value = prefab });
		};
		foreach (var name in new[] { "generic_1_button", "generic_1_button_without_hint", "generic_processing_with_message", "noMoreMovesFreeRefill",
				"noMoreLivesFreeRefill", "SpinnerLocked", "SpinnerUnlocked", "FacebookInviteReminder", "HardestLevelShare" })
			add(name, typeof(GenericPopupWithOneButton), null);
		add("generic_2_buttons", typeof(GenericPopupWithTwoButtons), null);
		add("generic_2_buttons_without_hint", typeof(GenericPopupWithTwoButtons), null);
		add("update_game_data", typeof(UpdateGameDataPopup), null);
		// Its stars, and its pre-boosters: each button names its booster and the session flag of its pick.
		add("level_info", typeof(CaldaDex.Popups.LevelInfoPopup), p => {
			var info = (CaldaDex.Popups.LevelInfoPopup)p;
			info.stars = Stars<CaldaDex.Popups.LevelInfoPopup.StarGraphics>(p.gameObject);
			info.preBoostButtons = Array.ConvertAll(new[] { "prism:prism", "blaster:lineAndBomb", "rocket:rocket", "moves:moves" }, names => {
				var button = Child<Quaravel.ComponentLib.UIPreBoostButton>(p.gameObject, "preboost " + names.Split(':')[0]);
				button.boosterName = names.Split(':')[0];
				button.selectedKey = names.Split(':')[1] + "-selected";
				return button;
			});
		});
		add("gate", typeof(CaldaDex.Popups.GatePopup), null);
		// Its demo of each booster's step: a prefab in the Resources folder it names, whose gems explode as the board's
		// do; the change of heart's swapped gem plays its clip, the gas tank's demo has one cascade before the tank.
		add("tutorial", typeof(CaldaDex.Popups.TutorialPopup), p => {
			var tutorial = (CaldaDex.Popups.TutorialPopup)p;
			tutorial.animationPrefabsPath = "Tutorials/";
			// Its play button waits below the frame until the demo has played twice.
			tutorial.playButtonHiden = new Vector3(0, -1000, 0);
			foreach (var demo in new Dictionary<string, Type> { { "BoosterPin", typeof(CaldaDex.Popups.StepDartAnimation) },
					{ "BoosterShuffle", typeof(CaldaDex.Popups.StepShuffleAnimation) }, { "BoosterChangeOfHeart", typeof(CaldaDex.Popups.StepSwapAnimation) },
					{ "BoosterGastank", typeof(CaldaDex.Popups.StepGastankAnimation) } }) {
				tutorial.animationList.values.Add(new Garravel.PairStringString { Key = demo.Key, Value = demo.Key });
				var step = Prefab<Transform>(demo.Key, t => t.gameObject.AddComponent(demo.Value)).GetComponent<CaldaDex.Popups.TutorialAnimation>();
				var swap = step as CaldaDex.Popups.StepSwapAnimation;
				if (swap) {
					swap.boostSwapAnimation = new AnimationClip { name = "boostSwap", length = 0.4f };
					foreach (var gem in new[] { swap.swapGem1, swap.swapGem2 }) gem.gameObject.AddComponent<Animation>().clip = swap.boostSwapAnimation;
				}
				var gastank = step as CaldaDex.Popups.StepGastankAnimation;
				if (gastank) {
					gastank.cascades = new[] { new CaldaDex.Popups.StepGastankAnimation.DestroyAndRefillPair() };
					Fill(gastank.cascades[0], 3, gastank.gameObject);
				}
				foreach (var gem in step.GetComponentsInChildren<Bubble.GemView>(true)) {
					gem.animStandard = gem.gameObject.AddComponent<Bubble.GemBasicExplosion>();
					Fill(gem.animStandard, 2);
				}
				// The demo's tank, with its top and its gauge (as wide as the board's), and the demo's flash (after the gems' explosions, which make their own sprites).
				if (gastank) {
					gastank.uiGastank.topSprite = Child<UISprite>(gastank.uiGastank.gameObject, "top");
					gastank.uiGastank.progress = Child<UISprite>(gastank.uiGastank.gameObject, "progress");
					gastank.uiGastank.progressIndicatorThreshold1 = 150;
					gastank.uiGastank.progressIndicatorThreshold2 = 200;
					gastank.flashes = new UIWidget[] { Child<UISprite>(gastank.gameObject, "flash") };
				}
				Resources.Keep(tutorial.animationPrefabsPath + demo.Key, step.gameObject);
			}
		});
		// Its character's animation plays while it is up; the popup closes itself after it.
		add("objectiveMessage", typeof(CaldaDex.Popups.ObjectiveMessage), p => ((CaldaDex.Popups.ObjectiveMessage)p).virko = new[] { Child<Animation>(p.gameObject, "virko").gameObject });
		add("game_result", typeof(CaldaDex.Popups.GameResultPopup), p => ((CaldaDex.Popups.GameResultPopup)p).starsSet = Stars<CaldaDex.Popups.GameResultPopup.StarSet>(p.gameObject));
		add("no_more_levels", typeof(CaldaDex.Popups.NoMoreLevelsPopup), null);
		add("out_of_moves", typeof(CaldaDex.Popups.PurchaseMovesPopup), null);
		add("purchase_lives", typeof(CaldaDex.Popups.PurchaseLivesPopup), null);
		// The shop's tabs (hard currency, boosters, lives, the rest), each holding the items whose tags it names; the last
		// also holds the items no other tab takes.
		add("Shop", typeof(CaldaDex.Popups.ShopPopup), p => {
			var shop = (CaldaDex.Popups.ShopPopup)p;
			// An item's labels take their texts under the prefixes its prefab names, by the item's state.
			Func<string, GameObject> item = name => Prefab<CaldaDex.Popups.ShopPopupItem>(name, i => {
				i.buyButtonLocalizationKey = "shop_popup.buy_button";
				i.description1LocalizationKey = "shop_popup.description1";
				i.description2LocalizationKey = "shop_popup.description2";
			}).gameObject;
			shop.itemPrefabNormal = item("ShopItem");
			shop.itemPrefabPromoted = item("ShopItemPromoted");
			shop.itemPrefabPromotedNoTimeLimit = item("ShopItemPromotedNoTimeLimit");
			shop.tabs = Array.ConvertAll(new[] { "hc", "boosters", "lives", "others" }, tag => {
				var tab = Child<CaldaDex.Popups.ShopPopupTab>(shop.gameObject, "tab " + tag);
				tab.matchingTags = new[] { tag };
				return tab;
			});
			shop.tabForNotMachingItemsAnywhere = shop.tabs[3];
			foreach (var tab in shop.GetComponentsInChildren<CaldaDex.Popups.ShopPopupTab>(true)) Fill(tab, 3);
		});
		// Its wheel: a slot for each of the spinner's rewards, with the reward's icon in it.
		add("SpinnerWheel", typeof(CaldaDex.Popups.SpinnerPopup), p => {
			((CaldaDex.Popups.SpinnerPopup)p).rewardIconsDictionary = icons;
			((CaldaDex.Popups.SpinnerPopup)p).slots = Garravel.SpinnerController.requiredPacks.ConvertAll(pack => {
				var slot = Child<Transform>(p.gameObject, pack);
				return new CaldaDex.Popups.SpinnerPopup.Slot { slotContainer = slot.gameObject, iconContainer = Child<Transform>(slot.gameObject, "icon") };
			}).ToArray();
		});
		add("SpinnerClaimReward", typeof(CaldaDex.Popups.SpinnerClaimReward), p => ((CaldaDex.Popups.SpinnerClaimReward)p).rewardIconsDictionary = icons);
		// Its list shows while there are messages: a clipping panel with its scroll view, where the scroll list lays out a
		// row of each message's prefab.
		add("message_center_messages", typeof(CaldaDex.Popups.MessageCenterMessagesPopup), p => {
			var messages = (CaldaDex.Popups.MessageCenterMessagesPopup)p;
			messages.messagesListContainer = Child<Transform>(p.gameObject, "messagesListContainer").gameObject;
			var panel = Child<UIPanel>(messages.messagesListContainer, "messagesScrollView");
			panel.baseClipRegion = new Vector4(0, 0, 600, 500);
			messages.messagesScrollList = panel.gameObject.AddComponent<Garravel.UIScrollList>();
			messages.messagesScrollList.cellHeight = 100;
			messages.messagesScrollView = panel.GetComponent<UIScrollView>();
			// Each row shows its gift's icon from the gifts' sprites (no art: an empty dictionary).
			Action<MessageCenterMessageItem> row = item => item.iconDictionary = new UISpriteDictionarySerializableObject { dictionary = new UISpriteDictionary() };
			messages.messagePrefab = Prefab("messagePrefab", row).gameObject;
			messages.systemMessagePrefab = Prefab("systemMessagePrefab", row).gameObject;
		});
		add("challenge_end", typeof(CaldaDex.Popups.ChallengeEndPopup), null);
		// Its icon for each booster of the game data.
		add("booster_unlocked", typeof(CaldaDex.Popups.PopupBoostUnlocked), p => {
			var infos = new List<CaldaDex.Popups.PopupBoostUnlocked.BoosterIconInfo>();
			foreach (string booster in ((IDictionary)description["boosters_packs"]).Keys)
				infos.Add(new CaldaDex.Popups.PopupBoostUnlocked.BoosterIconInfo { boosterName = booster, atlas = Child<UIAtlas>(p.gameObject, "atlas"), spriteName = booster });
			((CaldaDex.Popups.PopupBoostUnlocked)p).boosterInfos = infos.ToArray();
		});
		add("connect_popup", typeof(QuaravelConnectPopup), null);
		add("FacebookConnectPopup", typeof(FacebookConnectPopup), null);
		add("message_center_friends", typeof(CaldaDex.Popups.MessageCenterFriendsPopup), null);
		add("InformationPopup", typeof(CaldaDex.Popups.PopupInformation), null);
		add("purchase_gastank", typeof(CaldaDex.Popups.PurchaseGastankPopup), null);
		add("ShopItemInfo", typeof(PurchaseItemInfoPopup), null);
		add("purchaseRestock", typeof(CaldaDex.Popups.PopupPurchaseRestock), null);
		add("askForGoldenTickets", typeof(AskForGiftPopup), p => ((AskForGiftPopup)p).giftType = GiftType.GoldenTicket);
		add("PopupBuffActive", typeof(CaldaDex.Popups.PopupBuffActive), p => ((CaldaDex.Popups.PopupBuffActive)p).buffIconsPrefab = icons);
		// A touch locker: a popup with nothing on it.
		add("empty", typeof(Match3Popup), null);
		// Its scroll view holds a button for each language the game knows, one under the other, named in its language,
		// which sends its code.
		add("LanguageSelectPopup", typeof(CaldaDex.Popups.LanguageSelectPopup), p => {
			var languages = (CaldaDex.Popups.LanguageSelectPopup)p;
			languages.scrollView = Child<UIScrollViewExtended>(p.gameObject, "scrollView");
			languages.scrollView.gameObject.AddComponent<UIPanel>();
			languages.buttonsContainer = Child<Transform>(languages.scrollView.gameObject, "buttonsContainer");
			var names = new[] { "en:English", "ar:العربية" };
			for (int i = 0; i < names.Length; i++) {
				var code = names[i].Split(':')[0];
				var button = Child<UIButtonEvt>(languages.buttonsContainer.gameObject, code);
				button.eventName = LanguageSwitcher.changeLanguageEvent;
				button.argument = code;
				button.transform.localPosition = new Vector3(0, -100 * i, 0);
				Child<UILabel>(button.gameObject, "label").text = names[i].Split(':')[1];
			}
		});
		return popups;
	}

	/// <summary>
	/// The level map: its scroll view with the view of the map's fragments, a control point for each level of the
	/// game data and one for each world's gate, each named by its number as the map sorts them.
	/// </summary>
	static GameMap.MapManager Map(GameObject parent, IDictionary description)
	{
		var go = new GameObject("Map");
		go.SetActive(false);
		go.transform.SetParent(parent.transform);
		var map = go.AddComponent<GameMap.MapManager>();
		go.AddComponent<GameMap.AsyncLoadingGroup>();
		// Its hud, over the map, holds the spinner's button.
		map.hud = Child<Transform>(go, "hud").gameObject;
		Child<GameMap.SpinnerButton>(map.hud, "SpinnerButton");
		var scrollView = Child<UIScrollViewExtended>(go, "MapScrollView");
		// Its panel clips to the screen; a drag moves what it shows.
		scrollView.gameObject.AddComponent<UIPanel>().baseClipRegion = new Vector4(0, 0, NGUITools.screenSize.x, NGUITools.screenSize.y);
		map.mapViewManager = Child<GameMap.MapViewManager>(scrollView.gameObject, "MapView");
		map.mapViewManager.gameObject.AddComponent<UIWidget>();
		map.levelControlPointsContainer = Child<Transform>(scrollView.gameObject, "LevelControlPoints");
		map.gateControlPointsContainer = Child<Transform>(scrollView.gameObject, "GateControlPoints");
		var levels = (IList)description["levels_set"];
		for (int i = 1; i <= levels.Count; i++) Child<Transform>(map.levelControlPointsContainer.gameObject, i.ToString("000")).localPosition = new Vector3(0, 100 * i, 0);
		// Gate N leads into world N: it stands just below that world's first level.
		for (int i = 1; i <= QuaravelConstants.WORLDS.Length; i++) Child<Transform>(map.gateControlPointsContainer.gameObject, i.ToString("000")).localPosition = new Vector3(0, 100 * QuaravelConstants.WORLDS[i - 1].firstLevel - 50, 0);
		// The friends' faces, each at the level it has reached.
		go.AddComponent<GameMap.SocialFacePilesManager>();
		foreach (var c in map.GetComponentsInChildren<Component>(true)) Fill(c, 3);
		// The notification of the worlds being downloaded shows their progress on a bar of its own.
		map.loadingWorldsProgress = Child<UISprite>(map.loadingWorldsContainer, "progress");
		// An open level's item keeps its stars under "Stars", which the level's unlock scales in (a locked one shows none).
		foreach (var item in new[] { map.levelUnlockedPrefab, map.levelCompletedPrefab })
			item.GetComponent<GameMap.MapItem>().stars = Stars<GameMap.MapItem.StarInfo>(Child<Transform>(item, "Stars").gameObject);
		return map;
	}

	/// <summary>A level's four stars (the fourth the perfect one, of crystal), each on an object of its own, their looks filled there.</summary>
	static T[] Stars<T>(GameObject parent) where T : new()
	{
		return Array.ConvertAll(new[] { 1, 2, 3, 4 }, i => {
			var star = new T();
			Fill(star, 1, Child<Transform>(parent, "star " + i).gameObject);
			return star;
		});
	}

	static T Child<T>(GameObject parent, string name) where T : Component
	{
		var go = new GameObject(name);
		go.transform.SetParent(parent.transform);
		return go.GetComponent<T>() ?? go.AddComponent<T>();
	}

	/// <summary>An object of the scene, made inactive (it comes alive when Load activates it), its fields filled.</summary>
	static T Scene<T>(GameObject parent, string name, Action<T> setup = null) where T : Component
	{
		var go = new GameObject(name);
		go.SetActive(false);
		go.transform.SetParent(parent.transform);
		var component = go.AddComponent<T>();
		if (setup != null) setup(component);
		foreach (var c in go.GetComponents<Component>()) Fill(c, 3);
		return component;
	}

	/// <summary>
	/// A prefab as the editor keeps it, with its fields filled: active itself, so that its copies are, but kept under
	/// an inactive holder, so that it never runs.
	/// </summary>
	static T Prefab<T>(string name, Action<T> setup = null) where T : Component
	{
		if (!prefabs) {
			prefabs = new GameObject("Prefabs");
			prefabs.SetActive(false);
		}
		var go = new GameObject(name);
		go.transform.SetParent(prefabs.transform);
		var component = go.AddComponent<T>();
		if (setup != null) setup(component);
		foreach (var c in go.GetComponents<Component>()) Fill(c, 3);
		return component;
	}

	static GameObject prefabs;

	/// <summary>The component on the prefab of each prefab field of the scene's classes (field name: component).</summary>
	static readonly Dictionary<string, Type> prefabComponents = new Dictionary<string, Type> {
		{ "smartPoolPrefab", typeof(Garravel.SmartPool) }, { "listElementPrefab", typeof(GameResultLeaderboardUser) },
		{ "nodeViewPrefab", typeof(Bubble.NodeView) }, { "spawnerViewPrefab", typeof(Bubble.NodeView) }, { "portalViewPrefab", typeof(Bubble.NodeView) },
		{ "levelLockedPrefab", typeof(GameMap.MapItemRunner) }, { "levelUnlockedPrefab", typeof(GameMap.MapItemRunner) },
		{ "levelCompletedPrefab", typeof(GameMap.MapItemRunner) }, { "gateLockedPrefab", typeof(GameMap.GateItem) },
		{ "gateUnlockedPrefab", typeof(GameMap.GateItem) }, { "startingAnimationPrefab", typeof(Bubble.RocketStartAnimationController) },
		{ "connectButtonsPrefab", typeof(UIConnectButtons) }, { "friendPrefab", typeof(MessageCenterFriendItem) }, { "itemPrefab", typeof(AskForGitItem) },
		{ "facePillPrefab", typeof(GameMap.FacePile) },
	};

	/// <summary>The bare object fields that the code reads a button from: each is a button as well as a sprite.</summary>
	static readonly HashSet<string> buttonObjects = new HashSet<string> { "buttonPlay", "buttonConnectQuaravel", "buttonConnectFacebook" };

	/// <summary>Components Fill made, as opposed to those the scene places itself.</summary>
	static readonly HashSet<Component> made = new HashSet<Component>();

	/// <summary>
	/// The serialized fields of a loaded object (the engine leaves none of them null): with depth, an empty reference
	/// points at the component of its type the scene placed in the same hierarchy, or at an object of its own.
	/// </summary>
	static void Fill(object target, int depth, GameObject owner = null)
	{
		if (owner == null) owner = ((Component)target).gameObject;
		for (var type = target.GetType(); type != null && type != typeof(MonoBehaviour) && type != typeof(Component) && type != typeof(object); type = type.BaseType) {
			foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
				if (f.IsInitOnly || (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) || f.IsDefined(typeof(NonSerializedAttribute), true)) continue;
				Type t = f.FieldType;
				Type element = t.IsArray ? t.GetElementType() : t;
				// An abstract widget type (UIRect) holds a plain widget.
				if (element.IsAbstract && element.IsAssignableFrom(typeof(UIWidget))) element = typeof(UIWidget);
				bool isReference = element == typeof(GameObject) || typeof(Component).IsAssignableFrom(element);
				var current = f.GetValue(target);
				if (isReference) {
					if (depth == 0 || element.IsAbstract || (current != null && !(current is Array && ((Array)current).Length == 0))) continue;
					var root = owner.transform;
					while (root.parent != null && root.parent.gameObject != prefabs) root = root.parent;
					object placed = element == typeof(GameObject) || element == typeof(Transform) ? null : Array.Find(root.GetComponentsInChildren(element, true), c => !made.Contains(c));
					Type prefab;
					var reference = placed ?? (element == typeof(GameObject) && prefabComponents.TryGetValue(f.Name, out prefab)
						? Prefab<Transform>(f.Name, p => p.gameObject.AddComponent(prefab)).gameObject : Make(owner, f.Name, element, depth - 1));
					if (!t.IsArray) { f.SetValue(target, reference); continue; }
					var array = Array.CreateInstance(element, 1);
					array.SetValue(reference, 0);
					f.SetValue(target, array);
				} else if (current == null && t == typeof(TextAsset) && f.Name.StartsWith("objectiveIcon", StringComparison.Ordinal)) {
					// The table of the objectives' icons, which the level's popups and panels show.
					f.SetValue(target, Resources.Load<TextAsset>("ObjectiveIcons"));
				} else if (current == null && typeof(ScriptableObject).IsAssignableFrom(t)) {
					// An asset of its own, blank: a sprite dictionary with no entries gives no icon.
					f.SetValue(target, current = Activator.CreateInstance(t));
					Fill(current, depth, owner);
				} else if (t.IsClass && !typeof(UnityEngine.Object).IsAssignableFrom(t) && t.IsDefined(typeof(SerializableAttribute), false)) {
					if (current == null) f.SetValue(target, current = Activator.CreateInstance(t));
					Fill(current, depth, owner);
				}
			}
		}
	}

	static object Make(GameObject parent, string name, Type type, int depth)
	{
		var go = new GameObject(name);
		go.transform.SetParent(parent.transform);
		// A bare object of a UI prefab is most often one of its sprites.
		if (type == typeof(GameObject)) {
			made.Add(go.AddComponent<UISprite>());
			if (buttonObjects.Contains(name)) made.Add(go.AddComponent<UIButton>());
			return go;
		}
		if (type == typeof(Transform)) return go.transform;
		var component = go.AddComponent(type);
		foreach (var c in go.GetComponents<Component>()) made.Add(c);
		foreach (var c in go.GetComponents<Component>()) Fill(c, depth);
		return component;
	}
}
