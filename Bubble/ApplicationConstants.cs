using UnityEngine;
using System.IO;

public static class ApplicationConstants {
	#region Constants
	/// <summary>
	/// Hash of the description of the downloaded game data.
	/// </summary>
	public const string KEY_DOWNLOADED_GAME_DATA_DESCRIPTION_HASH = "desc_hash";

	/// <summary>
	/// The actual version info.
	/// </summary>
	public const string KEY_VERSION_INFO = "version_info";
	/// <summary>
	/// The client key from the version info.
	/// </summary>
	public const string KEY_VERSION_INFO_CLIENT = "client";
	/// <summary>
	/// The definition key from the version info.
	/// </summary>
	public const string KEY_VERSION_INFO_DEFINITION = "definition";
	
	// client that takes the definition from the server
	public const int CLIENT_VERSION = 65;

	// file path the to the description of the downloaded game data
	public const string DOWNLOADED_GAME_DATA_DESCRIPTION = "game.data";

	/// <summary>
	/// Resolved under the persistent data folder, so the file survives app updates on the device.
	/// </summary>
	public static string GetDownloadedGameDataPath() {
		return Path.Combine (Application.persistentDataPath, DOWNLOADED_GAME_DATA_DESCRIPTION);
	}

	// secret byte arrays
	public static readonly byte[] SECRET_BYTES1 = new byte[32] {
		0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
		0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
	};

	public static readonly byte[] SECRET_BYTES2 = new byte[32] {
		0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
		0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
	};

	public const string SECRET_BYTES3 = "SECRET_PLACEHOLDER";

	public const string HEYZAP_PUBLISHER_ID = "HEYZAP_PUBLISHER_ID_PLACEHOLDER";
	#endregion
}
