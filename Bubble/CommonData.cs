/*
 * Keeps a string-keyed dictionary in memory and stores it in the data store as zlib-compressed
 * JSON in Base64, next to a hex MD5 checksum. The checksum is taken over the compressed bytes
 * wrapped in fixed prefix and postfix blocks. The constructor loads at once. Set and Remove only
 * mark the data dirty, and nothing reaches the store until Synchronize is called. If the stored
 * checksum does not match, Load leaves the dictionary empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Garravel;
using Ionic.Zlib;

public class CommonData
{
	private const string KEY_DATA = "common_data";
	private const string KEY_DATA_HASH = "common_data_hash";
	
	private readonly IDataStore dataStore;
	
	/// <summary>
	/// Set or Remove raises this flag when they change the dictionary, and Save writes only while
	/// it is true.
	/// </summary>
	private bool dataIsDirty = false;
	
	private readonly Dictionary<string, object> data = new Dictionary<string, object>();
	
	public CommonData(IDataStore dataStore)
	{
		this.dataStore = dataStore;
		
		Load();
	}
	
    private static readonly byte[] MAGIC_PREFIX = new byte[]{0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};
    private static readonly byte[] MAGIC_POSTFIX = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

	public object Get(string key)
	{
		object result;
		
		// A missing key yields null, so here a stored null looks the same as an absent key.
		data.TryGetValue(key, out result);
		
		return result;
	}
	
	public bool TryGet(string key, out object output)
	{
		// This is also false when the key exists but holds null.
		return (data.TryGetValue(key, out output) && output != null);
	}
	
	public void Set(string key, object value)
	{
		data[key] = value;
		
		dataIsDirty = true;
	}

	public void Remove(string key)
	{
		if (data.Remove(key))
		{
			dataIsDirty = true;
		}
	}
	
	public void Synchronize()
	{
		Save();
	}
	
	public void Cleanup()
	{
	}
	
	// -------------------------------------------------------------------------

	private void Load()
	{
		// Resetting first means any early return below leaves an empty, clean dictionary.
		dataIsDirty = false;
		data.Clear();
		
		try
		{
			var zippedData = dataStore.GetString(KEY_DATA, null);
			var expectedHash = dataStore.GetString(KEY_DATA_HASH, null);
			
			if (string.IsNullOrEmpty(zippedData) || string.IsNullOrEmpty(expectedHash))
			{
				return;
			}

			var bytes = Convert.FromBase64String(zippedData);
			
			if (bytes == null)
			{
				return;
			}
			
			// The hash must be built exactly as in Save, with the prefix, then the data, then the
			// postfix, or the stored data will fail this check.
			var md5 = MD5.Create();
			
			md5.Initialize();
			md5.TransformBlock(MAGIC_PREFIX, 0, MAGIC_PREFIX.Length, null, 0);
			md5.TransformBlock(bytes, 0, bytes.Length, null, 0);
			md5.TransformFinalBlock(MAGIC_POSTFIX, 0, MAGIC_POSTFIX.Length);
			
			var computedHash = DataUtils.BytesToHexString(md5.Hash);
			
			if (!string.Equals(expectedHash, computedHash))
			{
				return; // checksum doesn't match
			}
			
			var jsonData = ZlibStream.UncompressString(bytes);
			
			if (jsonData == null)
			{
				return; // data structure is broken
			}
			
			var dict = JSON.Decode(jsonData) as System.Collections.IDictionary;
			
			if (dict == null)
			{
				return;
			}
			
			foreach (System.Collections.DictionaryEntry pair in dict)
			{
				var key = pair.Key as string;
				var val = pair.Value;
				
				// Entries with a non-string or empty key, or a null value, are dropped.
				if (string.IsNullOrEmpty(key) || val == null)
				{
					continue;
				}
				
				data[key] = val;
			}
		}
        catch (Exception)
		{
		}
	}

	private void Save()
	{
		if (!dataIsDirty)
		{
			return;
		}
		
		dataIsDirty = false;
		
		var jsonData = JSON.Encode(data);
		var bytes = ZlibStream.CompressString(jsonData);
		var zippedData = Convert.ToBase64String(bytes);
		
		var md5 = MD5.Create();
		
		md5.Initialize();
		md5.TransformBlock(MAGIC_PREFIX, 0, MAGIC_PREFIX.Length, null, 0);
		md5.TransformBlock(bytes, 0, bytes.Length, null, 0);
		md5.TransformFinalBlock(MAGIC_POSTFIX, 0, MAGIC_POSTFIX.Length);
			
		var checksum = DataUtils.BytesToHexString(md5.Hash);
		
		// The data and its hash are written together, and Load rejects data whose hash does not
		// match.
		dataStore.SetString(KEY_DATA, zippedData);
		dataStore.SetString(KEY_DATA_HASH, checksum);
	}
}
