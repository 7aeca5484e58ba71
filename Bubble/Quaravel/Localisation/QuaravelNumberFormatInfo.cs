using System;
using System.Globalization;
using UnityEngine;

namespace Quaravel.Localisation
{
    /// <summary>
    /// The separators a language writes numbers with, e.g. "1,234.5" in English.
    /// </summary>
    [Serializable]
    public class QuaravelNumberFormatInfo
    {
        [SerializeField]
        private string _decimalSeparator = ".";
        [SerializeField]
        private string _groupSeparator = ",";

        /// <summary>
        /// The culture must not be read-only, e.g. a clone of the invariant culture.
        /// </summary>
        public void CopyToCultureInfo(CultureInfo pCultureInfo)
        {
            pCultureInfo.NumberFormat.NumberDecimalSeparator = _decimalSeparator;
            pCultureInfo.NumberFormat.NumberGroupSeparator = _groupSeparator;
        }
    }
}
