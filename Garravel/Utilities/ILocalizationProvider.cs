/*
 * Looks up localized strings by key for the current Language, and lets callers register or
 * unregister callbacks for language changes.
 */
namespace Garravel
{
	using System;

	public interface ILocalizationProvider
	{
		void RegisterLanguageChangeCallback(Action onLanguageChange);
		void UnregisterLanguageChangeCallback(Action onLanguageChange);

		string Language { get; }
		string GetLocalized(string key);
	}
}
