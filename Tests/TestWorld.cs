using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The engine stand-in is one static world, as in a Unity player: the tests share it, one at a time,
/// with the data folder in a fresh temporary folder.
/// </summary>
static class TestWorld
{
	public static readonly string DataPath = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));

	static TestWorld()
	{
		Directory.CreateDirectory(DataPath);
		Host.dataPath = DataPath;
	}

	public static void Init() { }
}
