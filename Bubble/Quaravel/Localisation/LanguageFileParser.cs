using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using Quaravel.Localisation.MiniJSON;
using UnityEngine;

namespace Quaravel.Localisation
{
    /// <summary>
    /// A language file is one JSON object of key and text, e.g. {"common.ok": "OK"}; the language server sends ResX.
    /// </summary>
    public static class LanguageFileParser
    {
        /// <summary>
        /// Adds the file's values to pLanguageValues, which is made when null; a key already there takes the file's text.
        /// </summary>
        public static void ParseLanguageData(string pLanguageData, ref Dictionary<string, string> pLanguageValues)
        {
            if (pLanguageValues == null)
            {
                pLanguageValues = new Dictionary<string, string>();
            }

            Dictionary<string, object> values = Json.Deserialize(pLanguageData) as Dictionary<string, object>;
            if (values == null)
            {
                Debug.LogError("(Localisation) The language data is not a JSON object of keys and texts.");
                return;
            }

            foreach (KeyValuePair<string, object> pair in values)
            {
                pLanguageValues[pair.Key] = Convert.ToString(pair.Value);
            }
        }

        /// <summary>
        /// Each &lt;data name="key"&gt;&lt;value&gt;text&lt;/value&gt;&lt;/data&gt; of the ResX becomes one entry of the
        /// language file; ResX that does not parse gives an empty file.
        /// </summary>
        public static string ConvertResXToLanguageData(string pLanguageDataInResX, string pLanguageCode)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            try
            {
                foreach (XElement data in XDocument.Parse(pLanguageDataInResX).Root.Elements("data"))
                {
                    XElement value = data.Element("value");
                    values[(string)data.Attribute("name")] = value != null ? value.Value : string.Empty;
                }
            }
            catch (XmlException pException)
            {
                Debug.LogError("(Localisation) Failed to read the ResX data of language " + pLanguageCode + ": " + pException.Message);
            }
            return Json.Serialize(values);
        }
    }
}
