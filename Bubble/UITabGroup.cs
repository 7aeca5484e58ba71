/*
 * Runs a set of tabs where clicking a tab object shows its panel and hides the others. On enable
 * it wires each tab's click handler and opens the tab flagged toggledAtStart, or forceTab if one
 * was set beforehand, then clears forceTab. Toggle also deactivates the disableOnClick objects and
 * moves the selected state of UISelectBase components from the previous tab object to the new one,
 * and disabling the group hides every panel.
 */
using Garravel;
using UnityEngine;
using System.Collections.Generic;

public class UITabGroup : MonoBehaviour {

    [SerializeField]
    public List<UITabConfig> tabs = new List<UITabConfig>();

    [SerializeField]
    public List<GameObject> disableOnClick = new List<GameObject>();

    public GameObject testPrefab;

    [System.Serializable]
    public class UITabConfig {
        public GameObject tabObject;
        public GameObject panelObject;
        public bool toggledAtStart;
    }

    [System.NonSerialized]
    [HideInInspector]
    public UITabGroup.UITabConfig forceTab = null;

    /// <summary>
    /// Index of the tab whose selectables are marked selected; -1 until the first toggle and kept
    /// across disable and enable.
    /// </summary>
    private int currentIndex = -1;

    

    public UITabConfig GetTabConfig(GameObject panelObject) {
        foreach (var tmpTab in this.tabs) {
            if (tmpTab.panelObject == panelObject) return tmpTab;
        }
        return null;
    }

    void OnEnable() {
        for (int i = 0; i < this.tabs.Count; i++) {
            // Copied per iteration so each click handler captures its own index rather than the
            // shared loop variable.
            var index = i;
            var tab = this.tabs[i];

            // If several tabs are flagged toggledAtStart, each is toggled in turn and the last one
            // stays open.
            if ((tab.toggledAtStart && this.forceTab == null) || this.forceTab == tab) {
                Toggle(i, false);
            }

            // The handler is assigned rather than added, so re-enabling replaces it instead of
            // stacking handlers.
            tab.tabObject.SafeComponent<UIButtonDelegate>().onClickHandler = () => {
                this.Toggle(index, true);
            };
        }

        this.forceTab = null;
    }

    void OnDisable() {
        foreach (var tmpTab in this.tabs) {
            if (tmpTab.panelObject) {
                tmpTab.panelObject.SetActive(false);
            }
        }
    }

    private void Toggle(int indexToActive, bool onEnable) {
        foreach (var tmpObject in this.disableOnClick) {
            tmpObject.SetActive(false);
        }

        var tabConfig = this.tabs[indexToActive];

        foreach (var tmpTab in this.tabs) {
            if (tmpTab.panelObject) {
                // Panels are compared by reference, so tabs sharing one panel object all leave it
                // active.
                tmpTab.panelObject.SetActive(tmpTab.panelObject == tabConfig.panelObject);
            }
        }

        if (this.currentIndex >= 0) {
            var currentConfig = this.tabs[this.currentIndex];
            var currentSelectables = currentConfig.tabObject.GetComponents<UISelectBase>();
            foreach (var tmpSelectable in currentSelectables) {
                tmpSelectable.selected = false;
            }
        }

        this.currentIndex = indexToActive;

        if (this.currentIndex >= 0) {
            var currentConfig = this.tabs[this.currentIndex];
            var currentSelectables = currentConfig.tabObject.GetComponents<UISelectBase>();
            foreach (var tmpSelectable in currentSelectables) {
                tmpSelectable.selected = true;
            }
        }
    }
}
