/*
 * Tests the data layer without the scenes: saving and reloading progress, refusing a save from
 * another device or a built-in description with a wrong hash, updating game data, the server time
 * check, and the gift and restock commands against a local server. Each instance gets its own data
 * folder and a BackendController. Start wires a new DataLibrary and that backend to each other the
 * way the game does. Commands report through success and fail events, which Run and Wait turn into
 * a boolean by pumping frames. Tests that need the network open a server in a using block.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using ChallengeControllerInternals;
using NotificationsControllerInternals;
using UnityEngine;
using Xunit;

/// <summary>
/// The player's progress, the game data and the game's backend. Each test runs in its own data
/// folder, as a fresh install would.
/// </summary>
public class DataTests : IDisposable
{
	/// <summary>
	/// Read from the plain game data file once per test; it is the current description for both the
	/// data library and the update command.
	/// </summary>
	readonly IDictionary description = GameDataFile.Description(File.ReadAllText(GameDataFile.PlainPath));
	readonly BackendController backend;
	/// <summary>
	/// Counted by DataLibrary's corrupted-save callback, across every Start in one test.
	/// </summary>
	int corruptedSaves;

	public DataTests()
	{
		TestWorld.Init();
		Host.dataPath = Path.Combine(TestWorld.DataPath, Guid.NewGuid().ToString("N"));
		backend = new GameObject("Backend").AddComponent<BackendController>();
	}

	public void Dispose()
	{
		Host.DestroyAll();
		Host.dataPath = TestWorld.DataPath;
	}

	/// <summary>
	/// Starts the data library as ApplicationManager does.
	/// </summary>
	DataLibrary Start()
	{
		// The library gets the backend and a time-check callback before the backend gets the
		// library. Each Start builds a new library over the same folder, which is how a restart is
		// made.
		var dataLibrary = new DataLibrary(() => corruptedSaves++);
		dataLibrary.Initialize(description, backend, null, () => backend.CheckServerTime());
		backend.Initialize(dataLibrary, BackendTargetName.Android);
		return dataLibrary;
	}

	/// <summary>
	/// Runs frames until the condition holds, for at most 10 s of real time (the requests are real HTTP).
	/// </summary>
	static bool Wait(Func<bool> condition)
	{
		var clock = System.Diagnostics.Stopwatch.StartNew();
		while (!condition() && clock.Elapsed.TotalSeconds < 10)
		{
			Host.RunFrame();
			Thread.Sleep(2);
		}
		return condition();
	}

	/// <summary>
	/// Executes the command and waits for its report: true for success, false for failure.
	/// </summary>
	static bool Run(Command command)
	{
		// Both events set the same nullable flag, so the wait ends on whichever comes first; Value
		// is read only after Assert.True has proven it set.
		bool? succeeded = null;
		command.onCommandSuccess += c => succeeded = true;
		command.onCommandFail += c => succeeded = false;
		command.Execute();
		Assert.True(Wait(() => succeeded.HasValue));
		return succeeded.Value;
	}

	/// <summary>
	/// The ApplicationManager of the first scene with the built-in game data set as the editor sets it
	/// (an inactive object: the game does not start).
	/// </summary>
	ApplicationManager Manager(out string hash)
	{
		var go = new GameObject("ApplicationManager");
		go.SetActive(false);
		var manager = go.AddComponent<ApplicationManager>();
		// Encode returns the asset text together with the hash it is checked against; storing both
		// is what lets GetGameDataDescription accept it.
		manager.buildInGameDataDescription = new TextAsset(GameDataFile.Encode(description, out hash));
		manager.buildInGameDataDescriptionHash = hash;
		manager.buildInDefinitionClientVersion = ApplicationConstants.CLIENT_VERSION;
		// Definition 1 matches the plain file, which the update test publishes again as definition
		// 2.
		manager.buildInDefinitionVersion = 1;
		return manager;
	}

	static int Definition(object description)
	{
		// Builds GameData with a null second argument only to read the definition number from its
		// version.
		return new GameData(description, null).version.definition;
	}

	static Server.StandInServer StartServer()
	{
		var server = new Server.StandInServer();
		server.Start(0);
		// The variable is set for the whole process and is not cleared here; the caller's using
		// block disposes the server.
		System.Environment.SetEnvironmentVariable("GAME_SERVER_URL", server.Url);
		return server;
	}

	[Fact]
	public void ProgressIsReadBackAfterRestart()
	{
		var dataLibrary = Start();
		// An empty folder is reported once through the corrupted-save callback; after a normal
		// save and Cleanup the restart reports nothing new, so the count stays 1.
		Assert.Equal(1, corruptedSaves);
		Assert.Equal(10, dataLibrary.userData.gold.GetValue());
		// Gold goes from the default 10 to 35 and lives from 5 to 3; both are expected back after
		// the restart.
		dataLibrary.userData.gold.Add(25);
		dataLibrary.userData.lives.Substract(2);
		dataLibrary.userData.unlockedLevel.SetValue(2);
		dataLibrary.userData.lastPlayedLevel.SetValue(2);
		dataLibrary.Synchronize();
		dataLibrary.Cleanup();

		var restarted = Start();
		Assert.Equal(1, corruptedSaves);
		Assert.Equal(35, restarted.userData.gold.GetValue());
		Assert.Equal(3, restarted.userData.lives.GetValue());
		Assert.Equal(2, restarted.userData.unlockedLevel.GetValue());
		// The level played last is the session's and the selected one again.
		Assert.Equal(2, (int)restarted.sessionData.lastPlayedLevel);
		Assert.Equal(2, (int)restarted.sessionData.selectedLevel);
	}

	[Fact]
	public void SaveOfAnotherDeviceIsNotLoaded()
	{
		var dataLibrary = Start();
		dataLibrary.userData.gold.SetValue(500);
		dataLibrary.Synchronize(true);
		dataLibrary.Cleanup();

		// Rewriting device_id makes the save belong to another device. The restart reports it as
		// corrupted, bringing the count to 2, and starts from 10 gold instead of 500.
		File.WriteAllText(Path.Combine(Application.persistentDataPath, "device_id"), "another-device");
		var elsewhere = Start();
		Assert.Equal(2, corruptedSaves);
		Assert.Equal(10, elsewhere.userData.gold.GetValue());
	}

	[Fact]
	public void BuiltInDescriptionWithAWrongHashIsRefused()
	{
		string hash;
		var manager = Manager(out hash);
		Assert.Equal(1, Definition(manager.GetGameDataDescription()));
		// Only the first character changes: '0' becomes '1' and anything else becomes '0', so a
		// hash starting "a3" now starts "03" and never equals the old one.
		manager.buildInGameDataDescriptionHash = (hash[0] == '0' ? "1" : "0") + hash.Substring(1);
		Assert.Null(manager.GetGameDataDescription());
	}

	[Fact]
	public void GameDataUpdateWritesTheNewDefinition()
	{
		using (var server = StartServer())
		{
			string plain = File.ReadAllText(GameDataFile.PlainPath);
			// The server publishes the same data with definition 2. Updating from version 1
			// downloads it and writes the downloaded file; the manager then reads definition 2, so
			// the download is preferred over the built-in data.
			server.Get<Server.BackendService>().Publish(plain.Replace("\"definition\": 1", "\"definition\": 2"));
			string result = null;
			var update = new UpdateGameDataCommand(BackendTargetName.Android, description, ApplicationConstants.CLIENT_VERSION, 1, null, null, backend);
			update.onDataUpdated += () => result = "updated";
			update.onIsActual += () => result = "actual";
			update.onFail += reason => result = reason.ToString();
			update.Execute();
			Assert.True(Wait(() => result != null));
			Assert.Equal("updated", result);
			Assert.True(File.Exists(ApplicationConstants.GetDownloadedGameDataPath()));
			string hash;
			Assert.Equal(2, Definition(Manager(out hash).GetGameDataDescription()));

			result = null;
			// Asked again from version 2, the server reports the data as current.
			var again = new UpdateGameDataCommand(BackendTargetName.Android, description, ApplicationConstants.CLIENT_VERSION, 2, null, null, backend);
			again.onDataUpdated += () => result = "updated";
			again.onIsActual += () => result = "actual";
			again.Execute();
			Assert.True(Wait(() => result != null));
			Assert.Equal("actual", result);
		}
	}

	[Fact]
	public void TimeCheckTrustsOnlyTheRightToken()
	{
		using (var server = StartServer())
		{
			bool? succeeded = null;
			// A command built with another salt cannot verify the server's answer, so it fails.
			// The backend's own check then succeeds and finds an offset within one second either
			// way.
			var check = new TimeSyncCommand("another salt");
			check.onCommandSuccess += c => succeeded = true;
			check.onCommandFail += c => succeeded = false;
			check.Execute();
			Assert.True(Wait(() => succeeded.HasValue));
			Assert.False(succeeded.Value);

			backend.CheckServerTime();
			Assert.True(Wait(() => !backend.IsTimeCheckInProgress));
			Assert.False(backend.LastTimeCheckFail);
			Assert.True(backend.IsLastKnownServerTimeConfident);
			Assert.InRange(backend.ServerTimeOffset.TotalSeconds, -1, 1);
		}
	}

	[Fact]
	public void GiftSentIsListedAcceptedAndCounted()
	{
		using (StartServer())
		{
			var dataLibrary = Start();
			string sender = "sender-0000-1111-2222", receiver = "receiver-3333-4444-5555";
			dataLibrary.SwitchUser(sender);
			// The second send of the same gift type to the same friend fails, and its error code
			// is UserAlreadySendGiftToFriend.
			Assert.True(Run(new SendNotificationCommand(sender, receiver, 1, backend.GetToken(), backend, dataLibrary)));
			var again = new SendNotificationCommand(sender, receiver, 1, backend.GetToken(), backend, dataLibrary);
			Assert.False(Run(again));
			Assert.Equal(CommandErrorCode.UserAlreadySendGiftToFriend, again.errorCode);

			dataLibrary.SwitchUser(receiver);
			var inbox = new GetNotificationsListCommand(receiver, backend.GetToken(), backend, dataLibrary);
			Assert.True(Run(inbox));
			// The first listed notification is the sender's gift; accepting it by its id uses one
			// receiving slot, leaving 19 for gift 1.
			Assert.Equal(sender, inbox.notoficationsList[0].senderID);
			Assert.True(Run(new AcceptNotificationCommand(inbox.notoficationsList[0].id, receiver, backend.GetToken(), backend, dataLibrary)));
			var limits = new GetActiveLimitsCommand(receiver, backend.GetToken(), backend, dataLibrary);
			Assert.True(Run(limits));
			Assert.Equal(19, limits.activeLimits.Find(limit => limit.giftID == 1).receivingLimitLeft);
		}
	}

	[Fact]
	public void RestockIsSignedWithTheUsersToken()
	{
		using (StartServer())
		{
			var dataLibrary = Start();
			dataLibrary.SwitchUser("player-0000-1111-2222");
			Assert.True(Run(new RestockCommand("player-0000-1111-2222", backend.GetToken(), dataLibrary, backend)));
			// The same user with a token other than its own is refused with AuthorizationError, so
			// a restock works only with the user's token.
			var forged = new RestockCommand("player-0000-1111-2222", "another token", dataLibrary, backend);
			Assert.False(Run(forged));
			Assert.Equal(CommandErrorCode.AuthorizationError, forged.errorCode);
		}
	}
}
