/*
 * Declares callback-based calls for moving localisation data to and from a server. Every method
 * reports failure through a callback taking an int and a string. Language content travels as ResX
 * text in both directions.
 */
using System;
using System.Collections.Generic;

namespace Quaravel.Localisation
{
    public interface ILanguageServerConnection
    {
        /// <summary>
        /// Uploads report success with no payload, while downloads hand the received string to the
        /// success callback.
        /// </summary>
        void UploadMasterEnglishFile(Action pSuccessCallback, Action<int, string> pFailureCallback, string pLanguageDataInResX);
        void DownloadMasterEnglishFile(Action<string> pSuccessCallback, Action<int, string> pFailureCallback);
        /// <summary>
        /// Both language fetches take the caller's current version number along with the language
        /// code.
        /// </summary>
        void GetLanguage(Action<string> pSuccessCallback, Action<int, string> pFailureCallback, string pLanguageCode, int pCurrentLanguageVersion);
        void GetLatestUnapprovedLanguage(Action<string> pSuccessCallback, Action<int, string> pFailureCallback, string pLanguageCode, int pCurrentLanguageVersion);
        void UploadLanguage(Action pSuccessCallback, Action<int, string> pFailureCallback, string pLanguageCode, string pLanguageDataInResX);
        void GetAvailableLanguages(Action<IList<AvailableLanguageData>> pSuccessCallback, Action<int, string> pFailureCallback);
    }
}
