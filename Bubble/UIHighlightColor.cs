using UnityEngine;
using System.Collections.Generic;

public class UIHighlightColor : UIWidgetContainer {
	/// <summary>
	/// The game object to tween
	/// </summary>
	public GameObject tweenTarget;
	/// <summary>
	/// The default color.
	/// </summary>
	public Color defaultColor = Color.white;
	/// <summary>
	/// The highlight color.
	/// </summary>
	public Color highLightColor = Color.yellow;
	/// <summary>
	/// The duration of the tween
	/// </summary>
	public float duration = 0.2f;
	/// <summary>
	/// List of special colors when the highlightKey is used they will override all other highlights
	/// </summary>
	[System.Serializable]
	public class Highlight {
		public Color highlightColor = Color.yellow;
		public string key = string.Empty;
	}
	/// <summary>
	/// Cleared in Awake once copied into specialColors, so later edits have no effect.
	/// </summary>
	public Highlight[] specialHighlights;

	/// <summary>
	/// The special colors.
	/// </summary>
	Dictionary<string, Color> specialColors = new Dictionary<string, Color>();
	/// <summary>
	/// Highlight key the keyword to look up the highlight color fromt he specialHighlights collection
	/// </summary>
	private string _highlightKey = string.Empty;
	public string highlightKey{
		set{
			// Keys not found in specialColors are ignored; null or empty clears the key and
			// returns to highLightColor.
			if(!string.IsNullOrEmpty(value) && !specialColors.ContainsKey(value)) return;
			string before = _highlightKey;
			_highlightKey = value;
			// Before Start has run, the colour is applied without tweening.
			if(_highlightKey != before) UpdateColor(!started);
		}
	}
	private bool _highlight;
	/// <summary>
	/// Gets or sets a value indicating whether this <see cref="UIHighlightColor"/> highlight 
	/// </summary>
	/// <value><c>true</c> if highlight; otherwise, <c>false</c>.</value>
	public bool highlight
	{
		get
		{
			return _highlight;
		}
		set
		{
			bool before = _highlight;
			bool immediate = !started;
			started = true;
			_highlight = value;
			if( _highlight != before ) UpdateColor(immediate);
		}
	}
	/// <summary>
	/// Awake is called when the script instance is being loaded.
	/// </summary>
	void Awake(){
		specialColors.Clear();
		// Duplicate keys keep the colour of the last entry.
		foreach(Highlight highlight in specialHighlights){
			if(specialColors.ContainsKey(highlight.key)){
				specialColors[highlight.key] = highlight.highlightColor;
			}else{
				specialColors.Add(highlight.key, highlight.highlightColor);
			}
		}
		// Null here, so Awake must run only once per instance.
		specialHighlights = null;
	}
	/// <summary>
	/// Highlight at start.
	/// </summary>
	public bool highlightAtStart;
	/// <summary>
	/// Variable to make sure Start only get's called once.
	/// </summary>
	bool started = false;
	/// <summary>
	/// Start this instance.
	/// </summary>
	void Start(){
		if(!started){
			// Runs through the highlight setter, so the colour is applied immediately, since
			// started is still false.
			highlight = highlightAtStart;
			started = true;
		}
	}
	/// <summary>
	/// Updates the color based on the current highlight value
	/// </summary>
	public void UpdateColor(bool immediate)
	{
		if (tweenTarget)
		{
			// Makes sure highlightAtStart is applied before the first colour is computed, even
			// when called ahead of Unity's Start.
			Start();
			Color toColor = highlight ? (string.IsNullOrEmpty(_highlightKey) ? highLightColor : specialColors[_highlightKey]) : defaultColor;
			// Uses a fixed 0.15 second tween; the duration field is not read here.
			TweenColor tweenColor = TweenColor.Begin(tweenTarget, 0.15f, toColor);
			if(tweenColor != null && immediate){
				// Immediate mode jumps to the final colour and stops the tween.
				tweenColor.value = toColor;
				tweenColor.enabled = false;
			}
		}
	}
} // end class 
