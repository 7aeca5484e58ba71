/// <summary>
/// Key/value store layer: EncryptedDataStore keeps the values in the save file, PlayerPrefsDataStore
/// in the preferences. Values written go to disk on the store's Synchronize.
/// </summary>
public interface IDataStore
{
	string GetString(string key, string defaultValue);

	void SetString(string key, string value);
}
