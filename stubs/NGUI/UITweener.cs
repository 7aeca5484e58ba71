// Stand-in for the NGUI UI library: UITweener and the tweens (alpha, position, scale, color, height). Each frame's Update
// moves the tween's factor by the frame time; at the end it stops and runs onFinished.
using System.Collections.Generic;
using UnityEngine;

public abstract class UITweener : MonoBehaviour {
	public enum Method { Linear, EaseIn, EaseOut, EaseInOut, ElasticOut }

	/// <summary>The tween whose onFinished handlers are running.</summary>
	public static UITweener current;

	public Method method = Method.Linear;
	public float duration = 1f;
	public List<EventDelegate> onFinished = new List<EventDelegate>();
	float mFactor;

	/// <summary>How far the tween is, 0 at the start and 1 at the end.</summary>
	public float tweenFactor { get { return mFactor; } set { mFactor = Mathf.Clamp01(value); } }

	void Update() {
		mFactor = duration > 0f ? mFactor + Time.deltaTime / duration : 1f;
		if (mFactor < 1f) {
			Sample(mFactor, false);
			return;
		}
		mFactor = 1f;
		Sample(1f, true);
		enabled = false;
		var previous = current;
		current = this;
		EventDelegate.Execute(onFinished);
		current = previous;
	}

	/// <summary>Plays on from where it is towards the end.</summary>
	public void PlayForward() { enabled = true; }

	public void Sample(float factor, bool isFinished) { OnUpdate(Ease(factor), isFinished); }

	float Ease(float f) {
		switch (method) {
			case Method.EaseIn: return f * f;
			case Method.EaseOut: return 1f - (1f - f) * (1f - f);
			case Method.EaseInOut: return f < 0.5f ? 2f * f * f : 1f - 2f * (1f - f) * (1f - f);
			case Method.ElasticOut: return f <= 0f || f >= 1f ? f : Mathf.Pow(2f, -10f * f) * Mathf.Sin((f * 10f - 0.75f) * (2f * Mathf.PI / 3f)) + 1f;
			default: return f;
		}
	}

	/// <summary>Sets the tweened value for the eased factor (past 0..1 for an elastic ease).</summary>
	protected abstract void OnUpdate(float factor, bool isFinished);

	/// <summary>The object's tween of type T (added if missing), restarted from the beginning with this duration.</summary>
	public static T Begin<T>(GameObject go, float duration) where T : UITweener {
		T comp = go.GetComponent<T>();
		if (comp == null) comp = go.AddComponent<T>();
		comp.duration = duration;
		comp.mFactor = 0f;
		comp.enabled = true;
		return comp;
	}
}

public class TweenAlpha : UITweener {
	public float from = 1f, to = 1f;
	UIRect mRect;

	/// <summary>The alpha of the object's UIRect, or of the first one below it.</summary>
	public float value {
		get { return rect != null ? rect.alpha : 1f; }
		set { if (rect != null) rect.alpha = value; }
	}

	UIRect rect {
		get {
			if (mRect == null) mRect = GetComponent<UIRect>() ?? GetComponentInChildren<UIRect>(true);
			return mRect;
		}
	}

	protected override void OnUpdate(float factor, bool isFinished) { value = from + (to - from) * factor; }

	public static TweenAlpha Begin(GameObject go, float duration, float alpha) {
		var comp = Begin<TweenAlpha>(go, duration);
		comp.from = comp.value;
		comp.to = alpha;
		return comp;
	}
}

public class TweenPosition : UITweener {
	public Vector3 from, to;
	public bool worldSpace;

	public Vector3 value {
		get { return worldSpace ? transform.position : transform.localPosition; }
		set { if (worldSpace) transform.position = value; else transform.localPosition = value; }
	}

	protected override void OnUpdate(float factor, bool isFinished) { value = from + (to - from) * factor; }

	public static TweenPosition Begin(GameObject go, float duration, Vector3 pos) { return Begin(go, duration, pos, false); }
	public static TweenPosition Begin(GameObject go, float duration, Vector3 pos, bool worldSpace) {
		var comp = Begin<TweenPosition>(go, duration);
		comp.worldSpace = worldSpace;
		comp.from = comp.value;
		comp.to = pos;
		return comp;
	}
}

public class TweenScale : UITweener {
	public Vector3 from = Vector3.one, to = Vector3.one;

	public Vector3 value { get { return transform.localScale; } set { transform.localScale = value; } }

	protected override void OnUpdate(float factor, bool isFinished) { value = from + (to - from) * factor; }

	public static TweenScale Begin(GameObject go, float duration, Vector3 scale) {
		var comp = Begin<TweenScale>(go, duration);
		comp.from = comp.value;
		comp.to = scale;
		return comp;
	}
}

public class TweenColor : UITweener {
	public Color from = Color.white, to = Color.white;

	/// <summary>The color of the object's widget.</summary>
	public Color value {
		get { var w = GetComponent<UIWidget>(); return w != null ? w.color : Color.white; }
		set { var w = GetComponent<UIWidget>(); if (w != null) w.color = value; }
	}

	protected override void OnUpdate(float factor, bool isFinished) { value = from + (to - from) * factor; }

	public static TweenColor Begin(GameObject go, float duration, Color color) {
		var comp = Begin<TweenColor>(go, duration);
		comp.from = comp.value;
		comp.to = color;
		return comp;
	}
}

public class TweenHeight : UITweener {
	public int from = 100, to = 100;

	/// <summary>The height of the object's widget.</summary>
	public int value {
		get { var w = GetComponent<UIWidget>(); return w != null ? w.height : 0; }
		set { var w = GetComponent<UIWidget>(); if (w != null) w.height = value; }
	}

	protected override void OnUpdate(float factor, bool isFinished) { value = Mathf.RoundToInt(from + (to - from) * factor); }
}

public class SpringPanel : MonoBehaviour { }
