/*
 * Keeps open popups in a tree of sorted sibling lists and shows one node at a time: the deepest
 * unmarked descendant of the first unmarked top-level node. ShowPopup queues a popup in a new
 * container under the popups layer. ClosePopup marks a subtree and, when that subtree holds the
 * current node, animates the current node out first. Animated switches go through a tween
 * provider's MoveIn or MoveOut and complete at a later frame end. Requests made during a switch or
 * a lifecycle callback only change the tree, and the pending completion re-evaluates it.
 * Initialize or Start has to run before the first popup is shown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Garravel
{
    /// <summary>
    /// A node reaches Closed only in RemovePopup. Elsewhere it moves Queued, Showing, Showed,
    /// Hideing and back to Queued. Where the manager fires popup callbacks, it steps through each
    /// skipped state one at a time, so the callbacks arrive in that order.
    /// </summary>
    public enum PopupState
    {
        /// <summary>To nigdy nie było wyświetlane i nie zostało zamknięte.</summary>
        New,
        /// <summary>Popup nie jest wyświetlony i jest oczekujący w kolejce, zanim zacznie być wyświetlony.</summary>
        Queued,
        /// <summary>Popup jest w trakcie wyświetlania.</summary>
        Showing,
        /// <summary>Popup jest wyświetlony.</summary>
        Showed,
        /// <summary>Popup jest chowany.</summary>
        Hideing,
        /// <summary>Popup został zamknięty.</summary>
        Closed
    }
    
    /// <summary>
    /// A lower numeric value sorts first in SortByPriority, so Critical nodes come before High and
    /// Normal nodes in every sibling list and win the choice of the node to display.
    /// </summary>
    public enum PopupPriority
    {
        Critical,
        High,
        Normal
    }
    
    /// <summary>
    /// ShowPopup relies on popupContainer, displayLayer and a tween provider, all of which are set
    /// up by InitializeInternal.
    /// </summary>
    public class PopupManager : MonoBehaviour
    {
        /// <summary>
        /// InitializeInternal throws when this is null. Its transform becomes the parent of every
        /// popup container, and the depth of its IPanel becomes PopupBaseDepth.
        /// </summary>
        [CustomTitle("Popups Layer (optional)", "Leave null for automatically generated layer.")]
        public GameObject popupsLayer;
        
        /// <summary>
        /// Only when this is set does InitializeInternal create a shadow tween provider if none is
        /// assigned, and initialize the provider with this object. When it is null, a warning is
        /// logged and any assigned provider is left uninitialized.
        /// </summary>
        [CustomTitle("Popup Shadow (optional)", "Leave null for automatically generated touch blocker layer with shadow - remember about setting shadow atlas, sprite name and color if custom graphis should be used.")]
        public GameObject popupShadow;

        /// <summary>
        /// Default tween for popup containers; a popup's own customTweenProvider takes precedence
        /// for its node. When this is null at initialization, a BouncyScalePopupTween instance is
        /// created by reflection.
        /// </summary>
        public IPopupTweenProvider popupTweenProvider;
        /// <summary>
        /// Gets Show when a popup becomes current and Hide when no unmarked popup remains; when
        /// null, all shadow calls are skipped.
        /// </summary>
        public IPopupShadowTweenProvider popupShadowTweenProvider;
        
        /// <summary>
        /// Raised whenever the top-level popups list gains or loses a node. Adding or removing
        /// child nodes does not raise it.
        /// </summary>
        public Action onPopupsListChange;
        
        private Transform popupContainer;
        private int popupLayerBaseDepth;
        /// <summary>
        /// Copied from this GameObject's layer at initialization and applied to every new container
        /// and to Popup.Setup.
        /// </summary>
        private int displayLayer;
        private bool isInitialized;
        /// <summary>
        /// True from the start of a MoveIn or MoveOut tween until the frame-end callback after it
        /// completes. While it is set, ShowPopup and ClosePopup only update the tree.
        /// </summary>
        private bool popupChangeInProgress;
        /// <summary>
        /// Set around blocks that fire popup lifecycle callbacks, and between the two halves of a
        /// move-out. A ShowPopup called in that window only queues its node.
        /// </summary>
        private bool checkingNextPopupToShowInProgress;
        
        private class Log : GameLogGeneric<Log>
        {
            static Log()
            {
                SetDefaultPriority(LogPriority.Info);
                SetDefaultTags("gf", "PopupManager");
            }
        }
        
        /// <summary>
        /// One queued or displayed popup, holding its Popup, the container GameObject made for it,
        /// its lifecycle state, its close mark and its children.
        /// </summary>
        private class PopupNode
        {
            public PopupState state;
            public string popupName;
            /// <summary>
            /// The node's position in its sibling list just before the last sort. SortByPriority
            /// uses it to break ties.
            /// </summary>
            public int inQueueIndex;
            public GameObject container;
            public Popup popup;
            /// <summary>
            /// Set by MarkToClose. A marked node hides its whole subtree from
            /// GetTopMostActivePopup, and it is removed once it is no longer related to the current
            /// node.
            /// </summary>
            public bool shoulbBeClosed;
            
            /// <summary>
            /// Held weakly, so a child does not keep its parent alive. parent returns null once the
            /// target is collected, and RemovePopup clears it.
            /// </summary>
            private WeakReference weakParent; 
            
            /// <summary>
            /// Follows parent links recursively and returns this for a node with no live parent.
            /// </summary>
            public PopupNode rootNode
            {
                get
                {
                    var p = parent;
                    if (p != null)
                    {
                        return p.rootNode;
                    }
                    return this;
                }
            }
            
            public PopupNode parent
            {
                get
                {
                    if (weakParent != null && weakParent.IsAlive)
                    {
                        return weakParent.Target as PopupNode;
                    }
                    return null;
                }
                set
                {
                    if (value != null)
                    {
                        weakParent = new WeakReference(value);
                    }
                    else
                    {
                        weakParent = null;
                    }
                }
            }
            
            /// <summary>
            /// Kept sorted by SortPopupNodesList. A child's subtree is preferred over its parent
            /// when the node to display is chosen.
            /// </summary>
            public readonly List<PopupNode> childs = new List<PopupNode>();
        }
        
        /// <summary>
        /// Top-level nodes sorted by priority, then by previous position.
        /// </summary>
        private readonly List<PopupNode> popups = new List<PopupNode>();
        
        /// <summary>
        /// Returns top-level popups only, skipping nodes that are marked to close or whose Popup is
        /// gone; child popups are not included.
        /// </summary>
        public List<Popup> GetAllOpenedPopups()
        {
            if (popups == null)
            {
                return new List<Popup>(0);
            }
            var result = new List<Popup>(popups.Count);
            foreach (var popupNode in popups)
            {
                if (popupNode.shoulbBeClosed || popupNode.popup == null)
                {
                    continue;
                }
                result.Add(popupNode.popup);
            }
            return result;
        }
        
        /// <summary>
        /// Also true while the current node is still moving in or already moving out, not only when
        /// it is fully shown.
        /// </summary>
        public bool AnyPopupIsShowed { get { return currentPopupNode != null; } }
        public Popup CurrentPopup { get { return currentPopupNode != null ? currentPopupNode.popup : null; } }

        /// <summary>
        /// Read from the IPanel on popupsLayer at initialization; stays 0 when the layer has none.
        /// </summary>
        public int PopupBaseDepth { get { return popupLayerBaseDepth; } }
        
        /// <summary>
        /// Returns null for a null, unknown or top-level popup, and also when the weak parent
        /// reference has died.
        /// </summary>
        public Popup GetParentPopup(Popup childPopup)
        {
            if (childPopup == null)
            {
                return null;
            }
            var node = FindPopupNode(childPopup);
            
            if (node != null && node.parent != null)
            {
                return node.parent.popup;
            }
            return null;
        }

        /// <summary>
        /// Adds the popup as a queued node, either at top level or under an already opened parent.
        /// A transition starts only when the new node changes which node should be current and
        /// nothing else is switching.
        /// </summary>
        public void ShowPopup(Popup popup, Popup parentPopup = null)
        {   
            Log.Log("show popup {0}", popup.name);
            
            // The search covers the whole tree, so a popup opened as a child also counts as
            // opened.
            var node = FindPopupNode(popup);
            if (node != null)
            {
                Debug.LogError("This popup is opened. Can't open it second time.");
                return;
            }
            
            PopupNode parentNode = null;
            if (parentPopup != null)
            {
                parentNode = FindPopupNode(parentPopup);
                if (parentNode == null)
                {
                    Debug.LogError("Can't open popups as child of another popup as parent. Selected parent popup is not opened.");   
                    return;
                }
            }
            
            // The container is created inactive on the manager's layer, while the popup itself is
            // activated inside it below.
            node = new PopupNode();
            node.container = new GameObject("container");
            node.container.layer = this.displayLayer;
            node.container.SetActive(false);
            node.popup = popup;
            node.popupName = popup.gameObject.name;
            
            // Sorting after the add puts the new node behind siblings of equal priority but ahead
            // of lower ones. For example, adding a Critical popup while only a Normal one is open
            // puts the new popup first, so it becomes the node to display.
            if (parentNode != null)
            {
                node.parent = parentNode;
                parentNode.childs.Add(node);
                SortPopupNodesList(parentNode.childs);
            }
            else
            {
                popups.Add(node);
                SortPopupNodesList(popups);
                onPopupsListChange.SafeCall();
            }
            
            var popupGo = popup.gameObject;
            
            node.container.transform.SetParentWithoutLoosingLocalTransforms(popupContainer);
            popupGo.transform.SetParentWithoutLoosingLocalTransforms(node.container.transform);
            popupGo.SetActive(true);
            
            // Setup runs after the popup is parented under the container and activated.
            popup.Setup(this.displayLayer);
            
            node.state = PopupState.Queued;
            popup.OnQueued();
            
            // The pending transition callback or lifecycle caller re-evaluates
            // GetNewCurrentNodePretentend later and picks this node up then.
            if (popupChangeInProgress || checkingNextPopupToShowInProgress)
            {
                return;
            }
                
            // The choice changes when the new node outranks the current root, or when it is a
            // child of the current node, since children are preferred. In that case the current
            // node is moved out first.
            var newCurrentNodePretentend = GetNewCurrentNodePretentend();
            if (newCurrentNodePretentend != currentPopupNode)
            {
                if (currentPopupNode == null)
                {   
                    TryShowNext();
                }
                else
                {
                    MoveOutCurrentPopupAndShowNext();
                }
            }
        }

        public void ClosePopup(Popup popup)
        {
            Log.Log("close popup '{0}'", popup.name);
            
            if (popups.Count <= 0)
            {
                Debug.LogWarning("Any popups is not opened.");
                return;
            }
            
            var popupNode = FindPopupNode(popup);
            
            if (popupNode == null)
            {
                Debug.LogWarning("Can't close popup. Popup is not opened.");
                return;
            }
    
            // Raised before marking, so a later TryShowNext or CheckAndCloseMarkedToClosePopups
            // sweeps any marked node that cannot be removed now.
            somePopupsWasMarkedToClose = true;
            // The closed node is always marked. Its descendants are marked too, unless their popup
            // detaches on parent close.
            MarkToClose(popupNode, true, false);
            
            // During a transition only the mark is kept; the running completion sweeps it.
            if (popupChangeInProgress)
            {
                return;
            }
            
            // Evaluated after marking, so isLastPopup is true when every remaining node is marked.
            // The shadow then starts hiding alongside the popup's move-out.
            var removedPopupIsRelatedWithCurrentPopup = PopupNodeIsRelatedWithCurrentPopup(popupNode);
            var isLastPopup = GetNewCurrentNodePretentend() == null;
            if (isLastPopup)
            {
                HideShadow();
            }
            
            if (!removedPopupIsRelatedWithCurrentPopup)
            {
                // Nothing in this subtree is displayed, so it is removed at once and the current
                // popup stays up.
                CheckAndRemovePopup(popupNode);
            }
            else
            {
                // The current node is popupNode or one of its descendants. It is stepped from
                // Showing through Showed to Hideing, so OnShowed and OnPrepareToHide both fire
                // even if it was still moving in.
                checkingNextPopupToShowInProgress = true;
                if (currentPopupNode.state == PopupState.Showing)
                {
                    currentPopupNode.state = PopupState.Showed;
                    currentPopupNode.popup.OnShowed();
                }

                if (currentPopupNode.state == PopupState.Showed)
                {
                    currentPopupNode.state = PopupState.Hideing;
                    currentPopupNode.popup.OnPrepareToHide();
                }
                checkingNextPopupToShowInProgress = false;
                
                // The current node goes back to Queued and is dropped as current before the whole
                // closed subtree is removed. The choice of the next popup waits for the frame-end
                // half.
                MovePopupOut(currentPopupNode,
                    onCompleteBeforeDelay: () =>
                    {
                        checkingNextPopupToShowInProgress = true;
                        if (currentPopupNode.state == PopupState.Hideing)
                        {
                            currentPopupNode.state = PopupState.Queued;
                            currentPopupNode.popup.OnHiden();
                        }
                        currentPopupNode = null;
                        
                        CheckAndRemovePopup(popupNode);
                    },
                    onCompleteAfterDelay: () =>
                    {
                        checkingNextPopupToShowInProgress = false;
                        TryShowNext();
                    });
            }
        }

        /// <summary>
        /// Recursive check of the node and all its descendants. Such a subtree cannot be removed
        /// until the current node has been moved out.
        /// </summary>
        private bool PopupNodeIsRelatedWithCurrentPopup(PopupNode node)
        {
            if (currentPopupNode == node)
            {
                return true;
            }
            var childs = node.childs;
            for (int i = 0, n = childs.Count; i < n; i++)
            {
                var child = childs[i];
                if (PopupNodeIsRelatedWithCurrentPopup(child))
                {
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Runs the same one-time setup as Start. Call it first when popups may be shown before
        /// Start runs.
        /// </summary>
        public void Initialize()
        {
            InitializeInternal();
        }
        
        /// <summary>
        /// With instantly, every node is removed without tweens and the transition state is reset.
        /// Otherwise every node is marked, unrelated ones are removed, and the current popup is
        /// closed through ClosePopup so that it animates out.
        /// </summary>
        public void CloseAllPopups(bool instantly = true)
        {
            if (instantly)
            {
                // RemovePopup takes each top-level node out of popups, so the loop ends once the
                // list is empty.
                while (popups.Count > 0)
                {
                    RemovePopup(popups[0]);
                }
                currentPopupNode = null;
                somePopupsWasMarkedToClose = false;
                popupChangeInProgress = false;
                
                if (popupShadowTweenProvider != null)
                {
                    popupShadowTweenProvider.HideInstantly();
                }               
            }
            else
            {
                somePopupsWasMarkedToClose = true;
                foreach (var node in popups)
                {
                    // With closeAll set, detaching children are marked as well, so nothing
                    // survives.
                    MarkToClose(node, false, true);
                }
                CloseAllScheduledToClosePopups();
                if (currentPopupNode != null)
                {
                    ClosePopup(currentPopupNode.popup);
                }
                if (popupShadowTweenProvider != null)
                {
                    popupShadowTweenProvider.Hide();
                }               
            }
        }
        
        /// <summary>
        /// Marks the node and, recursively, its children. A non-root child whose popup has
        /// DeatachOnParentClose is not marked; it moves up under its nearest unmarked ancestor, or
        /// to the top level, and stays open. For example, closing A in the chain A→B→C, where only
        /// C detaches: B is marked, and C climbs past B and A to the top level at A's index.
        /// Passing closeAll turns detaching off.
        /// </summary>
        private void MarkToClose(PopupNode popup, bool isRoot, bool closeAll)
        {
            if (!closeAll && !isRoot && !popup.shoulbBeClosed && popup.popup != null && popup.popup.DeatachOnParentClose)
            {
                var oldParent = popup.parent;
                var newParent = oldParent;
                var child = popup;
                // When the loop ends, child is the highest marked ancestor, and the detaching node
                // takes over its slot.
                while (newParent != null && newParent.shoulbBeClosed)
                {
                    child = newParent;
                    
                    newParent = newParent.parent;
                }
                if (oldParent != newParent)
                {  
                    if (oldParent != null)
                    {
                        oldParent.childs.Remove(popup);
                    }
                    
                    popup.parent = newParent;
                    if (newParent != null)
                    {
                        // The node is inserted at the marked ancestor's index before sorting, so
                        // it inherits that ancestor's tie-break position. Math.Max inserts at 0
                        // when the ancestor is not found.
                        var newIndex = newParent.childs.IndexOf(child);
                        if (newIndex < 0)
                        {
                            Debug.LogWarning("Something goes wrong!!!!");
                        }
                        
                        newParent.childs.Insert(Math.Max(0, newIndex), popup);
                        SortPopupNodesList(newParent.childs);
                    }
                    else
                    {
                        var newIndex = popups.IndexOf(child);
                        if (newIndex < 0)
                        {
                            Debug.LogWarning("Something goes wrong!!!!");
                        }
                        
                        popups.Insert(Math.Max(0, newIndex), popup);
                        SortPopupNodesList(popups);
                        onPopupsListChange.SafeCall();
                    }
                }
            }
            else
            {
                popup.shoulbBeClosed = true;
                // Iterates over a copy because a detaching child removes itself from this list
                // during the loop.
                foreach (var child in popup.childs.ToArray())
                {
                    MarkToClose(child, false, closeAll);
                }
            }
        }
        
        private void CloseAllScheduledToClosePopups()
        {
            CloseAllScheduledToClosePopupsHelper(popups);
        }
        
        /// <summary>
        /// A marked node not related to the current one is removed along with its subtree. A
        /// related one is kept and the flag is raised again for a later sweep. Unmarked nodes are
        /// searched recursively. The parameter shadows the field of the same name.
        /// </summary>
        private void CloseAllScheduledToClosePopupsHelper(List<PopupNode> popups)
        {
            for (int i = 0, n = popups.Count; i < n; i++)
            {
                var popupNode = popups[i];

                if (popupNode.shoulbBeClosed)
                {
                    if (!PopupNodeIsRelatedWithCurrentPopup(popupNode))
                    {
                        // RemovePopup removes the node from this same list, either popups or its
                        // parent's childs, so the index and count step back.
                        CheckAndRemovePopup(popupNode);
                        --i;
                        --n;
                    }
                    else
                    {
                        somePopupsWasMarkedToClose = true;
                    }
                }
                else
                {
                    CloseAllScheduledToClosePopupsHelper(popupNode.childs);
                }
            }
        }

        /// <summary>
        /// Requires that no node is current. The method sweeps pending closes, picks the node to
        /// display, steps it to Showing and moves it in. When the move-in completes, it fires
        /// OnShowed and sweeps closes again. If the node was dropped, marked or outranked in the
        /// meantime, it moves the node out or picks again. When there is nothing to show, it hides
        /// the shadow.
        /// </summary>
        private void TryShowNext()
        {
            TryShowNextDebug();
            
            if (somePopupsWasMarkedToClose)
            {
                somePopupsWasMarkedToClose = false;
                CloseAllScheduledToClosePopups();
            }
            
            currentPopupNode = GetNewCurrentNodePretentend();

            if (currentPopupNode != null)
            {
                if (currentPopupNode.shoulbBeClosed)
                {
                    Debug.LogError("PopupManager: something goes wrong, new current popup node has should be closed set to true");
                }
                ShowShadow();
                checkingNextPopupToShowInProgress = true;
                // A node left in Hideing is first brought back to Queued, so OnHiden comes before
                // OnPrepareToShow.
                if (currentPopupNode.state == PopupState.Hideing)
                {
                    currentPopupNode.state = PopupState.Queued;
                    currentPopupNode.popup.OnHiden();
                }
                if (currentPopupNode.state == PopupState.Queued)
                {
                    currentPopupNode.state = PopupState.Showing;
                    currentPopupNode.popup.OnPrepareToShow();
                }
                checkingNextPopupToShowInProgress = false;
                
                MovePopupIn(currentPopupNode, () =>
                {
                    checkingNextPopupToShowInProgress = true;
                    if (currentPopupNode.state == PopupState.Showing)
                    {
                        currentPopupNode.state = PopupState.Showed;
                        if (currentPopupNode.popup != null)
                        {
                            currentPopupNode.popup.OnShowed();
                        }
                    }
                    
                    // This may call ClosePopup on this very node, which starts a move-out and sets
                    // popupChangeInProgress.
                    CheckAndCloseMarkedToClosePopups();
                    
                    checkingNextPopupToShowInProgress = false;
                    var newCurrentNodePretentend = GetNewCurrentNodePretentend();
                    if (currentPopupNode == null ||
                        currentPopupNode.shoulbBeClosed ||
                        currentPopupNode != newCurrentNodePretentend)
                    {
                        if (currentPopupNode == null)
                        {
                            Debug.LogWarning("This should never happend – currently popup node was released during move in.");
                            TryShowNext();
                        }
                        else if (!popupChangeInProgress)
                        {
                            MoveOutCurrentPopupAndShowNext();
                        }
                    }
                });                   
            }
            else
            {
                HideShadow();
            }
        }
        
        /// <summary>
        /// Calls to this method compile only with UNITY_EDITOR or DEBUG; other builds drop the call
        /// entirely, as with the other Debug helpers.
        /// </summary>
        [Conditional("UNITY_EDITOR"), Conditional("DEBUG")]
        private void TryShowNextDebug()
        {
            if (currentPopupNode != null)
            {
                throw new InvalidOperationException(
                    "Can't show next popup. Currently displayed popup was not released.");
            }
        }
        
        /// <summary>
        /// The current node is closed through ClosePopup, which animates it out, before the
        /// remaining marked nodes are swept.
        /// </summary>
        private void CheckAndCloseMarkedToClosePopups()
        {
            if (somePopupsWasMarkedToClose)
            {
                if (currentPopupNode != null && currentPopupNode.shoulbBeClosed)
                {
                    ClosePopup(currentPopupNode.popup);
                }
                somePopupsWasMarkedToClose = false;
                CloseAllScheduledToClosePopups();
            }
        }
        
        private void CheckAndRemovePopup(PopupNode popupNode)
        {
            CheckAndRemovePopupDebug(popupNode);
            
            RemovePopup(popupNode);
        }
        
        [Conditional("UNITY_EDITOR"), Conditional("DEBUG")]
        private void CheckAndRemovePopupDebug(PopupNode popupNode)
        {
            if (PopupNodeIsRelatedWithCurrentPopup(popupNode))
            {
                throw new InvalidOperationException(
                    string.Format("Popup '{0}' can't be removed. Popup is related with currently displayed popup.", popupNode.popupName));
            }
        }
        
        /// <summary>
        /// Set whenever a close request could not be completed at once. TryShowNext and
        /// CheckAndCloseMarkedToClosePopups clear it and sweep.
        /// </summary>
        private bool somePopupsWasMarkedToClose;

        /// <summary>
        /// The node being moved in, shown or moved out. It is null before the first popup and after
        /// each move-out.
        /// </summary>
        private PopupNode currentPopupNode;

        /// <summary>
        /// Descendants are destroyed first. The node is then unlinked, its tween cancelled and its
        /// popup taken through the remaining callbacks. The popup is detached and RemoveSelf is
        /// called on it, and the container is destroyed last.
        /// </summary>
        private void RemovePopup(PopupNode popupNode)
        {   
            RemoveChildPopups(popupNode);

            var parentPopup = popupNode.parent;
            if (parentPopup != null)
            {
                parentPopup.childs.Remove(popupNode);
            }
            else
            {
                popups.Remove(popupNode);
                onPopupsListChange.SafeCall();
            }
            
            // Unity's bool conversion, which is false for a destroyed Popup as well as for null.
            if (popupNode.popup)
            {
                try
                {
                    // A failing or null provider is only logged, so the rest of the cleanup still
                    // runs.
                    var tweenProvider = popupNode.popup.customTweenProvider ?? popupTweenProvider;
                    tweenProvider.Cancel(popupNode.container);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
                // For example, a node removed mid move-in (Showing) gets OnShowed, OnPrepareToHide
                // and OnHiden in that order. A Queued node gets none of them.
                if (popupNode.state == PopupState.Showing)
                {
                    popupNode.state = PopupState.Showed;
                    popupNode.popup.OnShowed();
                }

                if (popupNode.state == PopupState.Showed)
                {
                    popupNode.state = PopupState.Hideing;
                    popupNode.popup.OnPrepareToHide();
                }

                if (popupNode.state == PopupState.Hideing)
                {
                    popupNode.state = PopupState.Queued;
                    popupNode.popup.OnHiden();
                }

                // The popup is moved out of the container before the container is destroyed, so
                // Destroy does not take the popup GameObject with it.
                popupNode.popup.gameObject.SetActive(false);
                popupNode.popup.transform.SetParentWithoutLoosingLocalTransforms(null);
                
                popupNode.popup.RemoveSelf();
            }
            
            popupNode.state = PopupState.Closed;
            
            if (popupNode.container)
            {
                Destroy(popupNode.container);
            }
            
            popupNode.container = null;
            popupNode.popup = null;
            popupNode.parent = null;
        }
        
        /// <summary>
        /// Throws when a descendant is current. Unlike RemovePopup, this gives children no
        /// lifecycle callbacks and does not cancel their tweens. The list is cleared after the loop
        /// rather than per child, which keeps the indexes valid.
        /// </summary>
        private void RemoveChildPopups(PopupNode parent)
        {
            for (int i = 0, n = parent.childs.Count; i < n; i++)
            {
                var childNode = parent.childs[i];
                if (currentPopupNode == childNode)
                {
                    throw new InvalidOperationException(
                        "Removed child popup is current popup. Thats mean currently removed popup is related with currently displayed popup.");
                }
                
                RemoveChildPopups(childNode);
                    
                if (childNode.popup)
                {
                    childNode.popup.gameObject.SetActive(false);
                    childNode.popup.transform.SetParentWithoutLoosingLocalTransforms(null);
                
                    childNode.popup.RemoveSelf();
                }
            
                if (childNode.container)
                {
                    Destroy(childNode.container);
                }
            
                childNode.container = null;
                childNode.popup = null;
                childNode.parent = null;
            }
            parent.childs.Clear();
        }
        
        /// <summary>
        /// Hides the current node but keeps it in the tree, back in Queued. After the frame-end
        /// delay, current is cleared and TryShowNext shows whatever ranks first, which may be this
        /// same node again.
        /// </summary>
        private void MoveOutCurrentPopupAndShowNext()
        {
            MoveOutCurrentPopupAndShowNextDebug();
            checkingNextPopupToShowInProgress = true;
            if (currentPopupNode.state == PopupState.Showing)
            {
                currentPopupNode.state = PopupState.Showed;
                currentPopupNode.popup.OnShowed();
            }
            if (currentPopupNode.state == PopupState.Showed)
            {
                currentPopupNode.state = PopupState.Hideing;
                currentPopupNode.popup.OnPrepareToHide();
            }
            checkingNextPopupToShowInProgress = false;
            
            MovePopupOut(currentPopupNode,
                () =>
                {
                    //OnComplete
                    
                    checkingNextPopupToShowInProgress = true;
                    if (currentPopupNode.state == PopupState.Hideing)
                    {
                        currentPopupNode.state = PopupState.Queued;
                        currentPopupNode.popup.OnHiden();
                    }
                }, 
                () =>
                {
                    //OnCompleteAfterDelay
                    
                    checkingNextPopupToShowInProgress = false;
                    currentPopupNode = null;
                    TryShowNext();
                });
        }

        [Conditional("UNITY_EDITOR"), Conditional("DEBUG")]
        private void MoveOutCurrentPopupAndShowNextDebug()
        {
            if (currentPopupNode == null)
            {
                throw new InvalidOperationException(
                    "Can't do that - currently is not displayed any popup");
            }
        }
        
        private void MovePopupIn(PopupNode node, Action onComplete)
        {
            MovePopupInDebug(node, onComplete);
            
            // A popup's own provider takes precedence; with neither provider available, the method
            // throws before any state changes.
            var tweenProvider = node.popup.customTweenProvider ?? popupTweenProvider;
            if (tweenProvider == null)
            {
                throw new NullReferenceException("tweenProvider");
            }
            popupChangeInProgress = true;
            
            tweenProvider.MoveIn(node.container, () =>
            {
                //Call next frame – let Unity make blur stuff and other custom stuff in single pass
                ExecuteOnNextFrame(() =>
                {
                    // A node dropped during its move-in (its popup destroyed) leaves the next one's move-in alone.
                    if (node != currentPopupNode) return;
                    // Cleared before onComplete so that the callback can start the next move.
                    popupChangeInProgress = false;
                    if (onComplete != null)
                    {
                        onComplete();
                    }
                }, 1);
            });
        }

        [Conditional("UNITY_EDITOR"), Conditional("DEBUG")]
        private void MovePopupInDebug(PopupNode node, Action onComplete)
        {
            if (node == null)
            {
                throw new ArgumentNullException("Missing popup node");
            }
            if (onComplete == null)
            {
                throw new ArgumentNullException("Missing onComplete");
            }
            if (popupChangeInProgress)
            {
                throw new Exception("Internal error. This should not happen.");
            }
        }

        /// <summary>
        /// onCompleteBeforeDelay runs as soon as the tween ends. popupChangeInProgress is cleared
        /// only at the following frame-end callback, just before onCompleteAfterDelay, so requests
        /// made between the two are deferred.
        /// </summary>
        private void MovePopupOut(PopupNode node, Action onCompleteBeforeDelay, Action onCompleteAfterDelay)
        {
            MovePopupOutDebug(node, onCompleteAfterDelay);
            
            var tweenProvider = node.popup.customTweenProvider ?? popupTweenProvider;
            popupChangeInProgress = true;
            
            tweenProvider.MoveOut(node.container, () =>
            {
                onCompleteBeforeDelay();
                
                //Call next frame – let Unity make blur stuff and other custom stuff in single pass
                ExecuteOnNextFrame(() =>
                {
                    popupChangeInProgress = false;
                    onCompleteAfterDelay();
                }, 1);
            });
        }
        
        [Conditional("UNITY_EDITOR"), Conditional("DEBUG")]
        private void MovePopupOutDebug(PopupNode node, Action onComplete)
        {
            if (node == null)
            {
                throw new ArgumentNullException("Missing popup node");
            }
            if (onComplete == null)
            {
                throw new ArgumentNullException("Missing onComplete");
            }
            if (popupChangeInProgress)
            {
                throw new Exception("Internal error. This should not happen.");
            }
        }
        
        /// <summary>
        /// Without a shadow provider this does nothing.
        /// </summary>
        private void HideShadow(bool animated = true)
        {
            if (popupShadowTweenProvider != null)
            {
                popupShadowTweenProvider.Hide();
            }
        }
        
        private void ShowShadow(bool animated = true)
        {
            if (popupShadowTweenProvider != null)
            {
                popupShadowTweenProvider.Show();
            }
        }

        private void Awake()
        {
        }
        
        private void InitializeInternal()
        {
            // isInitialized is set before the checks, so a later call returns here even if this
            // first one threw.
            if (isInitialized)
            {
                return;
            }
            isInitialized = true;
                
            displayLayer = gameObject.layer;
            
            if (popupsLayer == null)
            {
                throw new NullReferenceException("popupsLayer");
            }
            
            if (popupShadow == null)
            {
                Log.Log(LogPriority.Warning, "popupShadow is null");
            }
            
            // When no IPanel is found, PopupBaseDepth stays 0 and only a warning is logged.
            var panel = popupsLayer.GetComponentByInterface<IPanel>();
            if (panel != null)
            {
                popupLayerBaseDepth = panel.depth;
            }
            else
            {
                Log.Log(LogPriority.Warning, "popupsLayer doesn't contains component implementing IPanel interface - can't get base depth which is used to adjust popups depth");
            }
            
            popupContainer = popupsLayer.transform;
            
            if (popupTweenProvider == null)
            {
                try
                {
                    var providerType = ReflectionUtils.FindType("BouncyScalePopupTween");
                    if (providerType == null)
                    {
                        throw new ArgumentNullException("BouncyScalePopupTween not found");
                    }

                    // The as cast yields null when the found type does not implement
                    // IPopupTweenProvider. Lookup and creation errors are logged, not rethrown.
                    popupTweenProvider = Activator.CreateInstance(providerType) as IPopupTweenProvider;
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            popupTweenProvider.Initialize();
            
            // The shadow provider is created and initialized only when a shadow object is
            // assigned.
            if (popupShadow)
            {
                if (popupShadowTweenProvider == null)
                {
                    try
                    {
                        var shadowProviderType = ReflectionUtils.FindType("FadeInOutPopupShadowTween");
                        if (shadowProviderType == null)
                        {
                            throw new ArgumentNullException("FadeInOutPopupShadowTween not found");
                        }
                        
                        popupShadowTweenProvider = Activator.CreateInstance(shadowProviderType) as IPopupShadowTweenProvider;
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
                popupShadowTweenProvider.Initialize(popupShadow);
            }
        }
        
        private void Start()
        {
            InitializeInternal();
        }

        private void OnEnable()
        {
        }
        
        private void OnDisable()
        {
        }
        
        /// <summary>
        /// Depth-first search that checks each node before its children and returns null when the
        /// popup is absent.
        /// </summary>
        private PopupNode FindPopupNode(Popup popup)
        {
            return FindPopupNodeHelper(popup, popups);
        }
        
        private PopupNode FindPopupNodeHelper(Popup popup, List<PopupNode> popupNodes)
        {
            for (int i = popupNodes.Count, j = 0; j != i; ++j)
            {
                var node = popupNodes[j];
                if (node.popup != popup)
                {
                    var result = FindPopupNodeHelper(popup, node.childs);
                    if (result != null)
                    {
                        return result;
                    }
                }
                else
                {
                    return node;
                }
            }
            return null;
        }

        /// <summary>
        /// Records each node's current index before sorting, so that SortByPriority can break ties
        /// by it. List.Sort is not stable, and this keeps equal-priority nodes in their existing
        /// order. For example, [Normal x, High y] gets indexes 0 and 1 and sorts to [y, x].
        /// </summary>
        private static void SortPopupNodesList(List<PopupNode> popups)
        {
            for (int i = 0, n = popups.Count; i < n; i++)
            {
                popups[i].inQueueIndex = i;
            }
            popups.Sort(SortByPriority);
        }

        /// <summary>
        /// Orders by the numeric Priority value, then by inQueueIndex. Both nodes need a non-null
        /// popup.
        /// </summary>
        private static Comparison<PopupNode> SortByPriority = delegate(PopupNode a, PopupNode b)
        {
            var priorityA = (int)a.popup.Priority;
            var priorityB = (int)b.popup.Priority;
            if (priorityA != priorityB)
            {
                return priorityA < priorityB ? -1 : 1;
            }
            
            var indexInQueueA = a.inQueueIndex;
            var indexInQueueB = b.inQueueIndex;
            if (indexInQueueA != indexInQueueB)
            {
                return indexInQueueA < indexInQueueB ? -1 : 1;
            }

            return 0;
        };
        
        /// <summary>
        /// Reports which node should be current now without changing any state; null when there are
        /// no nodes or all are marked.
        /// </summary>
        private PopupNode GetNewCurrentNodePretentend()
        {
            return GetTopMostActivePopup(popups);
        }
        
        /// <summary>
        /// Returns the result for the first node in list order that yields one, so earlier siblings
        /// always win.
        /// </summary>
        private PopupNode GetTopMostActivePopup(List<PopupNode> nodes)
        {
            PopupNode result = null;
            for (int i = 0, n = nodes.Count; i < n; i++)
            {
                var node = nodes[i];
                
                result = GetTopMostActivePopup(node);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }
        
        /// <summary>
        /// A marked node hides its whole subtree. Otherwise the deepest unmarked descendant is
        /// returned, or the node itself. For example, with popups [A marked, B] and B's children
        /// [C, D], the result is C, or C's own deepest unmarked child.
        /// </summary>
        private PopupNode GetTopMostActivePopup(PopupNode node)
        {
            if (node.shoulbBeClosed)
            {
                return null;
            }
            
            var result = GetTopMostActivePopup(node.childs);
            if (result != null)
            {
                return result;
            }
            
            return node;
        }
        
        /// <summary>
        /// The coroutine belongs to this MonoBehaviour, so deactivating its GameObject before the
        /// wait ends stops it and the action never runs.
        /// </summary>
        private void ExecuteOnNextFrame(Action action, int framesCount = 1)
        {
            StartCoroutine(ExecuteOnNextFrameOperation(action, framesCount));
        }
        
        private IEnumerator ExecuteOnNextFrameOperation(Action action, int framesCount)
        {
            for (var i = 0; i < framesCount; ++i)
            {
                // A WaitForEndOfFrame resumes after the frame in which it was yielded has finished
                // rendering.
                yield return new WaitForEndOfFrame();
            }
            action();
        }
        
        private void Update()
        {
            // Catches a current popup destroyed without ClosePopup. Its move-in callback then
            // returns early and leaves popupChangeInProgress set, which is why the flag is reset
            // here.
            if (currentPopupNode != null && currentPopupNode.popup == null)
            {
                Log.Log(LogPriority.Error,
                    "Popup named '{0}' was destroyed but not closed. Please use Close method in Popup class instead GameObject.Destroy().",
                    currentPopupNode.popupName);
                var node = currentPopupNode;
                // Current is cleared before TryShowNext, whose debug check throws while a current
                // node is still set.
                currentPopupNode = null;
                RemovePopup(node);
                popupChangeInProgress = false;
                TryShowNext();
            }
        }
    }
}
