using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Garravel;
using Ionic.Zlib;
using UnityEngine;

/// <summary>
/// Does the editor's part for the built-in game data (the start and the tests): turns the plain JSON
/// of Game/Resources/BuildInGameData.json into the form ApplicationManager keeps (levels stored as
/// UpdateGameDataCommand stores them; the whole description zlib-compressed, masked and Base64) and
/// its hash pair.
/// </summary>
public static class GameDataFile
{
	public static string PlainPath
	{
		get { return Path.Combine(Resources.RootPath, "BuildInGameData.json"); }
	}

	/// <summary>
	/// The description as GetGameDataDescription returns it, levels encoded.
	/// </summary>
	public static IDictionary Description(string plainJson)
	{
		IDictionary description = (IDictionary)JSON.Decode(plainJson);
		Dictionary<string, object> levels = new Dictionary<string, object>();
		Dictionary<string, object> hashes = new Dictionary<string, object>();
		foreach (DictionaryEntry level in (IDictionary)description["levels"])
		{
			byte[] data = ZlibStream.CompressString(JSON.Encode(level.Value));
			DataUtils.XorData(data, ApplicationConstants.SECRET_BYTES1);
			string hash = DataUtils.CalculateHashMD5(data, false);
			DataUtils.XorData(data, ApplicationConstants.SECRET_BYTES2);
			hashes[(string)level.Key] = hash + DataUtils.CalculateHashMD5(data, false);
			levels[(string)level.Key] = Convert.ToBase64String(data);
		}
		description["levels"] = levels;
		description["level_hashes"] = hashes;
		return description;
	}

	/// <summary>
	/// The TextAsset text of the description, and its hash pair.
	/// </summary>
	public static string Encode(IDictionary description, out string hash)
	{
		byte[] data = ZlibStream.CompressString(JSON.Encode(description, false, false, int.MaxValue));
		DataUtils.XorData(data, ApplicationConstants.SECRET_BYTES1);
		hash = DataUtils.CalculateHashMD5(data, false);
		string text = Convert.ToBase64String(data);
		DataUtils.XorData(data, ApplicationConstants.SECRET_BYTES2);
		hash += DataUtils.CalculateHashMD5(data, false);
		return text;
	}
}
