using UnityEngine;

/// <summary>
/// Sends the event eventName through Evt with argument when its object is clicked, e.g. a
/// language button sends "changeLanguage" with its language code.
/// </summary>
public class UIButtonEvt : MonoBehaviour
{
	public string eventName;
	public string argument;

	void OnClick()
	{
		if (enabled && !string.IsNullOrEmpty(eventName)) Evt<string>.Dispatch(eventName, argument);
	}
}
