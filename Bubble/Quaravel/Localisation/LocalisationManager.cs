/*
 * Runs the localisation system as a single MonoBehaviour that survives scene loads. On first
 * access, Awake loads the culture list and the available-languages document from Resources, parses
 * the built-in master language once and sets up a server connection and a language version
 * controller. It then builds the set of supported cultures and loads a language, trying the saved
 * preference first, then the system culture, then the default. Loaded values back GetTextValue and
 * HasTextValue, while ConvertForRendering reorders right-to-left output. A culture change notifies
 * registered callbacks in priority order and stores the choice in PlayerPrefs, and downloaded
 * updates come back through LanguageUpdated, which rebuilds the supported list and reloads the
 * current language.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;

using Quaravel.Localisation;

using UnityEngine;

namespace Quaravel.Localisation
{
    public class LocalisationManager : MonoBehaviour
    {
        /// <summary>
        /// Keeps the owner in a UnityEngine.Object field when it is one, so that Unity's overloaded
        /// null check applies and callbacks whose owner has been destroyed are skipped. An object
        /// reference would only catch a real null.
        /// </summary>
        private struct ChangeCultureEventWrapper
        {
            static readonly System.Type _unityObject = typeof(UnityEngine.Object);
            public Action<QuaravelCultureInfo> Callback;
            public Priority PriorityLevel;
            private object _owner;
            private bool _isUnityObject;
            private UnityEngine.Object _unityObjectOwner;
            public object Owner
            {
                get
                {
                    if (_isUnityObject)
                        return _unityObjectOwner;
                    return _owner;
                }
                set
                {
                    // The sender has already been checked for null in RegisterCultureChangedEvent;
                    // GetType on a null value would throw.
                    if (value.GetType().IsSubclassOf(_unityObject))
                    {
                        _unityObjectOwner = (UnityEngine.Object)value;
                        _owner = null;
                        _isUnityObject = true;
                    }
                    else
                    {
                        _owner = value;
                        _unityObjectOwner = null;
                        _isUnityObject = false;
                    }
                }
            }
            public void Invoke(QuaravelCultureInfo pChangedCulture)
            {
                if (_isUnityObject)
                {
                    if (_unityObjectOwner != null)
                    {
                        Callback(pChangedCulture);
                    }
                }
                else
                {
                    if (_owner != null)
                    {
                        Callback(pChangedCulture);
                    }
                }
            }
        }


		/// <summary>
		/// Callbacks are sorted in ascending order of these values, so High (1) runs before Normal
		/// (2), which runs before Low (3).
		/// </summary>
		public enum Priority
		{
			High = 1,
			Normal = 2,
			Low = 3
		}
		
        private static LocalisationManager _instance;
        private static VersionNumber? _sdkVersion;

        private bool _isSystemCultureSupported;
        private bool _isDevelopmentBuild;
        private bool _superDevelopmentBuildOverride;
        private bool _isUsingDownloadedCulture;

        private CultureInfoCollection _allCultures;
        private QuaravelCultureInfo _currentlyLoadedCulture;
        private QuaravelCultureInfo _systemCulture;
        private QuaravelCultureInfo _defaultCulture;
        private LanguageVersionController _languageVersionController;
        private System.Globalization.CultureInfo _numberFormatter;
        private AvailableLanguagesDocument _availableLanguagesDocument;
        /// <summary>
        /// Keyed by language code. It holds built-in codes first and then downloaded ones, and each
        /// code appears only once.
        /// </summary>
        private Dictionary<string, QuaravelCultureInfo> _supportedCultures = new Dictionary<string, QuaravelCultureInfo>();
        /// <summary>
        /// The master language parsed from built-in resources in Awake. It is the reference key set
        /// for fallback filling and is copied when the default culture loads from resources.
        /// </summary>
        private Dictionary<string, string> _masterBuiltInLanguage = new Dictionary<string, string>();
        
        private Rect developmentBuildDisclaimerRect;
        private bool _verboseLogging;
        /// <summary>
        /// Replaced as a whole on each successful load, so callers holding the dictionary returned
        /// by AllLanguageValues keep the old language.
        /// </summary>
        private Dictionary<string, string> _languageValues;
        private List<ChangeCultureEventWrapper> _cultureChangedEvents = new List<ChangeCultureEventWrapper>();
		private static readonly string ServerAddress = "api.localisation.example";
		private static readonly string ServerPort = "443";
		private static readonly bool IsSSL = true;
		
		/// <summary>
		/// The PlayerPrefs key that stores the language code of a culture picked at runtime. Its
		/// presence makes startup try that code before the system culture.
		/// </summary>
		private static readonly string LanguageChangedRuntimeSaveKey = "quaravel_localisation_override_runtime";

        public static bool HasInstance
        {
            get
            {
                return _instance != null;
            }
        }

        public static LocalisationManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    if (_instance == null)
                    {
                        // AddComponent runs Awake straight away on this new active object, so all
                        // loading happens inside the first Instance access and Awake also assigns
                        // _instance.
                        GameObject managerObj = new GameObject("LocalisationManager");
                        _instance = managerObj.AddComponent<LocalisationManager>();
                        GameObject.DontDestroyOnLoad(managerObj);
                    }
                }
                return _instance;
            }
        }

        public static VersionNumber SDKVersion
        {
            get
            {
                if (!_sdkVersion.HasValue)
                {
                    _sdkVersion = new VersionNumber(1, 2, "R2");
                }
                return _sdkVersion.Value;
            }
        }

        /// <summary>
        /// Registering the same sender or callback again adds a further entry, so the callback will
        /// run once for each registration.
        /// </summary>
        public static void RegisterCultureChangedEvent(object pSender, Action<QuaravelCultureInfo> pCallback, Priority pPriority = Priority.Normal)
        {
            if (pSender == null)
            {
                Debug.LogError("(Localisation) Cannot register a sender that is null");
                return;
            }

            if(pCallback == null)
            {
                Debug.LogError("(Localisation) Cannot register a callback that is null");
                return;
            }

            ChangeCultureEventWrapper wrapper = new ChangeCultureEventWrapper();
            wrapper.Owner = pSender;
            wrapper.Callback = pCallback;
            wrapper.PriorityLevel = pPriority;
            Instance._cultureChangedEvents.Add(wrapper);
        }

        /// <summary>
        /// Removes only the most recently added entry whose owner is the sender, whatever the
        /// callback is. A null callback makes the call do nothing.
        /// </summary>
        public static void UnregisterCultureChangedEvent(object pSender, Action<QuaravelCultureInfo> pCallback)
        {
            if(_instance != null && pCallback != null)
            {
                for(int i = _instance._cultureChangedEvents.Count - 1; i >= 0; i--)
                {
                    ChangeCultureEventWrapper wrapper = _instance._cultureChangedEvents[i];
                    if (pSender == wrapper.Owner)
                    {
                        _instance._cultureChangedEvents.RemoveAt(i);
                        break;
                    }
                }
            }
        }

        public bool VerboseLogging
        {
            get
            {
                return _verboseLogging;
            }
            set
            {
                _verboseLogging = value;
            }
        }

        public bool IsDevelopmentBuild
        {
            get
            {
                return _isDevelopmentBuild;
            }
        }

        public bool IsSuperDevelopmentBuild
        {
            get
            {
                return _superDevelopmentBuildOverride; 
            }
        }

        public bool IsUsingDownloadedCulture
        {
            get
            {
                return _isUsingDownloadedCulture;
            }
        }

        public IDictionary<string, string> AllLanguageValues
        {
            get
            {
                return _languageValues;
            }
        }

        public IEnumerable<QuaravelCultureInfo> AllSupportedCultures
        {
            get
            {
                return _supportedCultures.Values;
            }
        }

        public bool IsSystemCultureSupported
        {
            get
            {
                return _isSystemCultureSupported;
            }
        }

        public QuaravelCultureInfo CurrentlyLoadedCulture
        {
            get
            {
                return _currentlyLoadedCulture;
            }
        }

        /// <summary>
        /// A second manager, for example one placed in a scene after the lazy instance exists,
        /// destroys its own GameObject and skips all initialisation.
        /// </summary>
        void Awake()
        {
            if (_instance == null)
            {
                _instance = this;
            }
            else
            {
                Destroy(this.gameObject);
                return;
            }

            if(Debug.isDebugBuild || UnityEngine.Application.isEditor)
            {
                _isDevelopmentBuild = true;
            }
            if(_verboseLogging)
            {
                Debug.Log("(Localisation) IsDevelopmentBuild: " + _isDevelopmentBuild);
            }

            // InvariantCulture is read-only, and cloning gives a writable copy whose number format
            // LoadLanguage overwrites for each loaded culture.
            _numberFormatter = System.Globalization.CultureInfo.InvariantCulture.Clone() as System.Globalization.CultureInfo;

            _allCultures = Resources.Load<CultureInfoCollection>(RuntimeWorkspaceData.GetAllCultureCollectionFilePath());
            if (_allCultures == null)
            {
                Debug.LogError("(Localisation) The list of all culture infos is not available. Something went wrong with the loading. Aborting.");
                // An early return leaves the manager with no loaded culture, so GetTextValue
                // returns its error value and ConvertForRendering passes strings through
                // unchanged.
                return;
            }

            TextAsset languageDocument = Resources.Load<TextAsset>(RuntimeWorkspaceData.GetAvailableLanguagesFilePath(_isDevelopmentBuild));
            _availableLanguagesDocument = AvailableLanguagesDocument.Deserialize(languageDocument.text);

            if (_availableLanguagesDocument == null)
            {
                Debug.LogError("(Localisation) The list of available languages is not available. Something went wrong with the loading. Aborting.");
                return;
            }
            
            // The document can force a development build on its own. When that changes the flag,
            // the document is reloaded from the development path so later paths use the same
            // setting.
            if(_availableLanguagesDocument.IsDevelopmentBuild)
            {
                _superDevelopmentBuildOverride = true;
                bool developmentBuildChanged = !_isDevelopmentBuild;
                _isDevelopmentBuild = true;
                // The disclaimer rectangle is 270 by 50 at the bottom-right corner and is computed
                // once from the screen size at this point.
                developmentBuildDisclaimerRect = new Rect(Screen.width - 270, Screen.height - 50, 270, 50);
                if (developmentBuildChanged)
                {
                    languageDocument = Resources.Load<TextAsset>(RuntimeWorkspaceData.GetAvailableLanguagesFilePath(_isDevelopmentBuild));
                    _availableLanguagesDocument = AvailableLanguagesDocument.Deserialize(languageDocument.text);
                }
                Debug.LogWarning("Development build is overridden. This is a \" super \" development build. You need to change your project/build settings to remove this");
            }

            _systemCulture = _allCultures.GetSystemLanguage();
            _defaultCulture = _allCultures.FindCultureInfoByLanguageCode(RuntimeWorkspaceData.MasterLanguageCode);
            if (_systemCulture == null)
            {
                Debug.LogError("(Localisation) Failed to retrieve the system language");
            }
            if (_defaultCulture == null)
            {
                Debug.LogError("Project will probably not function correctly! (Localisation) Failed to retrieve the default culture. Language code: " + RuntimeWorkspaceData.MasterLanguageCode);
            }
            else
            {
                // Parsed only once here; CreateFallbackKeys and LoadLanguage reuse this dictionary
                // instead of reading the resource again.
                TextAsset masterLanguageFile = Resources.Load<TextAsset>(RuntimeWorkspaceData.GetLanguageFilePath(_defaultCulture.LanguageCode, _isDevelopmentBuild));
                if (masterLanguageFile == null)
                {
                    Debug.LogError("Project will probably not function correctly! Failed to load the default language!");
                }
                else
                {
                    _masterBuiltInLanguage.Clear();
                    LanguageFileParser.ParseLanguageData(masterLanguageFile.text, ref _masterBuiltInLanguage);
                }
            }

            if(_verboseLogging)
            {
                Debug.Log("(Localisation) System culture - " + (_systemCulture != null ? _systemCulture.ToString() : "NOT FOUND"));
                Debug.Log("(Localisation) Default culture - " + (_defaultCulture != null ? _defaultCulture.ToString() : "NOT FOUND"));
            }

            // Uses an existing connection component on this object or its children if there is
            // one, and adds one otherwise.
            ServerConnectionRuntime connectionRuntime = GetComponentInChildren<ServerConnectionRuntime>();
            if(connectionRuntime == null)
            {
                connectionRuntime = this.gameObject.AddComponent<ServerConnectionRuntime>();
            }
            connectionRuntime.Initialize(ServerAddress, ServerPort, IsSSL, _availableLanguagesDocument.ApplicationName, _verboseLogging);
            // The controller must exist before any language loads, because LoadLanguage asks it
            // whether a downloaded file is newer than the built-in one.
            _languageVersionController = new LanguageVersionController(connectionRuntime, _availableLanguagesDocument, _isDevelopmentBuild);
            _languageVersionController.LanguageUpdatedEvent += LanguageUpdated;
            

            // Building the supported list sets _isSystemCultureSupported, which ChangeCulture
            // reads when it decides whether to keep a saved preference.
            RebuildSupportedLanguagesList();
            
            TryLoadPreferredOrSystemLanguage();
            
            // The first check runs at once, then every suggested interval plus five seconds; a
            // 60-second suggestion gives a check every 65 seconds.
            InvokeRepeating("CheckServerRefreshInterval", 0, _languageVersionController.SuggestedRefreshRateInSeconds + 5);
        }
        

        /// SDK Integrators should not use this
        private void OnGUI()
        {
            if (_superDevelopmentBuildOverride)
            {
                GUI.Label(developmentBuildDisclaimerRect, "LOCALISATION DEVELOPMENT BUILD");
            }
        }

        private void OnDestroy()
        {
            if(_languageVersionController != null)
            {
                _languageVersionController.LanguageUpdatedEvent -= LanguageUpdated;
            }
            // Clears the static reference only when the registered instance itself is destroyed.
            if (_instance == this)
            {
                _instance = null;
            }
        }

        /// <summary>
        /// Each &amp;&amp; chain stops at the first load that succeeds, so later cultures are only
        /// tried when earlier ones are null, missing or empty.
        /// </summary>
        private void TryLoadPreferredOrSystemLanguage()
        {
            if (PlayerPrefs.HasKey(LanguageChangedRuntimeSaveKey))
            {
                QuaravelCultureInfo preferredLanguageToLoad = _allCultures.FindCultureInfoByLanguageCode(PlayerPrefs.GetString(LanguageChangedRuntimeSaveKey));
                if(_verboseLogging)
                {
                    Debug.Log("(Localisation) Found preferred language to load: " + preferredLanguageToLoad.EnglishName);
                }

                if (!LoadLanguage(preferredLanguageToLoad) && !LoadLanguage(_systemCulture) && !LoadLanguage(_defaultCulture))
                {
                    Debug.LogError("(Localisation) Failed to load any language. The localisation manager will probably not work unless a language is loaded");
                }
            }
            else if (!LoadLanguage(_systemCulture) && !LoadLanguage(_defaultCulture))
            {
                Debug.LogError("(Localisation) Failed to load both system language and default language. The localisation manager will probably not work unless a language is loaded");
            }
        }

        /// <summary>
        /// Persistence after a successful load: picking the system culture deletes the saved
        /// preference, and so does picking the default culture while the system culture is
        /// unsupported, since startup falls back to the default in that case anyway. Any other pick
        /// is saved. A failed load changes nothing and sends no notification.
        /// </summary>
        public bool ChangeCulture(QuaravelCultureInfo pSupportedCulture)
        {
            if (LoadLanguage(pSupportedCulture))
            {
                InvokeCultureChangedEvent(pSupportedCulture);
                // A system culture that could not be found in Awake counts as a different language.
                if (_systemCulture == null || !pSupportedCulture.LanguageCode.Equals(_systemCulture.LanguageCode))
                {
                    if(!IsSystemCultureSupported && pSupportedCulture.LanguageCode.Equals(_defaultCulture.LanguageCode))
                    {
                        // System culture is not supported, ghannot be supported... if we change and go back to the default language,
                        // remove the change preference since it will otherwise always default back to the downloaded version
                        DeleteRuntimeOverrideSettings();
                    }
                    else
                    {
                        SaveRuntimeOverrideSettings(pSupportedCulture.LanguageCode);
                    }
                }
                else
                {
                    DeleteRuntimeOverrideSettings();
                }

                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Works on a copy, so callbacks can register or unregister during notification without
        /// changing the list being walked. List.Sort is not stable, so callbacks with equal
        /// priority have no fixed order.
        /// </summary>
        private void InvokeCultureChangedEvent(QuaravelCultureInfo pChangedLanguage)
        {
            List<ChangeCultureEventWrapper> copiedSortedList = new List<ChangeCultureEventWrapper>(_cultureChangedEvents);
            // Sort beforehand to not iterate the whole thing several times
            copiedSortedList.Sort((ChangeCultureEventWrapper p1, ChangeCultureEventWrapper p2)=>{
                return p1.PriorityLevel.CompareTo(p2.PriorityLevel);
            });
            
            for(int i = 0; i < copiedSortedList.Count; i++)
            {
                copiedSortedList[i].Invoke(pChangedLanguage);
            }
        }

        /// <summary>
        /// PlayerPrefs.Save writes the change to disk at once, so it survives a crash before the
        /// normal save on quit.
        /// </summary>
        private void SaveRuntimeOverrideSettings(string pOverrideLanguageCode)
        {
           if(_verboseLogging)
            {
                Debug.Log("(Localisation) Saves the preferred loaded language to: " + pOverrideLanguageCode);
            }
            PlayerPrefs.SetString(LanguageChangedRuntimeSaveKey, pOverrideLanguageCode);
            PlayerPrefs.Save();
        }

        private void DeleteRuntimeOverrideSettings()
        {
            if (_verboseLogging)
            {
                Debug.Log("(Localisation) Deletes the preferred loaded language setting. Will try with system language instead.");
            }
            if (UnityEngine.PlayerPrefs.HasKey(LanguageChangedRuntimeSaveKey))
            {
                PlayerPrefs.DeleteKey(LanguageChangedRuntimeSaveKey);
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// The source is the downloaded file when the version controller reports it newer,
        /// otherwise the built-in resource. Current values are replaced only when parsing yields at
        /// least one entry; a null culture, a missing resource or an empty file returns false and
        /// keeps the previous language.
        /// </summary>
        private bool LoadLanguage(QuaravelCultureInfo pCultureToLoad)
        {
            if (pCultureToLoad == null)
            {
                return false;
            }

            string fileDataText = null;
            if (_languageVersionController != null && _languageVersionController.IsDownloadedVersionNewer(pCultureToLoad.LanguageCode))
            {
                if (_verboseLogging)
                {
                    Debug.Log("(Localisation) Found a newer language file amongst the downloaded languages. Loading that instead.");
                }

                string deviceLanguageFilePath = RuntimeWorkspaceData.GetDeviceLanguageFilePath(pCultureToLoad.LanguageCode, _isDevelopmentBuild);
                // Exceptions from reading the device file are not caught here and reach the
                // caller.
                using (StreamReader reader = new StreamReader(deviceLanguageFilePath))
                {
                    fileDataText = reader.ReadToEnd();
                }
                _isUsingDownloadedCulture = true;
            }
            else
            {
                string languageFilePath = RuntimeWorkspaceData.GetLanguageFilePath(pCultureToLoad.LanguageCode, _isDevelopmentBuild);
                TextAsset specifiedLanguageFile = Resources.Load<TextAsset>(languageFilePath);

                if (specifiedLanguageFile == null)
                {
                    if (_verboseLogging)
                    {
                        Debug.Log("(Localisation) Failed to load language " + pCultureToLoad.EnglishName);
                    }
                    return false;
                }
                fileDataText = specifiedLanguageFile.text;
                _isUsingDownloadedCulture = false;
            }
            Dictionary<string, string> parsedLanguage = null;
            // The built-in default culture is copied from the already parsed master dictionary.
            // The copy keeps fallback additions from writing into the master dictionary.
            if (!_isUsingDownloadedCulture && pCultureToLoad.LanguageCode.Equals(_defaultCulture.LanguageCode))
            {
                // If built-in and the loaded culture is the master culture, clone the build in assets version!
                parsedLanguage = new Dictionary<string, string>(_masterBuiltInLanguage);
            }
            else
            {
                LanguageFileParser.ParseLanguageData(fileDataText, ref parsedLanguage);
            }

            if (parsedLanguage.Count == 0)
            {
                if (_verboseLogging)
                {
                    Debug.Log("(Localisation) Failed to load language " + pCultureToLoad.EnglishName + ". File contained no value.");
                }
                return false;
            }

            if (_verboseLogging)
            {
                Debug.Log("(Localisation) Successfully loaded language " + pCultureToLoad.EnglishName);
            }
            _languageValues = parsedLanguage;
            _currentlyLoadedCulture = pCultureToLoad;

            // When changing language, could be differet values in the number format.
            _currentlyLoadedCulture.NumberFormatInfo.CopyToCultureInfo(_numberFormatter);
            CreateFallbackKeys();
            return true;
        }

        /// <summary>
        /// Missing keys are those in the built-in master but not in the loaded language, so keys
        /// that exist only in a downloaded master are never counted as missing. Sources are tried
        /// in order: the built-in master resource parsed again, then the downloaded master when it
        /// is newer, then the built-in master dictionary. Each found key is added and struck off
        /// the list. With master keys k1, k2 and k3 and a loaded language holding only k1, k2 and
        /// k3 are taken from the first source that has them.
        /// </summary>
        private void CreateFallbackKeys()
        {
            // Since it doesn't exist in the downloaded version, there are no more options
            if (!_isUsingDownloadedCulture && _currentlyLoadedCulture.LanguageCode.Equals(_defaultCulture.LanguageCode))
            {
                return;
            }

            List<string> listOfMissingKeys = new List<string>();
            foreach (KeyValuePair<string, string> kvp in _masterBuiltInLanguage)
            {
                if (!_languageValues.ContainsKey(kvp.Key))
                {
                    listOfMissingKeys.Add(kvp.Key);
                }
            }
			
			if(listOfMissingKeys.Count > 0)
			{
				if (_verboseLogging)
				{
					Debug.Log("(Localisation) Missing keys found in the loaded language. Trying to find the missing keys in other language files...");
				}
				
	            Dictionary<string, string> currentLanguageValues = new Dictionary<string, string>();
	
				// Option 2 - if we are using a downloaded culture, and the master language has been updated (or not downloaded) the built in version might have newer keys!
	            if (IsUsingDownloadedCulture && !_currentlyLoadedCulture.LanguageCode.Equals(_defaultCulture.LanguageCode) && _availableLanguagesDocument.HasLanguageData(_currentlyLoadedCulture.LanguageCode))
	            {
	                TextAsset masterLanguageFile = Resources.Load<TextAsset>(RuntimeWorkspaceData.GetLanguageFilePath(_defaultCulture.LanguageCode, _isDevelopmentBuild));
	                if (masterLanguageFile != null)
	                {
	                    LanguageFileParser.ParseLanguageData(masterLanguageFile.text, ref currentLanguageValues);
	                    CheckAndAddMissingValuesToLoadedLanguage(listOfMissingKeys, currentLanguageValues);
	                }
	            }
	
	            // Option 3 - check the currently downloaded language. This might have new changes. Option 2 prioritizes a newer language than the dowanloaded as well!
	            if (listOfMissingKeys.Count > 0 && !_currentlyLoadedCulture.LanguageCode.Equals(_defaultCulture.LanguageCode) 
	                    && _languageVersionController.IsDownloadedVersionNewer(_defaultCulture.LanguageCode))
	            {
	                string downloadedLanguageFilePath = RuntimeWorkspaceData.GetDeviceLanguageFilePath(_defaultCulture.LanguageCode, _isDevelopmentBuild);
	                string fileDataText = string.Empty;
	                if (File.Exists(downloadedLanguageFilePath))
	                {
	                    using (StreamReader reader = new StreamReader(downloadedLanguageFilePath))
	                    {
	                        fileDataText = reader.ReadToEnd();
	                    }
	                }
	
	                if (!string.IsNullOrEmpty(fileDataText))
	                {
	                    currentLanguageValues.Clear();
	                    LanguageFileParser.ParseLanguageData(fileDataText, ref currentLanguageValues);
	                    CheckAndAddMissingValuesToLoadedLanguage(listOfMissingKeys, currentLanguageValues);
	                }
	            }
	
	            // Option 4 - Try the built in master file, since the use might use an old pre-downloaded language pack that doesn't have the key! Or the user did not connect to the internet yet!
	            if (listOfMissingKeys.Count > 0)
	            {
	                CheckAndAddMissingValuesToLoadedLanguage(listOfMissingKeys, _masterBuiltInLanguage);
	            }
	
	            // If we still haven't found the keys, crap
	            if (listOfMissingKeys.Count > 0)
	            {
	                string keys = "(Localisation) Missing keys:";
	                for (int i = 0; i < listOfMissingKeys.Count; i++)
	                {
	                    keys += listOfMissingKeys[i] + ",";
	                }
	                Debug.LogError(keys);
	            }
			}
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not shift entries that have not been checked yet.
        /// The keys come from dictionary keys and were absent from _languageValues, so Add cannot
        /// meet a duplicate.
        /// </summary>
        private void CheckAndAddMissingValuesToLoadedLanguage(List<string> pListOfMissingKeys, Dictionary<string, string> pCurrentLanguageValues)
        {
            for (int i = pListOfMissingKeys.Count - 1; i >= 0; i--)
            {
                // Check if the value has been updated
                string missingKey = pListOfMissingKeys[i];
                if (pCurrentLanguageValues.ContainsKey(missingKey))
                {
                    _languageValues.Add(missingKey, pCurrentLanguageValues[missingKey]);
                    pListOfMissingKeys.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// The result holds unconverted text; right-to-left reordering only happens when it is
        /// turned into a string or wrapped. With parameters, for example "{0} points" and 1500, the
        /// value is formatted through the culture's number settings; a format error, such as "{1}"
        /// with one parameter, logs and returns the raw value.
        /// </summary>
        public LocalisedValueData GetTextValue(string pKey, params object[] pParameters)
        {
            if (_currentlyLoadedCulture == null)
            {
                Debug.LogError("(Localisation) No language is loaded. Cannot get text value until then.");
                return new LocalisedValueData("ERROR! NO LANGUAGE IS LOADED");
            }
            
            // A missing key returns a visible error string rather than null, so callers always get
            // an object to render.
            if (_languageValues.ContainsKey(pKey))
            {
                string formattedPlainValue = _languageValues[pKey];
                if (pParameters.Length > 0)
                {
                    try
                    {
                        formattedPlainValue = String.Format(_numberFormatter, formattedPlainValue, pParameters);
                        return new LocalisedValueData(formattedPlainValue);
                    }
                    catch (FormatException pFormatException)
                    {
                        StringBuilder builder = new StringBuilder();
                        for (int i = 0; i < pParameters.Length; i++)
                        {
                            builder.Append("{");
                            builder.Append(i);
                            builder.Append("} = ");
                            builder.Append(pParameters[i]);
                            builder.Append(",");
                        }
                        Debug.LogError("Invalid format parameters of key:" + _languageValues[pKey] + ", parameters:"+builder.ToString()+" exception:"+pFormatException.Message);
                        return new LocalisedValueData(_languageValues[pKey]);
                    }
                }
                else
                {
                    return new LocalisedValueData(formattedPlainValue);
                }
            }
            else
            {
                Debug.LogError("(Localisation) No value available with key:" + pKey);
                return new LocalisedValueData("ERROR! KEY NOT FOUND! Key:" + pKey);
            }
        }

        public bool HasTextValue(string pKey)
        {
            if (_currentlyLoadedCulture == null)
            {
                return false;
            }
            return _languageValues.ContainsKey(pKey);
        }

        /// <summary>
        /// For right-to-left cultures a tab is added in front before the bidi reordering and then
        /// stripped from whichever end it lands on, since reordering can move it to the end.
        /// Left-to-right cultures, null and empty strings come back unchanged.
        /// </summary>
        public string ConvertForRendering(string pString)
        {
            if (_currentlyLoadedCulture == null)
            {
                Debug.LogError("(Localisation) Cannot convert string for rendering. No language is loaded.");
                return pString;
            }

            if (_currentlyLoadedCulture.IsRightToLeft)
            {
                string input = pString;

                if (string.IsNullOrEmpty(pString))
                {
                    return input;
                }

                // Trick so it doesnt ignore the first characters from the lth when it encounters a bidi algorithm for the first time
                input = "\t" + input;

                input = NBidi.NBidi.LogicalToVisual(input);

                if (input.StartsWith("\t"))
                {
                    // Remove the tab again
                    input = input.Substring(1);
                }
                else if (input.EndsWith("\t"))
                {
                    input = input.Substring(0, input.Length - 1);
                }

                return input;
            }
            return pString;
        }

        public void CheckForNewServerLanguages()
        {
            _languageVersionController.CheckForNewerLanguages();
        }

        /// <summary>
        /// Called by the InvokeRepeating scheduled in Awake; the controller decides through
        /// ShouldBeRefreshed whether a server check is due.
        /// </summary>
        private void CheckServerRefreshInterval()
        {
            if (_languageVersionController.ShouldBeRefreshed)
            {
                if (_verboseLogging)
                {
                    Debug.Log("(Localisation) Checking server for updated languages");
                }
                CheckForNewServerLanguages();
            }
        }

        /// <summary>
        /// Clears and refills the map, so it reflects the built-in codes plus whatever the
        /// controller now reports as downloaded. _isSystemCultureSupported is only ever set to true
        /// here, never reset.
        /// </summary>
        private void RebuildSupportedLanguagesList()
        {
            _supportedCultures.Clear();

            IList<string> builtInLanguages = _availableLanguagesDocument.GetLanguageCodes();
            AddListContentToSupportedLanguageList(builtInLanguages);

            if(_languageVersionController != null)
            {
                IList<string> supportedDownloadedLanguages = _languageVersionController.GetSupportedDownloadedLanguages();
                if(supportedDownloadedLanguages != null)
                {
                    AddListContentToSupportedLanguageList(supportedDownloadedLanguages);
                }
            }
        }

        /// <summary>
        /// Only the language currently shown is reloaded; going through ChangeCulture means
        /// listeners are notified and the saved preference is updated too.
        /// </summary>
        private void LanguageUpdated(string pUpdatedLanguageCode, int pUpdatedLanguageVersion)
        {
            // We're not creating any new language content here, we're only swapping files around and checking if the selected language for example should be changed
            RebuildSupportedLanguagesList();
            if (_currentlyLoadedCulture != null && _currentlyLoadedCulture.LanguageCode.Equals(pUpdatedLanguageCode) && _supportedCultures.ContainsKey(pUpdatedLanguageCode))
            {
                ChangeCulture(_supportedCultures[pUpdatedLanguageCode]);
            }
        }

        private void AddListContentToSupportedLanguageList(IList<string> supportedLanguageCodes)
        {
            for (int i = 0; i < supportedLanguageCodes.Count; i++)
            {
                string code = supportedLanguageCodes[i];
                // Codes without a matching culture are logged and left out. For duplicates the
                // first occurrence wins, so built-in codes are added before downloaded ones.
                QuaravelCultureInfo cultureInfo = _allCultures.FindCultureInfoByLanguageCode(code);

                if (cultureInfo == null)
                {
                    Debug.LogError("(Localisation) Supported language code:" + code + " does not have matching culture! This needs to be fixed!");
                }
                else
                {
                    if (!_supportedCultures.ContainsKey(code))
                    {
                        if(_systemCulture != null && cultureInfo.LanguageCode.Equals(_systemCulture.LanguageCode))
                        {
                            _isSystemCultureSupported = true;
                        }
                        _supportedCultures.Add(code, cultureInfo);
                    }
                }
            }
        }
    }
}
