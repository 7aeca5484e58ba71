using System;
using System.Collections.Generic;
using UnityEngine;
using Quaravel.Localisation.MiniJSON;

namespace Quaravel.Localisation
{
	// NOTE: Must be [Serializable]! When we're saving this as a ScriptableObject in the AvailableLanguagesDocument we store a list of this class.
	// Unity can't serialize a list of objects unless they are marked as serializable.
	[Serializable]
	public class AvailableLanguageData
	{
		/// <summary>
		/// Serialized fields so that Unity can store lists of this type.
		/// </summary>
		[SerializeField] 
		private string 	_languageCode;
		[SerializeField]
		private int		_currentVersion;
		[SerializeField]
		private int		_approvedVersion;
		
		// NOTE: Must have a default constructor for deserialization.
		public AvailableLanguageData ()
		{
		}
		
		public AvailableLanguageData (string pLanguageCode, int pCurrentVersion, int pApprovedVersion)
		{
			LanguageCode = pLanguageCode;
			CurrentVersion = pCurrentVersion;
			ApprovedVersion = pApprovedVersion;
		}
		
		public string LanguageCode
		{
			get { return _languageCode; }
			set { _languageCode = value; }
		}
		
		public int CurrentVersion
		{
			get { return _currentVersion; }
			set { _currentVersion = value; }
		}
		
		public int ApprovedVersion
		{
			get { return _approvedVersion; }
			set { _approvedVersion = value; }
		}
		
		/// <summary>
		/// Zero or a negative value means there is no approved version. Deserialized data that
		/// lacks the key keeps -1.
		/// </summary>
		public bool HasApprovedVersion
		{
			get
			{
				// If the approved version is positive, then we have it.
				return _approvedVersion > 0;
			}
		}
		
		public Dictionary<string,object> ToDictionary()
		{
			return new Dictionary<string, object>()
			{
				{"LanguageCode",_languageCode},
				{"CurrentVersion",_currentVersion},
				{"ApprovedVersion",_approvedVersion},
			};
		}
		
		public static  AvailableLanguageData DeserializeFromDictionary(Dictionary<string,object> pMiniJSONDictionary)
		{
			if(pMiniJSONDictionary == null)
			{
				Debug.LogError("(Localisation) Cannot deserialize data from a dictionary that is null.");
				return null;
			}
			
			// Keys missing from the dictionary keep the defaults "ERROR" and -1. A value that is
			// not numeric throws from Convert.ToInt32.
			AvailableLanguageData dataToReturn = new AvailableLanguageData("ERROR",-1,-1);
			
			if(pMiniJSONDictionary.ContainsKey("LanguageCode"))
			{
				dataToReturn.LanguageCode = pMiniJSONDictionary["LanguageCode"].ToString();
			}
			
			if(pMiniJSONDictionary.ContainsKey("CurrentVersion"))
			{
				dataToReturn.CurrentVersion = Convert.ToInt32(pMiniJSONDictionary["CurrentVersion"].ToString());
			}
			
			if(pMiniJSONDictionary.ContainsKey("ApprovedVersion"))
			{
				dataToReturn.ApprovedVersion = Convert.ToInt32 (pMiniJSONDictionary["ApprovedVersion"].ToString());
			}
			
			return dataToReturn;
		}
		
		public override string ToString ()
		{
			return string.Format ("[LanguageCode=\"{0}\" CurrentVersion={1} ApprovedVersion={2}]",
			                      LanguageCode, CurrentVersion, ApprovedVersion);
		}
	}
}
