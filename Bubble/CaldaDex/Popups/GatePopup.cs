/*
 * Decides how the next gate's unlock popup looks and relays the player's button choice to whoever
 * listens. UpdateView reads the player's unlocked gate, gets the requirements of the gate after
 * it, and turns on only the buttons and descriptions that fit that requirement and the player's
 * progress. OnEnable fills the view first and then subscribes, by requirement type, to the one
 * outside change (authorization, friend list or golden tickets) that can alter the layout, so the
 * view refreshes while open. Each button closes the popup and then raises a matching public event
 * carrying this popup.
 */
using Garravel;
using System;
using UnityEngine;

namespace CaldaDex.Popups
{
	public class GatePopup : Match3Popup
	{
		//===============
		// 	Public fields
		//===============
		
		[NotEmptyReference]
		public UIButton closeButton;

		[NotEmptyReference]
		public UIButton hcButton;

		[NotEmptyReference]
		public UIButton connectButton;

		[NotEmptyReference]
		public UIButton friendsButton;

		[NotEmptyReference]
		public UIButton ticketsButton;
		
		[NotEmptyReference]
		public UIButton unlockButton;

		[NotEmptyReference]
		public UIButton unlockFreeButton;
		
		[NotEmptyReference]
		public UIQuaravelLocalizedLabel hcButtonLabel;
		
		[NotEmptyReference]
		public GameObject connectDescription;

		[NotEmptyReference]
		public GameObject connectDescriptionFree;

		[NotEmptyReference]
		public GameObject friendsDescription;

		[NotEmptyReference]
		public GameObject ticketsDescription;

		[NotEmptyReference]
		public GameObject unlockedDescription;
		
		[NotEmptyReference]
		public UILabel titleLabel;

		[NotEmptyReference]
        public UILabel friendsCounter;

		[NotEmptyReference]
        public UILabel ticketsCounter;
		
		//===============
		// 	Public events
		//===============
		
		public event Popup.PopupAction onCloseClick;
		public event Popup.PopupAction onHCClick;
		public event Popup.PopupAction onConnectClick;
		public event Popup.PopupAction onFriendsClick;
		public event Popup.PopupAction onTicketsClick;
		public event Popup.PopupAction onUnlockClick;
		
		/// <summary>
		/// Set by UpdateView and read by RegisterForEvents and UnregisterEvents to choose which
		/// outside change to follow; it is a struct, so before the first successful lookup it holds
		/// the default value.
		/// </summary>
		GateData.Requirements req;
		
		//===============
		// 	Unity calls
		//===============
		
		protected override void OnEnable()
		{
			base.OnEnable();
			// UpdateView must run before RegisterForEvents, because registration switches on
			// req.type, which only UpdateView fills.
			UpdateView();	
			RegisterForEvents();
		}
		
		protected override void OnDisable()
		{
			UnregisterEvents();
			base.OnDisable();
		}
		
		//===============
		// 	Private code
		//===============
		
		void UpdateView() {
			DataLibrary dataLibrary = ApplicationManager.instance.dataLibrary;
			UserData playerData = dataLibrary.userData;
			GameData gameData = dataLibrary.gameData;
			GateData gateData = gameData.Gates;
			
			int unlockedGate = playerData.unlockedGate.GetValue();
			// The popup is about the gate after the highest unlocked one: with unlockedGate 4 it
			// shows the requirements of gate 5.
			int nextGate = unlockedGate + 1;
			
			GateData.Requirements? req_opt = gateData.GetRequirements(nextGate);
			// When there are no requirements for that gate, no object is toggled and req keeps its
			// earlier value; only the title below is still set.
			if (req_opt.HasValue)
			{
				req = req_opt.Value;
				
				// A zero hard-currency cost means the gate is open at no cost, so only the free
				// unlock button and the unlocked description are shown.
				if (req.hcAmount == 0)
				{
					connectButton.gameObject.SetActive(false);
					friendsButton.gameObject.SetActive(false);
					ticketsButton.gameObject.SetActive(false);
					unlockButton.gameObject.SetActive(false);
					unlockFreeButton.gameObject.SetActive(true);
					hcButton.gameObject.SetActive(false);
					unlockedDescription.SetActive(true);
					connectDescription.SetActive(false);
					connectDescriptionFree.SetActive(false);
					friendsDescription.SetActive(false);
					ticketsDescription.SetActive(false);
				}
				else
				{
					switch (req.type)
					{
						case GateData.RequirementType.connect:
							// An authorized player has met the connect requirement, so the free
							// unlock button and free description replace the connect and
							// hard-currency buttons.
							bool authorized = ApplicationManager.instance.quaravelHelpers.IsAuthorized;
							connectButton.gameObject.SetActive(!authorized);
							friendsButton.gameObject.SetActive(false);
							ticketsButton.gameObject.SetActive(false);
							unlockButton.gameObject.SetActive(false);
							unlockFreeButton.gameObject.SetActive(authorized);
							hcButton.gameObject.SetActive(!authorized);
							unlockedDescription.SetActive(false);
							connectDescription.SetActive(!authorized);
							connectDescriptionFree.SetActive(authorized);
							friendsDescription.SetActive(false);
							ticketsDescription.SetActive(false);
							break;

						case GateData.RequirementType.friends:
							int requiredFriends = (int)req.friendsAmount;
							int currentFriends = ApplicationManager.instance.quaravelHelpers.FriendsPlaying.Count;
							// The counter caps the shown progress at the target: 5 friends playing
							// against 3 required reads "3/3" and shows the free unlock button.
							bool enough = requiredFriends <= currentFriends;
							connectButton.gameObject.SetActive(false);
							friendsButton.gameObject.SetActive(!enough);
							ticketsButton.gameObject.SetActive(false);
							unlockButton.gameObject.SetActive(false);
							unlockFreeButton.gameObject.SetActive(enough);
							hcButton.gameObject.SetActive(!enough);
							unlockedDescription.SetActive(false);
							connectDescription.SetActive(false);
							connectDescriptionFree.SetActive(false);							
							friendsDescription.SetActive(true);
							ticketsDescription.SetActive(false);
                            friendsCounter.text = Math.Min(currentFriends, requiredFriends) + "/" + requiredFriends;
							break;

						case GateData.RequirementType.tickets:
							int requiredTickets = (int)req.ticketsAmount;
							int currentTickets = playerData.goldenTickets.GetValue();
							enough = requiredTickets <= currentTickets;
							connectButton.gameObject.SetActive(false);
							friendsButton.gameObject.SetActive(false);
							ticketsButton.gameObject.SetActive(!enough);
							unlockButton.gameObject.SetActive(false);
							unlockFreeButton.gameObject.SetActive(enough);
							hcButton.gameObject.SetActive(!enough);
							unlockedDescription.SetActive(false);
							connectDescription.SetActive(false);
							connectDescriptionFree.SetActive(false);
							friendsDescription.SetActive(false);
							ticketsDescription.SetActive(true);
							// Unlike the friends counter, this is not capped, so 5 tickets against
							// 3 required reads "5/3".
							ticketsCounter.text = currentTickets + "/" + requiredTickets;
							break;

						// This case leaves every description hidden and offers only the free
						// unlock button.
						case GateData.RequirementType.unlocked:
							connectButton.gameObject.SetActive(false);
							friendsButton.gameObject.SetActive(false);
							ticketsButton.gameObject.SetActive(false);
							unlockButton.gameObject.SetActive(false);
							unlockFreeButton.gameObject.SetActive(true);
							hcButton.gameObject.SetActive(false);
							unlockedDescription.SetActive(false);
							connectDescription.SetActive(false);
							connectDescriptionFree.SetActive(false);
							friendsDescription.SetActive(false);
							ticketsDescription.SetActive(false);
							break;
						}
					
					// Runs for every type when the cost is not zero, so the paid button label
					// always shows the current cost.
					hcButtonLabel.SetLocalizationKey("gate_popup.hc_button", req.hcAmount);
				}
			}			

			// The free title appears only in the connect case with an authorized player, since no
			// other path turns connectDescriptionFree on.
			bool isFree = connectDescriptionFree.activeSelf;
			titleLabel.SetLocalizationKey(isFree ? "gate_popup.title_free" : "gate_popup.title");
		}

		private void RegisterForEvents()
		{
			// Only the connect, friends and tickets types follow an outside change; the unlocked
			// type has nothing that can change while the popup is open.
			switch (req.type)
			{
				case GateData.RequirementType.connect:
					Evt.Register("floaQuaravelAuthorizationChange", UpdateView);
					break;
				
				case GateData.RequirementType.friends:
					ApplicationManager.instance.quaravelHelpers.onFriendListUpdated += UpdateView;
					break;
				
				case GateData.RequirementType.tickets:
					ApplicationManager.instance.dataLibrary.userData.goldenTickets.onChange += OnGoldenTicketsChange;
					break;
			}

			EventDelegate.Add(closeButton.onClick, OnCloseClick);
			EventDelegate.Add(hcButton.onClick, OnHcClick);
			EventDelegate.Add(connectButton.onClick, OnConnectClick);
			EventDelegate.Add(friendsButton.onClick, OnFriendClick);
			EventDelegate.Add(ticketsButton.onClick, OnRequestClick);
			EventDelegate.Add(unlockButton.onClick, OnUnlockClick);
			// The paid and free unlock buttons share one handler, so listeners of onUnlockClick
			// cannot tell which was pressed.
			EventDelegate.Add(unlockFreeButton.onClick, OnUnlockClick);
		}

		private void UnregisterEvents()
		{
			// The Unity boolean checks skip buttons or managers that are already destroyed, so
			// removing handlers does not touch dead objects.
			if (closeButton) EventDelegate.Remove(closeButton.onClick, OnCloseClick);
			if (hcButton) EventDelegate.Remove(hcButton.onClick, OnHcClick);
			if (connectButton) EventDelegate.Remove(connectButton.onClick, OnConnectClick);
			if (friendsButton) EventDelegate.Remove(friendsButton.onClick, OnFriendClick);
			if (ticketsButton) EventDelegate.Remove(ticketsButton.onClick, OnRequestClick);
			if (unlockButton) EventDelegate.Remove(unlockButton.onClick, OnUnlockClick);
			if (unlockFreeButton) EventDelegate.Remove(unlockFreeButton.onClick, OnUnlockClick);

			// Picks the subscription to remove from req.type as it stands now, mirroring the
			// switch in RegisterForEvents.
			switch (req.type)
			{
				case GateData.RequirementType.connect:
					Evt.Unregister("floaQuaravelAuthorizationChange", UpdateView);
					break;
				
				case GateData.RequirementType.friends:
					if (ApplicationManager.instance) ApplicationManager.instance.quaravelHelpers.onFriendListUpdated -= UpdateView;
					break;
				
				case GateData.RequirementType.tickets:
					if (ApplicationManager.instance) ApplicationManager.instance.dataLibrary.userData.goldenTickets.onChange -= OnGoldenTicketsChange;
					break;
			}
		}	
		
		/// <summary>
		/// The change values are not used; any change in the ticket count just rebuilds the whole
		/// view.
		/// </summary>
		void OnGoldenTicketsChange(int prev, int curr, int diff)
		{
			UpdateView();
		}
		
		/// <summary>
		/// Every click handler closes the popup before raising its event, so listeners see a popup
		/// that is already closing.
		/// </summary>
		void OnCloseClick()
		{
			Close();

			if(onCloseClick != null)
			{
				onCloseClick(this);
			}
		}
		
		void OnHcClick()
		{
			Close();

			if(onHCClick != null)
			{
				onHCClick(this);
			}
		}
		
		void OnConnectClick()
		{
			// Only this handler sets ignoreInput, so repeated taps on connect raise onConnectClick
			// once, while the other buttons have no such guard.
			if(ignoreInput)
				return;
			ignoreInput = true;
			
			Close();

			if(onConnectClick != null)
			{
				onConnectClick(this);
			}
		}
		
		void OnFriendClick()
		{
			Close();

			if(onFriendsClick != null)
			{
				onFriendsClick(this);
			}
		}
		
		/// <summary>
		/// The tickets button is wired to this handler, which raises onTicketsClick.
		/// </summary>
		void OnRequestClick()
		{
			Close();

			if(onTicketsClick != null)
			{
				onTicketsClick(this);
			}
		}

		void OnUnlockClick()
		{
			Close();

			if(onUnlockClick != null)
			{
				onUnlockClick(this);
			}
		}
	}
}
