/*
 * Refreshes the locally stored game description from the backend as one command driven by a
 * coroutine. An init POST returns the latest client and definition versions, the server time and a
 * resource base URL. If the local definition is current, the command raises onIsActual and stops.
 * Otherwise it fetches worlds, levels, scores, config, boosters, gifts, pack prices and gates, in
 * that fixed order, into sub-collections already linked into the description dictionary. The
 * finished description is JSON-encoded, compressed, XORed and written as Base64, and a two-part
 * MD5 hash goes to ObscuredPrefs. Every step shares the shouldCancel flag, which Cancel and any
 * failure raise, so later steps stop once it is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Ionic.Zlib;
using CodeStage.AntiCheat.ObscuredTypes;
using Garravel;

public class UpdateGameDataCommand : Command
{
	private const int DEFAULT_INITIAL_GOLD_FOR_BUILD_IN_DESCRIPTION = 10;

	private const string appManagerPrefabPath = "Assets/Prefabs/game/ApplicationManager.prefab";

	/// <summary>
	/// Seconds a single web request may run before LoadWebResource or ExecuteRemoteRequest abandons
	/// it and reports RequestTimeout.
	/// </summary>
	private const int TIMEOUT_DURATION = 60;

	/// <summary>
	/// Seconds the init request may run before onStartUpdate is raised early.
	/// </summary>
	private const int MAX_TIME_TO_SHOW_UPDATE_NOTIFICATION = 1;

	/// <summary>
	/// Progress increment per level-step yield; see the progress loop in GetCoroutine.
	/// </summary>
	private const float progressStep = 0.1f;

	private const float progressInitOffset = 0f;

	private const float progressInitWeight = 0.1f;

	/// <summary>
	/// Root of the saved description. The constructor registers the sub-collections below under
	/// fixed keys, so later code only mutates them and never re-adds them.
	/// </summary>
	private readonly IDictionary description = new Dictionary<string, object>();

	private readonly IDictionary levelsInDescription = new Dictionary<string, string>();

	private readonly IDictionary levelHashesInDescription = new Dictionary<string, string>();

	private readonly IDictionary levelUpdates = new Dictionary<string, object>();

	private readonly IDictionary scoresInDescription = new Dictionary<string, object>();

	private readonly IDictionary boostersInDescription = new Dictionary<string, object>();

	private readonly IDictionary versionInfoInDescription = new Dictionary<string, object>();

	private readonly IList giftsInDescription = new List<object>();

	private readonly IList packPricesInDescription = new List<object>();

	private readonly IList gatesDescription = new List<object>();

	/// <summary>
	/// Lookup copy of the world's level names. DownloadVersionsAndLevels uses it to pick which
	/// levels to keep and to require each one on the server.
	/// </summary>
	private readonly HashSet<string> levelsSetInDescription = new HashSet<string>();

	/// <summary>
	/// The same names in world order, with duplicates kept. This list, not the set, is what gets
	/// saved under levels_set.
	/// </summary>
	private readonly List<string> levelsListInDescription = new List<string>();

	private string userID;

	private string token;

	/// <summary>
	/// Previously saved description, read only for per-level reuse. When it holds no levels, every
	/// level is downloaded.
	/// </summary>
	private IDictionary oldDescription;

	private string dataPath;

	private string resourcesBaseURL;

	private string targetPostfix;

	private string targetPrefix;

	private int currentClientVersion;

	private int currentDefinitionVersion;

	private int latestClientVersion;

	private int latestDefinitionVersion;

	/// <summary>
	/// Raised by Cancel and by NotifyCommandFailAndCleanup. Every loop and step checks it and
	/// stops, so one failure halts the whole pipeline.
	/// </summary>
	private bool shouldCancel;

	private Action<float> onProgress;

	private Action onStartUpdate;

	/// <summary>
	/// Passed to BackendController.ProvideSecureData for the init request only when both a user ID
	/// and a token are present.
	/// </summary>
	private static readonly BaseCommandAuthScheme initAuthScheme = new BaseCommandAuthScheme(new BaseCommandAuthSchemePart[]
	{
		new BaseCommandAuthSchemePart("userId", new int[3]
		{
			10,
			8,
			14
		}, new int[3] { 2, 0, 1 })
	});

	private readonly IServerTimeManager serverTimeManager;

	/// <summary>
	/// Built once at construction, so every resource URL of this command carries the same ts query
	/// value.
	/// </summary>
	private readonly string fileRequestPostfix;

	/// <summary>
	/// Set only after an init response that carries a resource URL; it stays unset if init fails
	/// earlier.
	/// </summary>
	public GameDataVersion serverGameDataVersion { get; private set; }

	public event Action onIsActual;

	public event Action onDataUpdated;

	public event Action<FailReason> onFail;

	/// <summary>
	/// Raised with parsed challenge entries when the init response carries them and the stored
	/// client version is not older than the server's.
	/// </summary>
	public event Action<List<ChallengeControllerInternals.ChallengeData>> onChallengeData;

	public UpdateGameDataCommand(BackendTargetName target, IDictionary oldDescription, int clientVersion, int currentDefinitionVersion, string userID, string token, IServerTimeManager serverTimeManager, Action<float> onProgress = null, Action onStartUpdate = null)
	{
		targetPostfix = target.ToPostfix();
		targetPrefix = target.ToPrefix();
		this.userID = userID;
		this.token = token;
		this.serverTimeManager = serverTimeManager;
		this.onProgress = onProgress;
		this.onStartUpdate = onStartUpdate;
		this.oldDescription = oldDescription;
		dataPath = ApplicationConstants.GetDownloadedGameDataPath();
		currentClientVersion = clientVersion;
		this.currentDefinitionVersion = currentDefinitionVersion;
		// The timestamp is cast to long, so the fraction is dropped; for example, 123.9 seconds
		// becomes ts=123.
		fileRequestPostfix = ".json?ln=json&ts=" + (long)TimeUtils.DateTimeToTimestampInSeconds(DateTime.UtcNow);
		// Only timeOffset and config are added to the description after this point.
		description.Add("levels", levelsInDescription);
		description.Add("level_hashes", levelHashesInDescription);
		description.Add("level_updates", levelUpdates);
		description.Add("scores", scoresInDescription);
		description.Add("boosters_packs", boostersInDescription);
		description.Add("levels_set", levelsListInDescription);
		description.Add("prices", packPricesInDescription);
		description.Add("version_info", versionInfoInDescription);
		description.Add("gifts", giftsInDescription);
		description.Add("gates", gatesDescription);
	}

	public override void Execute()
	{
		// The command advances one step per yielded frame of the scheduler's coroutine.
		Scheduler.Instance.StartCoroutine(GetCoroutine());
	}

	public override void Cancel()
	{
		// This only raises the flag. The running coroutine sees it at its next check, reports
		// FailReason.Cancel and calls base.Cancel.
		shouldCancel = true;
	}

	private IEnumerator GetCoroutine()
	{
		IDictionary initData = new Dictionary<object, object>();
		// Authentication is attempted only when both values are non-empty. Otherwise userId is
		// sent empty and no auth scheme is passed.
		bool auth = !(string.IsNullOrEmpty(userID) || string.IsNullOrEmpty(token));
		initData.Add("userId", auth ? userID : string.Empty);
		initData.Add("auth", auth);
		DateTime initRequestStart = DateTime.UtcNow;
		// ExecuteRemoteRequest is an iterator, so nothing is sent until the first MoveNext. The
		// token argument is already captured, which lets the fields be cleared right after.
		IEnumerator loadInit = ExecuteRemoteRequest("https://game-api.example/match3/api/", "game", "init", initData, token, auth ? initAuthScheme : null, false);
		userID = null;
		token = null;
		DateTime requestStartTime = TimeUtils.CurrentFrameTime;
		// The request is pumped by hand rather than yielded directly, so the elapsed time can be
		// checked every frame.
		while (loadInit.MoveNext())
		{
			// Fires onStartUpdate once if init runs past one second, for example at 1.2 s elapsed.
			// Nulling it stops a second call.
			if (onStartUpdate != null && TimeUtils.AbsoluteSecondsBetweenDates(TimeUtils.CurrentFrameTime, requestStartTime) > MAX_TIME_TO_SHOW_UPDATE_NOTIFICATION)
			{
				DataUtils.SafeCall(onStartUpdate);
				onStartUpdate = null;
			}
			yield return null;
		}
		DataUtils.SafeCall(onProgress, 0.1f);
		// This is also true after a failed request, because NotifyCommandFailAndCleanup raises the
		// flag.
		if (shouldCancel)
		{
			DataUtils.SafeCall(onFail, FailReason.Cancel);
			base.Cancel();
			yield break;
		}
		// On success the last item yielded by the request is the response string; on failure only
		// nulls were yielded.
		string responseText = loadInit.Current as string;
		if (string.IsNullOrEmpty(responseText))
		{
			DataUtils.SafeCall(onFail, FailReason.InvalidServerResponse);
			base.Cancel();
			yield break;
		}
		DateTime currentLocalTime = DateTime.UtcNow;
		// Round-trip duration of init. Half of it is used below as the error bound of the server
		// time.
		double initRequestDuration = Math.Abs((currentLocalTime - initRequestStart).TotalSeconds);
		// This local copy shadows the field. The version keys are client and def, each suffixed
		// with the target prefix.
		string targetPrefix = this.targetPrefix;
		IDictionary response = JSON.Decode(responseText) as IDictionary;
		IDictionary version = DataUtils.TryGetDictionaryElement<IDictionary>(response, "version");
		latestClientVersion = DataUtils.SafeGetInt(version, "client" + targetPrefix);
		latestDefinitionVersion = DataUtils.SafeGetInt(version, "def" + targetPrefix);
		ulong serverCurrentTimestamp = DataUtils.SafeGetUnsignedLong(response, "actualTS");
		IList challenges = DataUtils.TryGetDictionaryElement<IList>(response, "challenge");
		// A missing or zero actualTS leaves the server time manager untouched and stores a zero
		// offset.
		if (serverCurrentTimestamp > 0)
		{
			DateTime serverTime = TimeUtils.DateTimeFromTimestampInMiliseconds((double)serverCurrentTimestamp);
			// Example: init took 0.4 s and local time is 0.5 s ahead of the server stamp. The
			// error is 0.2 s, and the stored timeOffset is 0.5 - 0.2 = 0.3 s.
			double serverTimeError = initRequestDuration * 0.5;
			serverTimeManager.UpdateServerTimeOffset(serverTime, serverTimeError);
			description["timeOffset"] = (currentLocalTime - serverTime).TotalSeconds - serverTimeError;
		}
		else
		{
			description["timeOffset"] = 0;
		}
		resourcesBaseURL = DataUtils.SafeGetString(response, "url");
		// The response has already been read through the DataUtils helpers before this null check
		// runs.
		if (response == null || string.IsNullOrEmpty(resourcesBaseURL))
		{
			DataUtils.SafeCall(onFail, FailReason.InvalidServerResponse);
			NotifyCommandFailAndCleanup();
			yield break;
		}
		serverGameDataVersion = new GameDataVersion(latestClientVersion, latestDefinitionVersion, serverCurrentTimestamp);
		// Challenges are parsed only when a handler exists and the stored client is at least the
		// server client version. Non-dictionary entries are skipped, and entries whose constructor
		// throws are dropped.
		if (onChallengeData != null && challenges != null && currentClientVersion >= latestClientVersion)
		{
			List<ChallengeControllerInternals.ChallengeData> challengesData = new List<ChallengeControllerInternals.ChallengeData>();
			if (challenges != null)
			{
				foreach (object obj in challenges)
				{
					IDictionary challengeDesc = obj as IDictionary;
					if (challengeDesc != null)
					{
						try
						{
							challengesData.Add(new ChallengeControllerInternals.ChallengeData(challengeDesc, serverTimeManager));
						}
						catch (Exception)
						{
						}
					}
				}
			}
			// Invoked directly rather than through SafeCall.
			onChallengeData(challengesData);
		}
		// Compares the built-in client version, not the clientVersion argument. A build older than
		// the server's fails with InvalidClientVersion.
		if (ApplicationConstants.CLIENT_VERSION < latestClientVersion)
		{
			DataUtils.SafeCall(onFail, FailReason.InvalidClientVersion);
			NotifyCommandFailAndCleanup();
			yield break;
		}
		// Outside play mode this check is skipped, and the full download always runs.
		if (Application.isPlaying)
		{
			// Data counts as current when the stored client is newer than the server's or the
			// stored definition is not older. For example, definition 5 vs 5 raises onIsActual,
			// while 4 vs 5 with equal clients downloads.
			if (currentClientVersion > latestClientVersion || currentDefinitionVersion >= latestDefinitionVersion)
			{
				DataUtils.SafeCall(onIsActual);
				NotifyCommandSuccessAndCleanup();
				yield break;
			}
		}
		// Worlds must come first, because this step fills levelsSetInDescription, which the level
		// step checks against.
		IEnumerator downloadWorlds = DownloadWorlds();
		while (downloadWorlds.MoveNext())
		{
			yield return downloadWorlds.Current;
		}
		if (shouldCancel)
		{
			DataUtils.SafeCall(onFail, FailReason.Cancel);
			base.Cancel();
			yield break;
		}
		DataUtils.SafeCall(onProgress, 0.2f);
		// Each level-step yield reports progressIndex * 0.1 clamped to 1. The first report is 0.2,
		// the ninth reaches 1.0, and later ones stay at 1.0.
		int progressIndex = 2;
		IEnumerator downloadVersionsAndLevels = DownloadVersionsAndLevels();
		while (downloadVersionsAndLevels.MoveNext())
		{
			// Raises onStartUpdate on the first level-step yield if the slow-init check did not
			// already raise it.
			DataUtils.SafeCall(onStartUpdate);
			onStartUpdate = null;
			DataUtils.SafeCall(onProgress, Mathf.Clamp(progressIndex * progressStep, 0f, 1f));
			progressIndex++;
			yield return downloadVersionsAndLevels.Current;
		}
		if (shouldCancel)
		{
			DataUtils.SafeCall(onFail, FailReason.Cancel);
			base.Cancel();
			yield break;
		}
		// The remaining steps run in fixed order, each followed by a cancel check, and each fills
		// its own sub-collection.
		IEnumerator downloadScores = DownloadScores();
		while (downloadScores.MoveNext())
		{
			yield return downloadScores.Current;
		}
		if (shouldCancel)
		{
			DataUtils.SafeCall(onFail, FailReason.Cancel);
			base.Cancel();
			yield break;
		}
		IEnumerator downloadConfig = DownloadConfig();
		while (downloadConfig.MoveNext())
		{
			yield return downloadConfig.Current;
		}
		if (shouldCancel)
		{
			DataUtils.SafeCall(onFail, FailReason.Cancel);
			base.Cancel();
			yield break;
		}
		IEnumerator downloadBoosters = DownloadBoosters();
		while (downloadBoosters.MoveNext())
		{
			yield return downloadBoosters.Current;
		}
		if (shouldCancel)
		{
			DataUtils.SafeCall(onFail, FailReason.Cancel);
			base.Cancel();
			yield break;
		}
		IEnumerator downloadGifts = DownloadGifts();
		while (downloadGifts.MoveNext())
		{
			yield return downloadGifts.Current;
		}
		if (shouldCancel)
		{
			DataUtils.SafeCall(onFail, FailReason.Cancel);
			base.Cancel();
			yield break;
		}
		IEnumerator downloadPrices = DownloadPrices();
		while (downloadPrices.MoveNext())
		{
			yield return downloadPrices.Current;
		}
		if (shouldCancel)
		{
			DataUtils.SafeCall(onFail, FailReason.Cancel);
			base.Cancel();
			yield break;
		}
		IEnumerator downloadGates = DownloadGates();
		while (downloadGates.MoveNext())
		{
			yield return downloadGates.Current;
		}
		if (shouldCancel)
		{
			DataUtils.SafeCall(onFail, FailReason.Cancel);
			base.Cancel();
			yield break;
		}
		// Version info is written last, so a saved description holds the versions its data was
		// fetched for.
		versionInfoInDescription.Add("client", latestClientVersion);
		versionInfoInDescription.Add("definition", latestDefinitionVersion);
		// The serialized description is compressed and XORed with SECRET_BYTES1. The first hash is
		// taken at this stage, and these bytes are what gets saved as Base64.
		string serializedDescription = JSON.Encode(description, false, false, int.MaxValue);
		byte[] descriptionData = ZlibStream.CompressString(serializedDescription);
		DataUtils.XorData(descriptionData, ApplicationConstants.SECRET_BYTES1);
		string hash = DataUtils.CalculateHashMD5(descriptionData, false);
		string dataToSave = Convert.ToBase64String(descriptionData);
		bool saved = IOUtils.SafeSaveFile(dataPath, dataToSave);
		if (!saved)
		{
			DataUtils.SafeCall(onFail, FailReason.CantSaveFileOnDisk);
			NotifyCommandFailAndCleanup();
			yield break;
		}
		// The buffer is XORed again only after saving, so the file holds the singly XORed bytes
		// while the second hash covers the doubly XORed ones. desc_hash stores both hashes
		// concatenated.
		DataUtils.XorData(descriptionData, ApplicationConstants.SECRET_BYTES2);
		hash += DataUtils.CalculateHashMD5(descriptionData, false);
		ObscuredPrefs.SetString("desc_hash", hash);
		DataUtils.SafeCall(onDataUpdated);
		DataUtils.SafeCall(onProgress, 1f);
		// Callbacks are cleared so none fires after success.
		onProgress = null;
		onStartUpdate = null;
		NotifyCommandSuccessAndCleanup();
	}

	/// <summary>
	/// Fetches the version manifest and checks it against init. It then fills levels, hashes and
	/// update stamps for every world level, reusing old entries whose update stamp is unchanged and
	/// downloading the rest.
	/// </summary>
	private IEnumerator DownloadVersionsAndLevels()
	{
		string targetName = targetPostfix;
		string versionURL = IOUtils.CombineUnityPath(resourcesBaseURL, "version" + targetName + fileRequestPostfix);
		IEnumerator loadVersion = LoadWebResource(versionURL);
		while (loadVersion.MoveNext())
		{
			yield return null;
		}
		if (shouldCancel)
		{
			yield break;
		}
		string responseText = loadVersion.Current as string;
		// Returns silently here; a failed load has already reported itself and raised shouldCancel
		// inside LoadWebResource.
		if (string.IsNullOrEmpty(responseText))
		{
			yield break;
		}
		IDictionary oldLevelsDescriptions = DataUtils.TryGetDictionaryElement<IDictionary>(oldDescription, "levels");
		IDictionary oldLevelHashes = DataUtils.TryGetDictionaryElement<IDictionary>(oldDescription, "level_hashes");
		IDictionary oldLevelUpdates = DataUtils.TryGetDictionaryElement<IDictionary>(oldDescription, "level_updates");
		IDictionary response = JSON.Decode(responseText) as IDictionary;
		int responseClientVersion = DataUtils.SafeGetInt(response, "client");
		int responseDefinitionVersion = DataUtils.SafeGetInt(response, "definition");
		IList levelsList = DataUtils.TryGetDictionaryElement<IList>(response, "levels");
		// The manifest must match both versions from init exactly, or the data set is rejected.
		if (latestClientVersion != responseClientVersion || latestDefinitionVersion != responseDefinitionVersion)
		{
			DataUtils.SafeCall(onFail, FailReason.InvalidServerResponse);
			NotifyCommandFailAndCleanup();
			yield break;
		}
		if (levelsList == null)
		{
			DataUtils.SafeCall(onFail, FailReason.InvalidServerResponse);
			NotifyCommandFailAndCleanup();
			yield break;
		}
		// Non-dictionary or unnamed entries are skipped here, but the later loop fails on a
		// non-dictionary entry.
		HashSet<string> levelsListCache = new HashSet<string>();
		{
			int i = 0;
			int count = levelsList.Count;
			while (i < count)
			{
				IDictionary levelInfo = levelsList[i] as IDictionary;
				string name = DataUtils.SafeGetString(levelInfo, "name");
				if (!string.IsNullOrEmpty(name))
				{
					levelsListCache.Add(name);
				}
				i++;
			}
		}
		bool anyMissingLevel = false;
		// Every level listed by the world must appear in the manifest; one missing name fails the
		// whole update.
		foreach (string requiredLevelName in levelsSetInDescription)
		{
			if (!levelsListCache.Contains(requiredLevelName))
			{
				anyMissingLevel = true;
				break;
			}
		}
		if (anyMissingLevel)
		{
			DataUtils.SafeCall(onFail, FailReason.InvalidServerResponse);
			NotifyCommandFailAndCleanup();
			yield break;
		}
		for (int i = 0; i < levelsList.Count; i++)
		{
			IDictionary levelInfo = levelsList[i] as IDictionary;
			if (levelInfo == null)
			{
				DataUtils.SafeCall(onFail, FailReason.InvalidServerResponse);
				NotifyCommandFailAndCleanup();
				yield break;
			}
			int id = DataUtils.SafeGetInt(levelInfo, "id");
			ulong updateTimestamp = DataUtils.SafeGetUnsignedLong(levelInfo, "update");
			string name = DataUtils.SafeGetString(levelInfo, "name");
			// Manifest levels outside the world set are ignored and not saved.
			if (!levelsSetInDescription.Contains(name))
			{
				continue;
			}
			if (oldLevelsDescriptions != null)
			{
				string oldLevelDescription = DataUtils.SafeGetString(oldLevelsDescriptions, name);
				string oldLevelHash = DataUtils.SafeGetString(oldLevelHashes, name);
				// A level absent from the old update stamps defaults to ulong.MaxValue, so it is
				// reused only if the manifest reports that same value.
				ulong oldLevelUpdateTimestamp = DataUtils.SafeGetUnsignedLong(oldLevelUpdates, name, ulong.MaxValue);
				// Reuse needs an equal update stamp plus a non-empty old description and hash;
				// otherwise the level is downloaded again.
				if (updateTimestamp == oldLevelUpdateTimestamp && !string.IsNullOrEmpty(oldLevelDescription) && !string.IsNullOrEmpty(oldLevelHash))
				{
					levelsInDescription[name] = oldLevelDescription;
					levelHashesInDescription[name] = oldLevelHash;
					levelUpdates[name] = oldLevelUpdateTimestamp;
					continue;
				}
			}
			IEnumerator loadLevel = DownloadLevel(id, updateTimestamp, name);
			while (loadLevel.MoveNext())
			{
				yield return null;
			}
			string levelDescription = loadLevel.Current as string;
			// Stops without reporting; a failed load or a mismatch in DownloadLevel has already
			// reported and raised shouldCancel.
			if (shouldCancel || string.IsNullOrEmpty(levelDescription))
			{
				yield break;
			}
			// Each level is compressed, XORed with SECRET_BYTES1 and hashed, then XORed with
			// SECRET_BYTES2 and hashed again. Unlike the description file, the stored Base64 holds
			// the doubly XORed bytes.
			byte[] data = ZlibStream.CompressString(levelDescription);
			DataUtils.XorData(data, ApplicationConstants.SECRET_BYTES1);
			string hash = DataUtils.CalculateHashMD5(data, false);
			DataUtils.XorData(data, ApplicationConstants.SECRET_BYTES2);
			hash += DataUtils.CalculateHashMD5(data, false);
			string levelBase64 = Convert.ToBase64String(data);
			levelsInDescription[name] = levelBase64;
			levelHashesInDescription[name] = hash;
			levelUpdates[name] = updateTimestamp;
		}
	}

	/// <summary>
	/// Fetches one level file named from the target, versions, id and update stamp. It yields the
	/// level's description only if the response echoes the same name, id and update stamp.
	/// </summary>
	private IEnumerator DownloadLevel(int id, ulong updateTimestamp, string name)
	{
		string targetName = targetPostfix;
		// Example: id 7, update 42, definition 12 and client 40 give
		// levels/level<postfix>_12_40_7_42 followed by fileRequestPostfix.
		string levelURL = IOUtils.CombineUnityPath(resourcesBaseURL, "levels/level" + targetName + "_" + latestDefinitionVersion + "_" + latestClientVersion + "_" + id + "_" + updateTimestamp + fileRequestPostfix);
		IEnumerator request = LoadWebResource(levelURL);
		while (request.MoveNext())
		{
			yield return null;
		}
		if (shouldCancel)
		{
			yield break;
		}
		string responseText = request.Current as string;
		if (string.IsNullOrEmpty(responseText))
		{
			yield break;
		}
		IDictionary response = JSON.Decode(responseText) as IDictionary;
		int levelID = DataUtils.SafeGetInt(response, "id");
		ulong levelUpdateTimestamp = DataUtils.SafeGetUnsignedLong(response, "update");
		string levelName = DataUtils.SafeGetString(response, "name");
		string levelDescription = DataUtils.SafeGetString(response, "description");
		// The name is compared ordinally. A null description fails here, while an empty one passes
		// and is dropped by the caller.
		if (response == null || !string.Equals(levelName, name, StringComparison.Ordinal) || levelID != id || levelUpdateTimestamp != updateTimestamp || levelDescription == null)
		{
			DataUtils.SafeCall(onFail, FailReason.InvalidServerResponse);
			NotifyCommandFailAndCleanup();
			yield break;
		}
		yield return levelDescription;
	}

	/// <summary>
	/// Stores the config object as-is under config; the response must decode to a JSON object.
	/// </summary>
	private IEnumerator DownloadConfig()
	{
		string requestURL = ConstructURL("config");
		IEnumerator request = LoadWebResource(requestURL);
		while (request.MoveNext())
		{
			yield return null;
		}
		if (shouldCancel)
		{
			yield break;
		}
		string responseText = request.Current as string;
		if (string.IsNullOrEmpty(responseText))
		{
			yield break;
		}
		IDictionary data = JSON.Decode(responseText) as IDictionary;
		if (data == null)
		{
			DataUtils.SafeCall(onFail, FailReason.InvalidServerResponse);
			NotifyCommandFailAndCleanup();
			yield break;
		}
		description.Add("config", data);
	}

	/// <summary>
	/// Picks the world entry with the highest id among those with a non-empty definition. That
	/// definition is itself a JSON string holding the list of level names.
	/// </summary>
	private IEnumerator DownloadWorlds()
	{
		string requestURL = ConstructURL("world");
		IEnumerator request = LoadWebResource(requestURL);
		while (request.MoveNext())
		{
			yield return null;
		}
		if (shouldCancel)
		{
			yield break;
		}
		string responseText = request.Current as string;
		if (string.IsNullOrEmpty(responseText))
		{
			yield break;
		}
		IList data = JSON.Decode(responseText) as IList;
		if (data == null)
		{
			DataUtils.SafeCall(onFail, FailReason.InvalidServerResponse);
			NotifyCommandFailAndCleanup();
			yield break;
		}
		int latestID = int.MinValue;
		string latestDefinition = null;
		for (int i = 0; i < data.Count; i++)
		{
			IDictionary def = data[i] as IDictionary;
			int id = DataUtils.SafeGetInt(def, "id");
			string definition = DataUtils.SafeGetString(def, "definition");
			// The empty-latest test lets the first valid entry win even at int.MinValue. For
			// example, ids 3 and 7, both defined, give 7.
			if (!string.IsNullOrEmpty(definition) && (latestID < id || string.IsNullOrEmpty(latestDefinition)))
			{
				latestID = id;
				latestDefinition = definition;
			}
		}
		IList levelList = JSON.Decode(latestDefinition) as IList;
		if (levelList == null)
		{
			DataUtils.SafeCall(onFail, FailReason.InvalidServerResponse);
			NotifyCommandFailAndCleanup();
			yield break;
		}
		// Only non-empty string names are kept, and each is added to both the ordered list and the
		// lookup set.
		for (int i = 0; i < levelList.Count; i++)
		{
			string levelName = levelList[i] as string;
			if (!string.IsNullOrEmpty(levelName))
			{
				levelsListInDescription.Add(levelName);
				levelsSetInDescription.Add(levelName);
			}
		}
	}

	/// <summary>
	/// Maps each named score entry to its amount; a later entry with the same name overwrites an
	/// earlier one.
	/// </summary>
	private IEnumerator DownloadScores()
	{
		string requestURL = ConstructURL("score");
		IEnumerator request = LoadWebResource(requestURL);
		while (request.MoveNext())
		{
			yield return null;
		}
		if (shouldCancel)
		{
			yield break;
		}
		string responseText = request.Current as string;
		if (string.IsNullOrEmpty(responseText))
		{
			yield break;
		}
		IList data = JSON.Decode(responseText) as IList;
		if (data == null)
		{
			DataUtils.SafeCall(onFail, FailReason.InvalidServerResponse);
			NotifyCommandFailAndCleanup();
			yield break;
		}
		for (int i = 0; i < data.Count; i++)
		{
			IDictionary scoreDef = data[i] as IDictionary;
			int amount = DataUtils.SafeGetInt(scoreDef, "amount");
			string name = DataUtils.SafeGetString(scoreDef, "name");
			if (!string.IsNullOrEmpty(name))
			{
				scoresInDescription[name] = amount;
			}
		}
	}

	/// <summary>
	/// Keeps only boosters with a name and a positive amount and price. It stores amount, price and
	/// unlockLevel, which defaults to -1 when absent.
	/// </summary>
	private IEnumerator DownloadBoosters()
	{
		string requestURL = ConstructURL("booster");
		IEnumerator request = LoadWebResource(requestURL);
		while (request.MoveNext())
		{
			yield return null;
		}
		if (shouldCancel)
		{
			yield break;
		}
		string responseText = request.Current as string;
		if (string.IsNullOrEmpty(responseText))
		{
			yield break;
		}
		IList data = JSON.Decode(responseText) as IList;
		if (data == null)
		{
			DataUtils.SafeCall(onFail, FailReason.InvalidServerResponse);
			NotifyCommandFailAndCleanup();
			yield break;
		}
		for (int i = 0; i < data.Count; i++)
		{
			IDictionary boosterDef = data[i] as IDictionary;
			int amount = DataUtils.SafeGetInt(boosterDef, "amount");
			int price = DataUtils.SafeGetInt(boosterDef, "price");
			int unlockLevel = DataUtils.SafeGetInt(boosterDef, "unlockLevel", -1);
			string name = DataUtils.SafeGetString(boosterDef, "name");
			if (!string.IsNullOrEmpty(name) && amount > 0 && price > 0)
			{
				IDictionary finalDef = new Dictionary<string, object>();
				finalDef.Add("amount", amount);
				finalDef.Add("price", price);
				finalDef.Add("unlockLevel", unlockLevel);
				boostersInDescription[name] = finalDef;
			}
		}
	}

	/// <summary>
	/// Copies every entry into gifts; entries that are not dictionaries are added as null.
	/// </summary>
	private IEnumerator DownloadGifts()
	{
		string requestURL = ConstructURL("gift");
		IEnumerator request = LoadWebResource(requestURL);
		while (request.MoveNext())
		{
			yield return null;
		}
		if (shouldCancel)
		{
			yield break;
		}
		string responseText = request.Current as string;
		if (string.IsNullOrEmpty(responseText))
		{
			yield break;
		}
		IList data = JSON.Decode(responseText) as IList;
		if (data == null)
		{
			DataUtils.SafeCall(onFail, FailReason.InvalidServerResponse);
			NotifyCommandFailAndCleanup();
			yield break;
		}
		for (int i = 0; i < data.Count; i++)
		{
			IDictionary giftDef = data[i] as IDictionary;
			giftsInDescription.Add(giftDef);
		}
	}

	/// <summary>
	/// Copies all non-null pack entries unchanged.
	/// </summary>
	private IEnumerator DownloadPrices()
	{
		string requestURL = ConstructURL("pack");
		IEnumerator request = LoadWebResource(requestURL);
		while (request.MoveNext())
		{
			yield return null;
		}
		if (shouldCancel)
		{
			yield break;
		}
		string responseText = request.Current as string;
		if (string.IsNullOrEmpty(responseText))
		{
			yield break;
		}
		IList data = JSON.Decode(responseText) as IList;
		if (data == null)
		{
			DataUtils.SafeCall(onFail, FailReason.InvalidServerResponse);
			NotifyCommandFailAndCleanup();
			yield break;
		}
		foreach (object item in data)
		{
			if (item != null)
			{
				packPricesInDescription.Add(item);
			}
		}
	}

	/// <summary>
	/// Unlike the other lists, gates arrive wrapped in an object under the gates key; null items
	/// are skipped.
	/// </summary>
	private IEnumerator DownloadGates()
	{
		string requestURL = ConstructURL("gates");
		IEnumerator request = LoadWebResource(requestURL);
		while (request.MoveNext())
		{
			yield return null;
		}
		if (shouldCancel)
		{
			yield break;
		}
		string responseText = request.Current as string;
		if (string.IsNullOrEmpty(responseText))
		{
			yield break;
		}
		IDictionary data = JSON.Decode(responseText) as IDictionary;
		IList list = DataUtils.TryGetDictionaryElement<object>(data, "gates") as IList;
		if (list == null)
		{
			DataUtils.SafeCall(onFail, FailReason.InvalidServerResponse);
			NotifyCommandFailAndCleanup();
			yield break;
		}
		foreach (object item in list)
		{
			if (item != null)
			{
				gatesDescription.Add(item);
			}
		}
	}

	/// <summary>
	/// Builds service + target postfix + _definition_client + fileRequestPostfix under the resource
	/// base URL. For example, score with definition 12 and client 40 gives
	/// score&lt;postfix&gt;_12_40.json?ln=json&amp;ts=...
	/// </summary>
	private string ConstructURL(string service, bool withDefinitionVersion = true, bool withClientVersion = true)
	{
		string fileNamePostfix = targetPostfix;
		fileNamePostfix = fileNamePostfix + "_" + latestDefinitionVersion + "_" + latestClientVersion;
		string fileName = service + fileNamePostfix;
		return IOUtils.CombineUnityPath(resourcesBaseURL, fileName + fileRequestPostfix);
	}

	/// <summary>
	/// Polls a GET each frame for up to TIMEOUT_DURATION seconds and yields the response string as
	/// its last item, decoded unless decodeResponse is false. On failure it yields nothing more,
	/// reports through onFail and calls NotifyCommandFailAndCleanup.
	/// </summary>
	private IEnumerator LoadWebResource(string URL, bool decodeResponse = true)
	{
		WWW request = new WWW(URL);
		DateTime requestStartTime = TimeUtils.CurrentFrameTime;
		while (!request.isDone && TimeUtils.AbsoluteSecondsBetweenDates(TimeUtils.CurrentFrameTime, requestStartTime) < TIMEOUT_DURATION)
		{
			if (shouldCancel)
			{
				request = null;
				yield break;
			}
			yield return null;
		}
		if (!request.isDone)
		{
			request = null;
		}
		// An unreachable network takes precedence, so a timeout while offline reports
		// NoNetworkConnection. A finished request with an error reports InvalidServerResponse, and
		// an abandoned one reports RequestTimeout.
		if (request == null || !string.IsNullOrEmpty(request.error))
		{
			if (ApplicationUtils.NetworkReachability == NetworkReachability.NotReachable)
			{
				DataUtils.SafeCall(onFail, FailReason.NoNetworkConnection);
			}
			else if (request != null)
			{
				DataUtils.SafeCall(onFail, FailReason.InvalidServerResponse);
			}
			else
			{
				DataUtils.SafeCall(onFail, FailReason.RequestTimeout);
			}
			NotifyCommandFailAndCleanup();
		}
		else if (string.IsNullOrEmpty(request.text))
		{
			DataUtils.SafeCall(onFail, FailReason.InvalidServerResponse);
			NotifyCommandFailAndCleanup();
		}
		else
		{
			string response = (decodeResponse ? Decode(request.text) : request.text);
			yield return response;
		}
	}

	/// <summary>
	/// POSTs the JSON-encoded data to baseURL/controller/method with the default headers, adding
	/// secure data first when a token and scheme are given. Timeout and error handling match
	/// LoadWebResource, but an empty body is passed on for the caller to reject.
	/// </summary>
	private IEnumerator ExecuteRemoteRequest(string baseURL, string controller, string method, IDictionary data, string token, BaseCommandAuthScheme scheme, bool decodeResponse)
	{
		if (!string.IsNullOrEmpty(token) && scheme != null)
		{
			BackendController.ProvideSecureData(data, controller, method, token, scheme);
		}
		string URL = IOUtils.CombineUnityPath(IOUtils.CombineUnityPath(baseURL, controller), method);
		byte[] dataRAW = System.Text.Encoding.UTF8.GetBytes(JSON.Encode(data, false, false, int.MaxValue));
		WWW remoteRequest = new WWW(URL, dataRAW, BackendConstants.DEFAULT_REQUEST_HEADERS);
		DateTime requestStartTime = TimeUtils.CurrentFrameTime;
		while (!remoteRequest.isDone && TimeUtils.AbsoluteSecondsBetweenDates(TimeUtils.CurrentFrameTime, requestStartTime) < TIMEOUT_DURATION)
		{
			if (shouldCancel)
			{
				remoteRequest = null;
				yield break;
			}
			yield return null;
		}
		if (!remoteRequest.isDone)
		{
			remoteRequest = null;
		}
		if (remoteRequest == null || !string.IsNullOrEmpty(remoteRequest.error))
		{
			if (ApplicationUtils.NetworkReachability == NetworkReachability.NotReachable)
			{
				DataUtils.SafeCall(onFail, FailReason.NoNetworkConnection);
			}
			else if (remoteRequest != null)
			{
				DataUtils.SafeCall(onFail, FailReason.InvalidServerResponse);
			}
			else
			{
				DataUtils.SafeCall(onFail, FailReason.RequestTimeout);
			}
			NotifyCommandFailAndCleanup();
		}
		else
		{
			string response = (decodeResponse ? Decode(remoteRequest.text) : remoteRequest.text);
			yield return response;
		}
	}

	/// <summary>
	/// Clears every event so no subscriber is called after the command finishes.
	/// </summary>
	protected override void Cleanup()
	{
		onIsActual = null;
		onDataUpdated = null;
		onFail = null;
		onChallengeData = null;
		base.Cleanup();
	}

	/// <summary>
	/// Raising shouldCancel here is what stops the outer pipeline after any step fails.
	/// </summary>
	protected override void NotifyCommandFailAndCleanup()
	{
		shouldCancel = true;
		base.NotifyCommandFailAndCleanup();
	}

	/// <summary>
	/// Inverse of Decode: UTF-8 bytes, Base64, XOR with the key bytes, then Base64 again.
	/// </summary>
	private string Encode(string text)
	{
		byte[] data = System.Text.Encoding.UTF8.GetBytes(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text)));
		DataUtils.XorData(data, System.Text.Encoding.UTF8.GetBytes("YOUR_RESPONSE_XOR_KEY"));
		return Convert.ToBase64String(data);
	}

	/// <summary>
	/// Reverses Encode. Malformed Base64 at either stage makes Convert.FromBase64String throw
	/// FormatException.
	/// </summary>
	private string Decode(string text)
	{
		byte[] data = Convert.FromBase64String(text);
		DataUtils.XorData(data, System.Text.Encoding.UTF8.GetBytes("YOUR_RESPONSE_XOR_KEY"));
		return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(System.Text.Encoding.UTF8.GetString(data)));
	}

	/// <summary>
	/// Reasons passed to onFail. Cancel is reported whenever a step check finds shouldCancel set,
	/// including after an earlier failure raised it.
	/// </summary>
	public enum FailReason
	{
		NoNetworkConnection,
		InvalidServerResponse,
		InvalidClientVersion,
		CantSaveFileOnDisk,
		RequestTimeout,
		Cancel
	}

	private class Log : GameLogGeneric<Log>
	{
		public Log()
		{
		}
	}
}
