using System.Collections.Generic;
using UnityEngine;

namespace Quaravel.Localisation
{
    /// <summary>
    /// Asset listing every culture the SDK knows, whether or not a language file exists for it.
    /// </summary>
    public class CultureInfoCollection : ScriptableObject
    {
        [SerializeField]
        private List<QuaravelCultureInfo> _cultures = new List<QuaravelCultureInfo>();

        /// <summary>
        /// The culture of the device's language, matched by its English name (e.g. SystemLanguage.English and "English");
        /// null when the collection has none.
        /// </summary>
        public QuaravelCultureInfo GetSystemLanguage()
        {
            string systemLanguage = Application.systemLanguage.ToString();
            for (int i = 0; i < _cultures.Count; i++)
            {
                if (_cultures[i].EnglishName == systemLanguage)
                {
                    return _cultures[i];
                }
            }
            return null;
        }

        public QuaravelCultureInfo FindCultureInfoByLanguageCode(string pLanguageCode)
        {
            for (int i = 0; i < _cultures.Count; i++)
            {
                if (_cultures[i].LanguageCode == pLanguageCode)
                {
                    return _cultures[i];
                }
            }
            return null;
        }
    }
}
