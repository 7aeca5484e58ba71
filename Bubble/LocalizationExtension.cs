/*
 * Merges translations from JSON into Localization.mDictionary, where each key maps to an array
 * holding one string per language and the KEY row lists the language names in that order. The JSON
 * maps each language name to an object of key-to-text pairs. Each language is merged in turn,
 * reusing its existing column or getting a new appended one, and keys without a translation show
 * the key itself. After merging, Localization's known languages are refreshed from the KEY row,
 * and a language is chosen if none was set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using JsonFx.Json;
using System.Linq;

public static class LocalizationExtension
{
	public const string jsonFileName = "BuildInLocalization";

    /// <summary>
	/// Load localization actions (localization topics) from the built-in JSON resource
	/// </summary>
	public static void LoadJSONLocalization()
	{
		// Returns silently when no text asset with this name exists in Resources.
		TextAsset localization = Resources.Load<TextAsset>(jsonFileName);

		if ( localization != null )
			LoadJSONLocalization( localization.text );
	}
	
    /// <summary>
    /// Load localization actions (localization topics) from JSON
    /// </summary>
    /// <param name="text">JSON</param>
    public static void LoadJSONLocalization( string text )
    {
        var deserialized = JsonReader.Deserialize<Dictionary<string, object>>( text );
		var dict = Localization.mDictionary;

        ExtendLocalization( dict, deserialized );

		Localization.knownLanguages = dict[ "KEY" ];
		Localization.localizationHasBeenSet = true;

		if ( string.IsNullOrEmpty( Localization.language ) )
			Localization.language = Localization.knownLanguages[ 0 ];
    }

    private static void ExtendLocalization( Dictionary<string, string[]> dict, Dictionary<string, object> deserialized )
    {
        foreach ( var language in deserialized )
        {
            var languageName = language.Key;

            // Empty names and a restrictions entry, compared case-insensitively, are not languages
            // and are skipped.
            if ( string.IsNullOrEmpty( languageName ) || languageName.ToLower() == "restrictions" )
                continue;

            var languageKeys = language.Value as Dictionary<string, object>;

            ExtendLanguage( dict, languageName, languageKeys );
        }
    }

    private static void ExtendLanguage( Dictionary<string, string[]> dict, string languageName, Dictionary<string, object> languageKeys )
    {
        int languageIndex = -1;
        string[] knownLanguages = null;
		//резервируем индекс для нового языка или достаём его, если он есть
        if ( dict.TryGetValue( "KEY", out knownLanguages ) ) 
        {
            for ( int i = 0; i < knownLanguages.Length; i++ )
            {
                if ( knownLanguages[i] == languageName )
                {
                    languageIndex = i;
                    break;
                }
            }

            if ( languageIndex == -1 )
            {
				Array.Resize( ref knownLanguages, knownLanguages.Length + 1 );
				dict[ "KEY" ] = knownLanguages;

                languageIndex = knownLanguages.Length - 1;
                knownLanguages[languageIndex] = languageName;
            }
        }
        else
        {
            knownLanguages = new string[] { languageName };
            languageIndex = 0;

            dict.Add( "KEY", knownLanguages );
        }

        var newKnownLanguagesCount = knownLanguages.Length;

        // Keys are copied first because assigning dict entries while enumerating dict itself would
        // invalidate the enumerator.
        var localizationKeys = new List<string>( dict.Count );

        foreach ( var localization in dict )
            localizationKeys.Add( localization.Key );

        // обновление старых массивов на один элемент
        foreach ( var localizationKey in localizationKeys ) 
        {
            var translationValues = dict[localizationKey];
            // Rows that lack the new column gain one slot, filled with the key so an untranslated
            // entry displays its key. With KEY=[English, French] after adding French,
            // Hello=[Hello] becomes [Hello, Hello].
            if ( translationValues.Length < newKnownLanguagesCount )
            {
                Array.Resize( ref translationValues, newKnownLanguagesCount );
                translationValues[newKnownLanguagesCount - 1] = localizationKey;
                dict[localizationKey] = translationValues;
            }
        }

        foreach ( var pair in languageKeys ) //обновление и вставка переводов
        {
            var localizationKey = pair.Key;
            // Values are stored in their ToString form.
            var translation = pair.Value.ToString();

            if ( dict.ContainsKey( localizationKey ) )
            {
                var translationValues = dict[localizationKey];
                translationValues[languageIndex] = ParseValue(translation);
            }
            else
            {
                // A key new to the dictionary starts with the key in every column and gets only
                // this language's text. Bye loaded for French with KEY=[English, French] becomes
                // [Bye, Au revoir].
                var translationValues = new string[newKnownLanguagesCount];

                for ( var i = 0; i < newKnownLanguagesCount; i++ )
                    translationValues[i] = localizationKey;

				translationValues[languageIndex] = ParseValue(translation);

                dict.Add( localizationKey, translationValues );
            }
        }
    }

    /// <summary>
    /// Turns the escaped line breaks and quotes of the JSON text into the actual characters
    /// </summary>
    private static string ParseValue( string value )
    {
		// Only the two-character sequences backslash-n and backslash-quote are converted; other
		// escapes stay as written.
		return value
			.Replace( @"\n", "\n" )
			.Replace( "\\\"", "\"" );
    }
}
