using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Garravel {

/// <summary>
/// Base dialog driven by PopupManager through the states New, Queued, Showing, Showed, Hideing,
/// Queued again and Closed; a closed popup may be queued again.
/// </summary>
public class Popup : MonoBehaviour {

   //##############################################################################
   // Events
   //##############################################################################

   public delegate void PopupAction (Popup popup);

   public event PopupAction onQueued;
   public event PopupAction onShowed;
   public event PopupAction onHiden;
   public event PopupAction onClosed;


   //##############################################################################
   // Properties
   //##############################################################################

   public PopupState popupState { get; private set; }

   /// <summary>
   ///    Gets the parent popup.
   /// 
   ///    The popup manager can organize the queue of popups with the parent -> child relation, where child popup 
   ///    can be showed after his parent popup (in most situation because place holds).
   /// </summary>
   /// <value>The parent popup.</value>
   public Popup ParentPopup {
      // Null once Close has run, because Close clears popupManager before handing the popup to the
      // manager.
      get { return popupManager != null ? popupManager.GetParentPopup (this) : null; }
   }

   //##############################################################################
   // Protected
   //##############################################################################

   public static Dictionary<string, Type> customTweenCache = new Dictionary<string, Type>(); 
   public string customTweenProviderClassName;
   private IPopupTweenProvider _customTweenProvider;
   protected bool ignoreInput; // use this to temporarily ignore all input actions

   protected PopupManager popupManager { get; private set; }

   /// <summary>
   ///    Resets the ignoreInput flag. This method is called in the flow of the popup manager. Don't call it manually.
   /// </summary>
   public void ResetIgnoreInput() {
      ignoreInput = false;
   }

   /// <summary>
   /// The provider is created on the first read with a class name set; the resolved Type, null
   /// included, is cached per name in the static map, so a bad name is looked up only once but logs
   /// an error on every read.
   /// </summary>
   public IPopupTweenProvider customTweenProvider
   {
      get
      {
         if (!string.IsNullOrEmpty(customTweenProviderClassName))
         {
            Type t;
            if (!customTweenCache.TryGetValue(customTweenProviderClassName, out t))
            {
               t = Type.GetType(customTweenProviderClassName);
               customTweenCache[customTweenProviderClassName] = t;
            }
            
            if(t != null)
            {
               // Activator needs a public parameterless constructor on the named type.
               _customTweenProvider = _customTweenProvider ?? Activator.CreateInstance(t) as IPopupTweenProvider;
               if(_customTweenProvider == null)
               {
                  Debug.LogError("Invalid custom tween provider class name - type exists but doesn't implements IPopupTweenProvider.");
               } 
            }
            else
            {
               Debug.LogError("Invalid custom tween provider class name - type doesn't exists.");
            }
         }
         return _customTweenProvider;
      }
   }
   

   //##############################################################################
   // Public
   //##############################################################################

   public virtual void Show (PopupManager popupManager, Popup parentPopup = null) {
      // A second Show while managed is ignored, so a popup cannot be queued twice; popupManager
      // must be set before AdjustDepth, which returns early without it.
      if (this.popupManager == null) {
         this.popupManager = popupManager;
         AdjustDepth ();
         popupManager.ShowPopup (this, parentPopup);
      }
   }

   [ContextMenu("Close")]
   public virtual void Close () {
      // Input is blocked even when the popup was never shown.
      ignoreInput = true;
      if (popupManager != null) {
         var pm = popupManager;
         // Cleared before ClosePopup so a reentrant Close from a callback does nothing.
         popupManager = null;
         pm.ClosePopup (this);
      }
   }


   /// <summary>
   ///    Called when popup is created
   /// </summary>
   /// <param name="layer">Layer.</param>
   public virtual void Setup (int layer) {}


   public virtual void OnPrepareToShow () {
      ignoreInput = true;
      // Debug builds only: throws unless the popup is Queued.
      CheckCurrentState(PopupState.Showing, PopupState.Queued);
      ChangeState(PopupState.Showing);
   }


   public virtual void OnQueued () {
      ignoreInput = true;
      // Accepts Closed so a pooled popup can be queued again after reuse.
      CheckCurrentState(PopupState.Queued, PopupState.New, PopupState.Closed);
      ChangeState(PopupState.Queued);
      if (onQueued != null) {
         onQueued (this);
      }
   }


   public virtual void OnShowed () {
      ignoreInput = false;
      CheckCurrentState(PopupState.Showed, PopupState.Showing);
      ChangeState(PopupState.Showed);
      if (onShowed != null) {
         onShowed (this);
      }
   }


   public virtual void OnPrepareToHide () {
      ignoreInput = true;
      CheckCurrentState(PopupState.Hideing, PopupState.Showed);
      ChangeState(PopupState.Hideing);
   }


   public virtual void OnHiden () {
      // Hiding returns the popup to Queued rather than Closed, so it can be shown again later.
      CheckCurrentState(PopupState.Queued, PopupState.Hideing);
      ChangeState(PopupState.Queued);
      if (onHiden != null) {
         onHiden (this);
      }
   }


   protected virtual void OnClosed () {
      // Original panel depths are restored first, so a pooled popup starts from its prefab depths.
      ResetDepth ();
      CheckCurrentState(PopupState.Closed, PopupState.Queued);
      ChangeState(PopupState.Closed);
      if (onClosed != null) {
         onClosed (this);
      }
   }


   protected virtual void OnEscapeButton () {
   }


   public virtual PopupPriority Priority {
      get { return PopupPriority.Normal; }
   }

   /// <summary>
   ///    When this popup belongs to parent popups, it determine if this popup should be destroyed with parent popup.
   ///    If the parent popup template knows about this child, it instantly destroys child on parent close, so 
   ///    DeatachOnParentClose will be usally false. Otherwise set DeatachOnParentClose true and PopupManager 
   ///    will destroy popup and keep this popup queue in continuity.
   /// </summary>
   public virtual bool DeatachOnParentClose { get { return false; } }

   /// <summary>
   /// Runs OnClosed, which throws in debug builds unless the state is Queued, then pools the object
   /// if it has a PoolElement, otherwise destroys it.
   /// </summary>
   public virtual void RemoveSelf () {
      popupManager = null;
      OnClosed ();
      var poolElement = GetComponent<PoolElement>();
      if(poolElement != null)
      {
         poolElement.ReturnToPool();
      }
      else
      {
         Destroy (gameObject);
      }
   }

   //##############################################################################
   // Protected
   //##############################################################################

   protected virtual void Awake () { }

   protected virtual void Start () { }

   protected virtual void OnEnable () {
      // Subscribed only while enabled, so hidden or pooled popups do not react to escape.
      ApplicationUtils.onEscapeButtonClick += OnEscapeButton;
   }
    
   protected virtual void OnDisable () {
      ApplicationUtils.onEscapeButtonClick -= OnEscapeButton;
   }

   //##############################################################################
   // AdjustableDepth
   //
   // This popup implementation supports multiple popup on top (network loader, 
   // error popup). Set defined depth for each panel recursively started on 
   // adjustAbleDepthPath. Depth values T 0 - 2000 suitable for popup accros 
   // whole application life-cycle.
   //
   //##############################################################################
   private Dictionary<IPanel, int> adjustedPanelDepths;

   /// <summary>
   /// Creates an index with widget depths for this popup.
   /// </summary>
   protected virtual void AdjustDepth () {
      if (popupManager == null) return;
      var baseDepth = popupManager.PopupBaseDepth;
      // Original depths are recorded once per panel, so repeated calls shift from the original
      // value and never stack offsets; e.g. base 1000 and original 5 always gives 1005.
      transform.VisitComponentInHierarchy<Component> (cPanel => {
         var panel = cPanel as IPanel;
         if (panel != null) {
            if (adjustedPanelDepths == null) {
               adjustedPanelDepths = new Dictionary<IPanel, int> ();
            }
            int originalDepth;
            if (!adjustedPanelDepths.TryGetValue (panel, out originalDepth)) {
               originalDepth = panel.depth;
               adjustedPanelDepths[panel] = originalDepth;
            }

            panel.depth = baseDepth + originalDepth;
         }
      });
   }


   protected virtual void ResetDepth () {
      if (adjustedPanelDepths == null) return;
      foreach (var element in adjustedPanelDepths) {
         var panel = element.Key;
         var depth = element.Value;
         if (panel != null) {
            panel.depth = depth;
         }
      }
      // Cleared so the next AdjustDepth records fresh originals.
      adjustedPanelDepths = null;
   }

   //##############################################################################
   // Protected
   //##############################################################################

   protected virtual void OnDestroy () {
      // Drops subscribers and the custom tween provider's objects, so a destroyed popup keeps nothing alive.
      onQueued = null;
      onShowed = null;
      onHiden = null;
      onClosed = null;
      if (_customTweenProvider != null) {
         _customTweenProvider.Cleanup ();
      }
   }

   // This debug code will contribute to clean flow off state changes - showed -> hiding -> queued but wasn't showed etc
   protected void ChangeState(PopupState newState) {
      ChangeStateDebug(newState);
      ChangeStateVerboseg(newState);
      popupState = newState;
   }


   /// <summary>
   /// These checks are compiled out outside the editor and DEBUG builds, so release builds allow
   /// any transition.
   /// </summary>
   [Conditional("UNITY_EDITOR")][Conditional("DEBUG")]
   void ChangeStateDebug (PopupState newState) {
      if (popupState == newState) {
         // Setting the current state again counts as a flow error.
         throw new InvalidOperationException ("This same state is set more than once.");
      }
   }


   [Conditional("VERBOSE_LOG")]
   void ChangeStateVerboseg (PopupState newState) {
      Dev.VerboseLog(string.Format("Popup change state '{0}' -> '{1}'", popupState, newState));
   }


   
   [Conditional("UNITY_EDITOR")][Conditional("DEBUG")]
   protected void CheckCurrentState (PopupState nextState, params PopupState[] validStates) {
      var popupSt = popupState;
      for (int i = 0, l = validStates.Length; i < l; i++) {
         var validState = validStates[i];
         if (popupSt == validState) {
            return;
         }
      }
      throw new InvalidOperationException(string.Format("Can't change state to '{0}' from current '{1}'", nextState, popupState));
   }
}

}
