/*
 * Builds the paths of the localisation files. Resources paths are relative and carry no extension,
 * as Resources.Load takes them. Device paths sit under Application.persistentDataPath and end in
 * .json. Both split into a Development or Release folder by the flag, except the AllCultures
 * collection and the device root folder.
 */
using System.IO;
using UnityEngine;

namespace Quaravel.Localisation
{
    /// <summary>
    /// Where the localisation files are: the built-in ones in Resources, the downloaded ones in the data folder. Development
    /// and release builds keep their languages apart, since development builds use unapproved versions.
    /// </summary>
    public static class RuntimeWorkspaceData
    {
        public const string MasterLanguageCode = "en";

        private const string ResourcesFolder = "Quaravel/Localisation/";
        private const string AvailableLanguagesFileName = "AvailableLanguages";

        public static string GetAllCultureCollectionFilePath()
        {
            return ResourcesFolder + "AllCultures";
        }

        public static string GetAvailableLanguagesFilePath(bool pIsDevelopmentBuild)
        {
            // Example: false gives Quaravel/Localisation/Release/AvailableLanguages.
            return ResourcesFolder + GetBuildFolderName(pIsDevelopmentBuild) + "/" + AvailableLanguagesFileName;
        }

        public static string GetLanguageFilePath(string pLanguageCode, bool pIsDevelopmentBuild)
        {
            // Example: ("en", true) gives Quaravel/Localisation/Development/en.
            return ResourcesFolder + GetBuildFolderName(pIsDevelopmentBuild) + "/" + pLanguageCode;
        }

        public static string GetDeviceRootLanguageFolderPath()
        {
            return Path.Combine(Application.persistentDataPath, "Localisation");
        }

        public static string GetDeviceLanguageFolderPath(bool pIsDevelopmentBuild)
        {
            return Path.Combine(GetDeviceRootLanguageFolderPath(), GetBuildFolderName(pIsDevelopmentBuild));
        }

        public static string GetDeviceLanguageFilePath(string pLanguageCode, bool pIsDevelopmentBuild)
        {
            // Example: ("en", false) gives persistentDataPath/Localisation/Release/en.json, joined
            // with the platform's separator.
            return Path.Combine(GetDeviceLanguageFolderPath(pIsDevelopmentBuild), pLanguageCode + ".json");
        }

        public static string GetDeviceAvailableLanguagesFilePath(bool pIsDevelopmentBuild)
        {
            return Path.Combine(GetDeviceLanguageFolderPath(pIsDevelopmentBuild), AvailableLanguagesFileName + ".json");
        }

        private static string GetBuildFolderName(bool pIsDevelopmentBuild)
        {
            return pIsDevelopmentBuild ? "Development" : "Release";
        }
    }
}
