// The start: does what the Unity player does for the game. It starts the stand-in server in-process and points the
// game's HTTP at it (GAME_SERVER_URL), loads the first scene (FirstScene), then runs frames at the player's pace and
// prints the log until the given time or number of frames has passed.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Server;
using UnityEngine;

public static class Program
{
	/// <summary>Player [seconds | frames f]: runs for that many seconds (default 20) or frames ("600f").</summary>
	public static int Main(string[] args)
	{
		string limit = args.Length > 0 ? args[0] : "20";
		bool inFrames = limit.EndsWith("f", StringComparison.Ordinal);
		double amount;
		if (!double.TryParse(inFrames ? limit.Substring(0, limit.Length - 1) : limit, System.Globalization.NumberStyles.Float,
				System.Globalization.CultureInfo.InvariantCulture, out amount) || amount < 0) {
			Console.Error.WriteLine("usage: Player [seconds | <frames>f]");
			return 2;
		}

		using (var server = new StandInServer()) {
			server.Start(0);
			FirstScene.Serve(server);
			System.Environment.SetEnvironmentVariable("GAME_SERVER_URL", server.Url);
			Console.WriteLine("Stand-in server on " + server.Url + "; data folder " + Host.dataPath);

			FirstScene.Load();

			// Frames keep the player's pace (Host.frameTime apart), so the server's replies come in game time.
			var clock = Stopwatch.StartNew();
			for (long frame = 0; inFrames ? frame < amount : clock.Elapsed.TotalSeconds < amount; frame++) {
				Host.RunFrame();
				double ahead = (frame + 1) * Host.frameTime - clock.Elapsed.TotalSeconds;
				if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
			}

			Host.Quit();
			Host.DestroyAll();
			Console.WriteLine("Stopped after " + Time.frameCount + " frames, " + clock.Elapsed.TotalSeconds.ToString("0.0") + " s.");
		}
		return 0;
	}
}
