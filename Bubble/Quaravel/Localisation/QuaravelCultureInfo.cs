using System;
using UnityEngine;

namespace Quaravel.Localisation
{
    /// <summary>
    /// One language the SDK knows: its code (e.g. "en"), its English name, the direction it is written in and the way it
    /// writes numbers.
    /// </summary>
    [Serializable]
    public class QuaravelCultureInfo
    {
        [SerializeField]
        private string _languageCode;
        [SerializeField]
        private string _englishName;
        [SerializeField]
        private bool _isRightToLeft;
        [SerializeField]
        private QuaravelNumberFormatInfo _numberFormatInfo = new QuaravelNumberFormatInfo();

        public string LanguageCode
        {
            get
            {
                return _languageCode;
            }
        }

        public string EnglishName
        {
            get
            {
                return _englishName;
            }
        }

        public bool IsRightToLeft
        {
            get
            {
                return _isRightToLeft;
            }
        }

        public QuaravelNumberFormatInfo NumberFormatInfo
        {
            get
            {
                return _numberFormatInfo;
            }
        }

        public override string ToString()
        {
            return _englishName + " (" + _languageCode + ")";
        }
    }
}
