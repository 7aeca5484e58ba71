/*
 * Holds one application's list of per-language version records and round-trips the list through
 * JSON. Records added through AddLanguageData are checked against GetData, which matches codes
 * exactly, so null records and repeated codes are turned away. SerializeToJson writes three keys,
 * and Deserialize reads the same three keys back. Deserialize never returns null: on bad input it
 * logs an error and returns an empty or partly filled document.
 */
using System;
using System.Collections.Generic;
using Quaravel.Localisation.MiniJSON;
using UnityEngine;

namespace Quaravel.Localisation
{
	[System.Serializable]
	public class AvailableLanguagesDocument
	{
		[SerializeField]
		private string							_applicationName = null;
		[SerializeField]
		private List<AvailableLanguageData>		_availableLanguageData = new List<AvailableLanguageData>();
		
		[SerializeField]
		private bool							_isDevelopmentBuild;
		
		public AvailableLanguagesDocument()
		{
		}
		
		public AvailableLanguagesDocument(string pApplicationName)
		{
			_applicationName = pApplicationName;
		}

		/// <summary>
		/// Repeated codes in the input are dropped by AddLanguageData, so the first record for each
		/// code is the one kept; the application name stays null.
		/// </summary>
		public AvailableLanguagesDocument(IList<AvailableLanguageData> pAvailableLanguages)
		{
			if (pAvailableLanguages != null)
			{
				for (int i = 0; i < pAvailableLanguages.Count; i++)
				{
					AddLanguageData (pAvailableLanguages [i]);
				}
			}
			else
			{
				Debug.LogError("(Localisation) Passed in a null parameter - pAvailableLanguages - into the AvailableLanguagesDocument constructor");
			}
		}
		
		public string ApplicationName
		{
			get { return _applicationName; }
			set { _applicationName = value; }
		}
		
		public bool IsDevelopmentBuild
		{
			get { return _isDevelopmentBuild; }
			set { _isDevelopmentBuild = value; }
		}
		
		/// <summary>
		/// Returns the live backing list, not a copy, so additions made through it skip
		/// AddLanguageData's checks.
		/// </summary>
		public IList<AvailableLanguageData> ListOfAvailableLanguageData
		{
			get { return _availableLanguageData; }
		}

		public bool HasLanguageData(string pLanguageCode)
		{
			return GetData (pLanguageCode) != null;
		}

		/// <summary>
		/// Gives the stored codes that are not in the keep list: a document holding en, fr and de
		/// with a keep list of fr and es yields en and de. List.Remove drops only the first
		/// occurrence of a code and ignores codes that are absent.
		/// </summary>
		public List<string> GetRemainders(List<string> pLanguagesToKeep)
		{
			List<string> remainders = new List<string>();

			for (int i = 0; i < _availableLanguageData.Count; i++)
			{
				remainders.Add(_availableLanguageData[i].LanguageCode);
			}

			if (pLanguagesToKeep == null)
			{
				// A null keep list returns every stored code.
				Debug.LogError("(Localisation) Sent an empty list to the GetRemainders method in AvailableLanguagesDocument");

				return remainders;
			}

			for (int i = 0; i < pLanguagesToKeep.Count; i++)
			{
				remainders.Remove(pLanguagesToKeep[i]);
			}

			return remainders;
		}
		
		public AvailableLanguageData GetData (string pLanguageCode)
		{
			if (string.IsNullOrEmpty (pLanguageCode))
			{
				return null;
			}
			
			for (int i = 0; i < _availableLanguageData.Count; i++)
			{
				AvailableLanguageData aData = _availableLanguageData [i];
				
				// string.Equals is ordinal and case-sensitive, so "EN" does not find a stored
				// "en".
				if (aData.LanguageCode.Equals (pLanguageCode))
				{
					return aData;
				}
			}
			
			return null;
		}
		
		public bool AddLanguageData (AvailableLanguageData pDataToAdd)
		{
			if (pDataToAdd == null)
			{
				Debug.LogError ("(Localisation) Cannot add available language data that is null!");
				return false;
			}
			
			// If we already have it, don't bother re-adding it to the list.
			if (!HasLanguageData (pDataToAdd.LanguageCode))
			{
				_availableLanguageData.Add (pDataToAdd);
				return true;
			}
			
			return false;
		}
		
		public bool RemoveLanguageData (string pLanguageCode)
		{
			if (string.IsNullOrEmpty (pLanguageCode))
			{
				Debug.LogError ("(Localisation) pLanguageCode is null or empty. Cannot remove instance from document.");
				return false;
			}
			
			AvailableLanguageData dataToRemove = GetData (pLanguageCode);
			
			if (dataToRemove != null)
			{
				// The record is removed by reference, which takes out exactly the record GetData
				// found.
				return _availableLanguageData.Remove(dataToRemove);
			}
			
			return false;
		}
		
		public IList<string> GetLanguageCodes ()
		{
			// Builds a new list in stored order, so changing the result leaves the document
			// untouched.
			List<string> languageCodes = new List<string>();
			
			for (int i = 0; i < _availableLanguageData.Count; i++)
			{
				languageCodes.Add(_availableLanguageData[i].LanguageCode);
			}
			
			return languageCodes;
		}

		#region Serialization and Deserialization
		
		public string SerializeToJson()
		{
			List<Dictionary<string, object>> availableLanguageDataDictionary = new List<Dictionary<string, object>>();
			
			foreach(AvailableLanguageData languageData in _availableLanguageData)
			{
				availableLanguageDataDictionary.Add(languageData.ToDictionary());
			}


            // These key names must match the ones Deserialize looks up, or the round trip loses
            // data.
            return Json.Serialize(
				new Dictionary<string, object>()
				{
					{"ApplicationName", _applicationName},
					{"AvailableLanguageData", availableLanguageDataDictionary},
					{"IsDevelopmentBuild", _isDevelopmentBuild},
				}
			);
		}
		
		public static AvailableLanguagesDocument Deserialize(string pJsonString)
		{
			// The document is created before any checks, so every early return still hands back a
			// usable, empty object.
			AvailableLanguagesDocument availableLanguagesDoc = new AvailableLanguagesDocument();
			
			if(string.IsNullOrEmpty(pJsonString))
			{
				Debug.LogError("(Localisation) Cannot deserialize the AvailableLanguagesDocument with string that's null or empty");
				return availableLanguagesDoc;
			}
			
			Dictionary<string, object> jsonDictionary = Json.Deserialize(pJsonString) as Dictionary<string, object>;
			
			if(jsonDictionary == null)
			{
				Debug.LogError("(Localisation) Failed to deserialize pJsonString:" + pJsonString);
				return availableLanguagesDoc;
			}
			
			if(jsonDictionary.ContainsKey("ApplicationName"))
			{
				availableLanguagesDoc.ApplicationName = jsonDictionary["ApplicationName"] as string;
			}
			
			if(jsonDictionary.ContainsKey("IsDevelopmentBuild"))
			{
				// Convert.ToBoolean accepts the boolean value the JSON parser produces.
				availableLanguagesDoc.IsDevelopmentBuild = Convert.ToBoolean(jsonDictionary["IsDevelopmentBuild"]);
			}
			
			if(jsonDictionary.ContainsKey("AvailableLanguageData"))
			{
				List<object> languages = jsonDictionary["AvailableLanguageData"] as List<object>;
				
				foreach(object aLanguage in languages)
				{
					// A list element that is not a dictionary becomes null through the as cast.
					// DeserializeFromDictionary then logs an error and returns null, so that
					// element is skipped.
					AvailableLanguageData data = AvailableLanguageData.DeserializeFromDictionary(aLanguage as Dictionary<string,object>);
					
					if(data != null)
					{
						availableLanguagesDoc.AddLanguageData(data);
					}
				}
			}
			else
			{
				// When the key is missing, the document keeps any name and flag already read but
				// has no languages.
				Debug.LogError("(Localisation) Failed to deserialize the list of available language data with pJsonString:" + pJsonString);
			}
			
			return availableLanguagesDoc;
		}
		
		#endregion
	}
}
