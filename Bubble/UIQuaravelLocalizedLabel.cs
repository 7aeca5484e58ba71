using Quaravel.Localisation;
using UnityEngine;

/// <summary>
/// Keeps the NGUI label beside it in the text of a localisation key, also after each culture change.
/// </summary>
[RequireComponent(typeof(UILabel))]
public class UIQuaravelLocalizedLabel : MonoBehaviour
{
	[SerializeField]
	private string localizationKey = string.Empty;

	private object[] arguments = new object[0];

	private void Awake()
	{
		this.RegisterCultureChangedEvent(OnCultureChanged, LocalisationManager.Priority.Low);
	}

	private void Start()
	{
		OnCultureChanged(null);
	}

	private void OnDestroy()
	{
		this.UnregisterCultureChangedEvent(OnCultureChanged);
	}

	public void SetLocalizationKey(string key, params object[] args)
	{
		localizationKey = key;
		arguments = args ?? new object[0];
		OnCultureChanged(null);
	}

	private void OnCultureChanged(QuaravelCultureInfo culture)
	{
		if (!string.IsNullOrEmpty(localizationKey))
		{
			GetComponent<UILabel>().text = localizationKey.Localize(arguments);
		}
	}
}
