/*
 * Switches the game language when a "changeLanguage" event carries a language code. Cultures are
 * cached by code from LocalisationManager on enable. A blocking critical popup is shown, and only
 * once it is visible does the switch happen: change the culture, reset font references in stages
 * while unloading unused assets, then close the popup and dispatch languageDidChangeEvent.
 */
using System.Collections.Generic;
using UnityEngine;
using QuaravelPrivate;
using Garravel;
using Quaravel.Localisation;

public class LanguageSwitcher : MonoBehaviour
{
	public const string changeLanguageEvent = "changeLanguage";
	public const string languageDidChangeEvent = "languageDidChangeEvent";

	GenericPopupWithOneButton loadingPopup = null; 

	Dictionary<string, QuaravelCultureInfo> cultures = new Dictionary<string, QuaravelCultureInfo>();

    void OnEnable()
    {
		EvtBase<EvtDelegate<string>>.Register(changeLanguageEvent, ChangeLang);

		cultures.Clear();
		
		var localisation = LocalisationManager.Instance;
		
		foreach (var culture in localisation.AllSupportedCultures)
		{
			// Dictionary.Add throws if two supported cultures share a language code.
			cultures.Add(culture.LanguageCode, culture);
		}
    }

    void OnDisable()
    {
		EvtBase<EvtDelegate<string>>.Unregister(changeLanguageEvent, ChangeLang);
    }

	void ChangeLang(string code)
	{
		// A non-null popup means a switch is in progress, so requests arriving meanwhile are
		// dropped.
		if(loadingPopup != null)
		{
			return;
		}

		var localisation = LocalisationManager.Instance;

		QuaravelCultureInfo culture = null;

		if(cultures.TryGetValue(code, out culture))
		{
			loadingPopup = ApplicationManager.instance.popupFactory.Show("generic_1_button_without_hint") as GenericPopupWithOneButton;
			loadingPopup.SetTitleLocalizationKey("switching_lang.title");
			loadingPopup.SetMessageLocalizationKey("switching_lang.description");
			loadingPopup.SetButton1Enabled(false);
			loadingPopup.SetCloseButtonEnable(false);
			loadingPopup.SetDecorationType(GenericPopupWithOneButton.DecorationType.None);
			loadingPopup.SetHint(null);
			loadingPopup.priority = PopupPriority.Critical;

			loadingPopup.onShowed += (a) =>
			{
				localisation.ChangeCulture(culture);

				UIManagedFont.ResetAllReferences();
				AssetBundleFont.ResetAllReferences(() =>
				{
					Resources.UnloadUnusedAssets();

					AssetBundleStoreFont.ResetAllReferences(() =>
					{
						Resources.UnloadUnusedAssets();

						// Unity's destroyed-object check; if the switcher was destroyed during the
						// asynchronous font resets, the popup is left alone and no event is
						// dispatched.
						if(this == null)
						{
							return;
						}

						if (loadingPopup != null)
						{
							loadingPopup.Close();
							loadingPopup = null;
						}

						Evt.Dispatch(languageDidChangeEvent);
					});
				});

				Resources.UnloadUnusedAssets();
			};


		}
		else
		{
			Debug.LogError("Can not change language to " + code);
		}
	}

}
