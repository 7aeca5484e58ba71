/*
 * Displays a map gate's unlock requirement as a row of slots. Init stores the requirement, picks
 * the child slot group whose name matches the goal count, subscribes to the change source for the
 * requirement type and draws. UpdateView reads the current progress (connect authorization,
 * friends playing or golden tickets) and passes it to GateSlots.SetAmount. That method fills each
 * slot child with one prefab instance on first use and toggles its owned or required look.
 * OnDestroy unsubscribes using the same requirement type.
 */
using System.Collections.Generic;
using UnityEngine;
using Garravel;

namespace GameMap {
    public class GateItem : MonoBehaviour {
        public GameObject prefabTickets;
        public GameObject prefabFriends;
        public GameObject prefabConnect;
        public ParticleSystem[] particles;

        GateSlots slots;
        /// <summary>
        /// Set by Init; its type selects the view, the subscriptions and the unsubscriptions.
        /// </summary>
        GateData.Requirements req;

        public void PlayUnlockAnimations() {            
            foreach(ParticleSystem particle in particles) {
                particle.gameObject.SetActive(true);
                particle.Play();
            }
        }

        public void SetRequirementsEnabled(bool enabled) {
            // slots stays null until Init finds a matching child, so this call does nothing before
            // then.
            if(slots == null) return;
            
            slots.gameObject.SetActive(enabled);
            var col = GetComponent<Collider>();
            if(col)
                col.enabled = enabled;
        }

        /// <summary>
        /// A tap on the gate (its collider is on while its requirements are) asks the map for it.
        /// </summary>
        void OnClick() {
            Evt.Dispatch("flowEventGateOnMapSelected");
        }

        public void Init(GateData.Requirements req) {
            this.req = req;
            
            var amount = 1;
            switch(req.type) {
            case GateData.RequirementType.connect:
                amount = 1;
                break;
            case GateData.RequirementType.friends:
                amount = (int)req.friendsAmount;
                break;
            case GateData.RequirementType.tickets:
                amount = (int)req.ticketsAmount;
                break;
            case GateData.RequirementType.unlocked:
                break;            
            }
            // Counts above four share the "x" group. Friends 3 selects a child named like
            // "Slots3", and tickets 6 selects one containing "x".
            string goalCount = amount > 4 ? "x" : amount.ToString();
            for(int i = 0, iend = transform.childCount; i < iend; ++i) {
                var t = transform.GetChild(i);
                // "slot" is matched case-insensitively but the count case-sensitively. The first
                // match wins and the rest stay as they are.
                if(t.name.ToLower().Contains("slot") && t.name.Contains(goalCount)) {
                    t.gameObject.SetActive(true);
                    slots = t.GetComponent<GateSlots>();
                    break;
                }
            }
            
            RegisterForEvents();
            UpdateView();
        }

        void OnDestroy() {
            UnregisterEvents();
        }
        
        public void UpdateView() {
            if(slots == null) return;

            switch(req.type) {
            case GateData.RequirementType.connect:
                // Connect is shown as 0 or 1 out of 1.
                var amount = !ApplicationManager.instance.quaravelConnect.IsAuthorized ? 0 : 1;
                var max = 1;
                slots.SetAmount(prefabConnect, amount, max);
                break;
            case GateData.RequirementType.friends:
                amount = ApplicationManager.instance.quaravelHelpers.FriendsPlaying.Count;
                max = (int)req.friendsAmount;
                slots.SetAmount(prefabFriends, amount, max);
                break;
            case GateData.RequirementType.tickets:
                amount = ApplicationManager.instance.dataLibrary.userData.goldenTickets.GetValue();
                max = (int)req.ticketsAmount;
                slots.SetAmount(prefabTickets, amount, max);
                break;
            case GateData.RequirementType.unlocked:
                break;            
            }
        }
        
        void RegisterForEvents() {
            switch(req.type) {
            case GateData.RequirementType.connect:
                EvtBase<EvtDelegate>.Register("floaQuaravelAuthorizationChange", UpdateView);
                break;
            case GateData.RequirementType.friends:
                ApplicationManager.instance.quaravelHelpers.onFriendListUpdated += UpdateView;
                break;
            case GateData.RequirementType.tickets:
                ApplicationManager.instance.dataLibrary.userData.goldenTickets.onChange += OnGoldenTicketsChange;
                break;
            case GateData.RequirementType.unlocked:
                break;            
            }
        }
        void UnregisterEvents() {
            switch(req.type) {
            case GateData.RequirementType.connect:
                EvtBase<EvtDelegate>.Unregister("floaQuaravelAuthorizationChange", UpdateView);
                break;
            case GateData.RequirementType.friends:
                // If ApplicationManager.instance is already gone, the handler is not removed.
                if(ApplicationManager.instance) ApplicationManager.instance.quaravelHelpers.onFriendListUpdated -= UpdateView;
                break;
            case GateData.RequirementType.tickets:
                if(ApplicationManager.instance) ApplicationManager.instance.dataLibrary.userData.goldenTickets.onChange -= OnGoldenTicketsChange;
                break;
            case GateData.RequirementType.unlocked:
                break;            
            }
        }

        /// <summary>
        /// The handler's signature matches onChange; the values are ignored because UpdateView
        /// rereads the total.
        /// </summary>
        void OnGoldenTicketsChange(int prev, int curr, int diff) {
            UpdateView();
        }
    }

    /// <summary>
    /// Toggles a slot between its owned and its still-required visual.
    /// </summary>
    public class GateSlot : MonoBehaviour {
        public GameObject owned;
        public GameObject required;

        public void SetOwned(bool enable) {
            owned.SetActive(enable);            
            required.SetActive(!enable);            
        }
    }

    
    public class GateSlots : MonoBehaviour {
        public UILabel counter;

        List<GateSlot> slots;

        /// <summary>
        /// Slots are built only once, so the prefab from the first call is used for every slot and
        /// later prefabs are ignored.
        /// </summary>
        void Init(GameObject prefab) {
            if(slots == null) {
                slots = new List<GateSlot>();
                for(int i = 0; i < transform.childCount; ++i) {
                    var t = transform.GetChild(i).gameObject;
                    if(t.name.ToLower().Contains("slot")) {
                        slots.Add(prefab.InstantiateWithParent(t).GetComponent<GateSlot>());
                    }
                }
            }
        }

        public void SetAmount(GameObject prefab, int amount, int required) {
            Init(prefab);

            // With a counter label, all slots switch together once the goal is met. Without one,
            // the first amount slots are filled: for example, amount 2 with three slots marks
            // slots 0 and 1 as owned.
            if(counter) {
                counter.text =  amount + "/" + required;
                
                for(int i = 0; i < slots.Count; ++i)
                    slots[i].SetOwned(amount >= required);
            } else {
                for(int i = 0; i < slots.Count; ++i)
                    slots[i].SetOwned(amount > i);
            }
        }
    }
}
