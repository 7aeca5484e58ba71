/*
 * Registers itself as the localization, prefix and version provider of the
 * AssetBundleManagerWithDependencies on the same GameObject when it wakes. Localized strings and
 * the language code come from the LocalisationManager. Culture changes received while the
 * component is enabled are forwarded to the callbacks the bundle manager registers. Prefix lookups
 * accept only the name "res" and answer with ResolutionDetector's prefixes, while the version
 * string and its packed integer form are each computed once and cached.
 */
using System;
using UnityEngine;
using Garravel;
using Quaravel.Localisation;

[RequireComponent(typeof(AssetBundleManagerWithDependencies))]
public class Match3AssetBundlesConfigProvider :
    MonoBehaviour,
    ILocalizationProvider,
    IAssetBundlePrefixesProvider,
    IVersionProvider
{
    private System.Action onLanguageChange;

    #region ILocalizationProvider Implementation
    public void RegisterLanguageChangeCallback(System.Action onLanguageChange)
    {
        // Delegate combining: registering the same callback twice makes it run twice per change,
        // and each unregister removes one registration.
        this.onLanguageChange += onLanguageChange;
    }

    public void UnregisterLanguageChangeCallback(System.Action onLanguageChange)
    {
        this.onLanguageChange -= onLanguageChange;
    }

    public string GetLocalized(string key)
    {
        return key.Localize();
    }

    public string Language
    {
        get { return LocalisationManager.Instance.CurrentlyLoadedCulture.LanguageCode; }
    }
    #endregion

    #region IAssetBundlePrefixesProvider Implementation
    public string GetValueForPrefix(string name)
    {
        CheckPrefixName(name);
        return ResolutionDetector.resolutionPrefix;
    }

    public string[] GetFallbackValuesForPrefix(string name)
    {
        CheckPrefixName(name);
        return ResolutionDetector.fallbackPrefixes;
    }

    private static void CheckPrefixName(string name)
    {
        // Ordinal comparison, so the check is case-sensitive: "Res" throws just like any other
        // name.
        if (!System.String.Equals("res", name, StringComparison.Ordinal))
        {
            throw new System.ArgumentException(System.String.Format("Unsuported prefix name '{0}'.", name));
        }
    }
    #endregion

    /// <summary>
    /// -1 means not yet computed; any other value is returned as is.
    /// </summary>
    private int cachedVersionNumber = -1;
    public int VersionNumber
    {
        get
        {
            if (cachedVersionNumber != -1)
            {
                return cachedVersionNumber;
            }
            cachedVersionNumber = 0;
            var coef = 1;
            // Parts are read from last to first, each worth 1000 times the one after it; if "." is
            // among the separators, "1.2.3" gives 3 + 2*1000 + 1*1000000 = 1002003.
            string[] versionStringParts = VersionString.Split(VersionInfo.VERSION_NUMBER_SEPARATORS, StringSplitOptions.RemoveEmptyEntries);
            for (int i = versionStringParts.Length - 1; i >= 0; i--)
            {
                string versionStringPart = versionStringParts[i];
                int versionNumberPart;
                // Non-numeric parts are skipped without raising the multiplier, and a part of 1000
                // or more spills into the next part's range.
                if ( int.TryParse(versionStringPart, out versionNumberPart) )
                {
                    cachedVersionNumber += versionNumberPart * coef;
                    coef *= 1000;
                }
            }

            return cachedVersionNumber;
        }
    }

    private string cachedVersionString;
    public string VersionString
    {
        get
        {
            // A null or empty version from VersionInfo is not cached, so the lookup repeats on the
            // next read.
            if (!string.IsNullOrEmpty(cachedVersionString))
            {
                return cachedVersionString;
            }

            var version = VersionInfo.GetDefaultVersionInfo();
            if( version != null )
            {
                cachedVersionString = version.version;
            }
            else
            {
                // Fallback used when no default version info exists.
                cachedVersionString = "0.0.1";
            }
            return cachedVersionString;
        }
    }

    private void Awake()
    {
        var manager = GetComponent<Garravel.AssetBundleManagerWithDependencies>();
        manager.localizationProvider = this;
        manager.prefixProvider = this;
        manager.versionProvider = this;
    }

    private void OnEnable()
    {
        // Paired with OnDisable, so culture events reach this component only while it is enabled.
        LocalisationManager.Instance.RegisterCultureChangedEvent(OnCultureChange, LocalisationManager.Priority.Normal);
    }

    private void OnDisable()
    {
        // Skips unregistering when no manager instance exists.
        if (LocalisationManager.HasInstance)
        {
            LocalisationManager.Instance.UnregisterCultureChangedEvent(OnCultureChange);
        }
    }

    private void OnCultureChange(QuaravelCultureInfo culture)
    {
        // The culture argument is ignored; listeners only learn that the language changed.
        if (onLanguageChange != null)
        {
            onLanguageChange();
        }
    }
}
