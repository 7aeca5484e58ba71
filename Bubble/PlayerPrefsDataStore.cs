/*
 * Backs the IDataStore interface with the ObscuredPrefs store from the Anti-Cheat Toolkit. Each
 * member passes its key and value straight to the ObscuredPrefs method of the same name and type,
 * with no caching, key prefixing or conversion of its own. Synchronize is the only member that
 * calls Save, so callers who want their Set calls persisted at a known point must call it
 * afterwards.
 */
using UnityEngine;
using CodeStage.AntiCheat.ObscuredTypes;

/// PlayerPrefs data store layer implementation.
public class PlayerPrefsDataStore : IDataStore
{

    /// <summary>
    /// Holds no state, because all data lives in ObscuredPrefs, so every instance reads and writes
    /// the same keys.
    /// </summary>
    public PlayerPrefsDataStore()
    {

    }

    public void Synchronize() {
        ObscuredPrefs.Save();
    }

    public bool HasKey(string key) {
        return ObscuredPrefs.HasKey(key);
    }

    public void DeleteKey(string key) {
        ObscuredPrefs.DeleteKey(key);
    }

    /// <summary>
    /// Overloads without a default leave the value returned for an absent key to ObscuredPrefs, so
    /// pass a default to choose it.
    /// </summary>
    public string GetString(string key) {
        return ObscuredPrefs.GetString(key);
    }

    public string GetString(string key, string defaultValue) {
        return ObscuredPrefs.GetString(key, defaultValue);
    }

    public void SetString(string key, string value) {
        ObscuredPrefs.SetString(key, value);
    }

    public bool GetBool(string key) {
        return ObscuredPrefs.GetBool(key);
    }

    public bool GetBool(string key, bool defaultValue) {
        return ObscuredPrefs.GetBool(key, defaultValue);
    }

    public void SetBool(string key, bool value) {
        ObscuredPrefs.SetBool(key, value);
    }

    public int GetInt(string key) {
        return ObscuredPrefs.GetInt(key);
    }

    public int GetInt(string key, int defaultValue) {
        return ObscuredPrefs.GetInt(key, defaultValue);
    }

    public void SetInt(string key, int value) {
        ObscuredPrefs.SetInt(key, value);
    }

    /// <summary>
    /// The long and double overloads let values beyond int and float range be stored without
    /// narrowing.
    /// </summary>
    public long GetLong(string key) {
        return ObscuredPrefs.GetLong(key);
    }

    public long GetLong(string key, long defaultValue) {
        return ObscuredPrefs.GetLong(key, defaultValue);
    }

    public void SetLong(string key, long value) {
        ObscuredPrefs.SetLong(key, value);
    }

    public float GetFloat(string key) {
        return ObscuredPrefs.GetFloat(key);
    }

    public float GetFloat(string key, float defaultValue) {
        return ObscuredPrefs.GetFloat(key, defaultValue);
    }

    public void SetFloat(string key, float value) {
        ObscuredPrefs.SetFloat(key, value);
    }

    public double GetDouble(string key) {
        return ObscuredPrefs.GetDouble(key);
    }

    public double GetDouble(string key, double defaultValue) {
        return ObscuredPrefs.GetDouble(key, defaultValue);
    }

    public void SetDouble(string key, double value) {
        ObscuredPrefs.SetDouble(key, value);
    }

}
