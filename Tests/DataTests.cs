using System;
using System.Collections;
using System.IO;
using UnityEngine;
using Xunit;

/// <summary>
/// The player's progress, the game data and the game's backend. Each test runs in its own data
/// folder, as a fresh install would.
/// </summary>
public class DataTests : IDisposable
{
	readonly IDictionary description = GameDataFile.Description(File.ReadAllText(GameDataFile.PlainPath));
	readonly BackendController backend;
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
		var dataLibrary = new DataLibrary(() => corruptedSaves++);
		dataLibrary.Initialize(description, backend, null, () => backend.CheckServerTime());
		backend.Initialize(dataLibrary, BackendTargetName.Android);
		return dataLibrary;
	}

	[Fact]
	public void ProgressIsReadBackAfterRestart()
	{
		var dataLibrary = Start();
		Assert.Equal(1, corruptedSaves);
		Assert.Equal(10, dataLibrary.userData.gold.GetValue());
		dataLibrary.userData.gold.Add(25);
		dataLibrary.userData.lives.Substract(2);
		dataLibrary.userData.unlockedLevel.SetValue(2);
		dataLibrary.Synchronize();
		dataLibrary.Cleanup();

		var restarted = Start();
		Assert.Equal(1, corruptedSaves);
		Assert.Equal(35, restarted.userData.gold.GetValue());
		Assert.Equal(3, restarted.userData.lives.GetValue());
		Assert.Equal(2, restarted.userData.unlockedLevel.GetValue());
	}

	[Fact]
	public void SaveOfAnotherDeviceIsNotLoaded()
	{
		var dataLibrary = Start();
		dataLibrary.userData.gold.SetValue(500);
		dataLibrary.Synchronize(true);
		dataLibrary.Cleanup();

		File.WriteAllText(Path.Combine(Application.persistentDataPath, "device_id"), "another-device");
		var elsewhere = Start();
		Assert.Equal(2, corruptedSaves);
		Assert.Equal(10, elsewhere.userData.gold.GetValue());
	}
}
