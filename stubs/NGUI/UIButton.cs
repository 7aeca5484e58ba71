// Stand-in for the NGUI UI library: the controls (UIButton, UIEventListener, UIToggle, UIInput, UIProgressBar). A click
// or press is the OnClick / OnPress message sent to the control's object, as NGUI's input sends it.
using System.Collections.Generic;
using UnityEngine;

public class UIButtonColor : UIWidgetContainer { }

public class UIButton : UIButtonColor {
	/// <summary>The button whose handlers are running.</summary>
	public static UIButton current;

	public List<EventDelegate> onClick = new List<EventDelegate>();

	/// <summary>A disabled button ignores clicks.</summary>
	public bool isEnabled { get { return enabled; } set { enabled = value; } }

	protected virtual void OnClick() {
		if (current != null || !isEnabled) return;
		current = this;
		try { EventDelegate.Execute(onClick); } finally { current = null; }
	}
}

public class UIButtonScale : MonoBehaviour { }

public class UIEventListener : MonoBehaviour {
	public delegate void BoolDelegate(GameObject go, bool state);

	public BoolDelegate onPress;

	void OnPress(bool isPressed) { if (onPress != null) onPress(gameObject, isPressed); }
}

public class UIToggle : UIWidgetContainer {
	public List<EventDelegate> onChange = new List<EventDelegate>();
	public bool startsActive;
	bool mValue;
	bool mStarted;

	/// <summary>Setting a new value runs the onChange handlers; before Start it only sets startsActive, as in NGUI.</summary>
	public bool value {
		get { return mStarted ? mValue : startsActive; }
		set {
			if (!mStarted) { startsActive = value; return; }
			if (mValue == value) return;
			mValue = value;
			EventDelegate.Execute(onChange);
		}
	}

	/// <summary>Takes startsActive as its value and tells the handlers.</summary>
	void Start() {
		mStarted = true;
		mValue = !startsActive;
		value = startsActive;
	}

	void OnClick() { if (enabled) value = !value; }
}

public class UIProgressBar : UIWidgetContainer {
	public float value;
}

public class UIInput : MonoBehaviour {
	public List<EventDelegate> onChange = new List<EventDelegate>();
	public List<EventDelegate> onSubmit = new List<EventDelegate>();
	string mValue = "";

	/// <summary>Setting a new text runs the onChange handlers.</summary>
	public string value {
		get { return mValue; }
		set {
			if (value == null) value = "";
			if (mValue == value) return;
			mValue = value;
			EventDelegate.Execute(onChange);
		}
	}
}
