/*
 * Keeps a string-keyed set of values as one JSON file under Unity's persistent data folder.
 * GetInstance caches one store per resolved path, so every caller naming the same store shares one
 * in-memory dictionary. The constructor reads the file once, and each change rewrites the whole
 * file synchronously.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Quaravel
{
    /// <summary>
    /// A named set of text values kept in a file in the persistent data folder. There is one
    /// instance per file, and every change is written at once.
    /// </summary>
    public class PersistentStore
    {
        /// <summary>
        /// Keyed by the full file path rather than the bare name, shared by the whole process and
        /// never emptied.
        /// </summary>
        private static Dictionary<string, PersistentStore> _instances = new Dictionary<string, PersistentStore>();

        private string _path;
        private Dictionary<string, object> _values;

        public static PersistentStore GetInstance(string pName)
        {
            string path = Path.Combine(Application.persistentDataPath, pName + ".json");
            PersistentStore store;
            if (!_instances.TryGetValue(path, out store))
            {
                store = new PersistentStore(path);
                _instances.Add(path, store);
            }
            return store;
        }

        private PersistentStore(string pPath)
        {
            _path = pPath;
            // A missing file, or contents that decode to something other than a dictionary, start
            // an empty store.
            _values = (File.Exists(_path) ? Garravel.JSON.Decode(File.ReadAllText(_path)) as Dictionary<string, object> : null) ?? new Dictionary<string, object>();
        }

        public bool IsEmpty { get { return _values.Count == 0; } }

        public bool Has(string pKey)
        {
            return _values.ContainsKey(pKey);
        }

        public string GetString(string pKey)
        {
            object value;
            // A value that exists but is not a string, such as a number read from the file, also
            // comes back null, the same as a missing key.
            return _values.TryGetValue(pKey, out value) ? value as string : null;
        }

        public void Set(string pKey, string pValue)
        {
            _values[pKey] = pValue;
            Save();
        }

        public void Delete(string pKey)
        {
            // The file is written only when a key was actually present.
            if (_values.Remove(pKey))
                Save();
        }

        public void Clear()
        {
            _values.Clear();
            Save();
        }

        public void CopyFrom(PersistentStore pOther)
        {
            // Entries of the other store overwrite same-named keys here, keys found only here are
            // kept, and then one write saves the merged result.
            foreach (var pair in pOther._values)
                _values[pair.Key] = pair.Value;
            Save();
        }

        private void Save()
        {
            File.WriteAllText(_path, Garravel.JSON.Encode(_values));
        }
    }
}
