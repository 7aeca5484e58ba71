/*
 * Checks Garravel's utilities one at a time: the Scheduler driven by simulated time from
 * Host.RunFor, hashing and XOR, safe number parsing, the shared JSON-lines log, pruning of log
 * files, time conversions, a cubic Bezier spline and deep cloning. Each test relies on
 * TestWorld.Init for the data path and the timing.
 */
using System;
using System.IO;
using System.Linq;
using Garravel;
using UnityEngine;
using Xunit;

public class GarravelUtilitiesTests
{
	public GarravelUtilitiesTests() { TestWorld.Init(); }

	[Fact]
	public void ScheduledTaskRepeatsOnTimeUntilUnscheduled()
	{
		var times = new System.Collections.Generic.List<float>();
		Action task = () => times.Add(Time.time);
		float start = Time.time;
		Scheduler.Instance.Schedule(task, 1f, 2);
		Host.RunFor(3.5f);
		// A repeat count of 2 gives three runs within 3.5 s, at about 1, 2 and 3 s after
		// scheduling. The first run comes after one interval, not at once.
		Assert.Equal(3, times.Count);
		Assert.InRange(times[0] - start, 0.95f, 1.1f);
		Assert.InRange(times[2] - times[1], 0.95f, 1.05f);

		times.Clear();
		Scheduler.Instance.Schedule(task, 0.5f, Scheduler.REPEATS_INFINITELY);
		Host.RunFor(1.1f);
		Scheduler.Instance.Unschedule(task);
		int count = times.Count;
		Host.RunFor(2f);
		// With a 0.5 s interval, 1.1 s covers the runs at 0.5 s and 1.0 s, and no run follows the
		// Unschedule.
		Assert.Equal(2, count);
		Assert.Equal(count, times.Count);

		// Everything unscheduled by a task's own call: the repeating task stops as well.
		times.Clear();
		Scheduler.Instance.Schedule(task, 0.5f, Scheduler.REPEATS_INFINITELY);
		Scheduler.Instance.Schedule(Scheduler.Instance.UnscheduleAll, 0.7f);
		Host.RunFor(2f);
		Assert.Single(times);
	}

	[Fact]
	public void HashAndXorOfData()
	{
		// This is the standard MD5 digest of "abc", written as lowercase hex.
		Assert.Equal("900150983cd24fb0d6963f7d28e17f72", DataUtils.CalculateHashMD5("abc"));
		byte[] data = { 1, 2, 3, 250 };
		byte[] key = { 7, 9 };
		DataUtils.XorData(data, key);
		Assert.NotEqual(new byte[] { 1, 2, 3, 250 }, data);
		DataUtils.XorData(data, key);
		// Applying the same key a second time gives back the original bytes.
		Assert.Equal(new byte[] { 1, 2, 3, 250 }, data);
		Assert.Equal(7, new System.Collections.Hashtable { { "n", "7" } }.SafeGetInt("n"));
		// A string that can't be parsed gives the fallback, 3.
		Assert.Equal(3, "x".SafeToInt(3));
	}

	[Fact]
	public void GameLogWritesJsonLinesAndUnityLogs()
	{
		GameLog.Log(new[] { "test" }, LogPriority.Warning, "hello {0}", 42);
		Debug.LogError("from unity");
		GameLog.Synchronize();
		string[] lines;
		// The file is opened with FileShare.ReadWrite because the log may still have it open for
		// writing. It is read only after Synchronize.
		using (var stream = new FileStream(GameLog.SharedLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
		using (var reader = new StreamReader(stream))
			lines = reader.ReadToEnd().Split('\n');
		// Each line is a JSON object, and lines that don't decode to a dictionary are skipped.
		// Last picks the newest match because the shared file can hold earlier entries.
		var entry = lines.Select(l => JSON.Decode(l) as System.Collections.IDictionary).Last(d => d != null && (string)d["msg"] == "hello 42");
		Assert.Equal((int)LogPriority.Warning, entry["prio"]);
		Assert.Equal("test", ((System.Collections.IList)entry["tags"])[0]);
		var unity = lines.Select(l => JSON.Decode(l) as System.Collections.IDictionary).Last(d => d != null && (string)d["msg"] == "from unity");
		// Messages sent through Unity's Debug log are written to the file too, tagged unity, with
		// LogError given the Error priority.
		Assert.Equal("unity", ((System.Collections.IList)unity["tags"])[0]);
		Assert.Equal((int)LogPriority.Error, unity["prio"]);
	}

	[Fact]
	public void OldLogFilesAreLimitedToTheLatest()
	{
		string dir = Path.Combine(TestWorld.DataPath, "limit");
		Directory.CreateDirectory(dir);
		for (int i = 0; i < 5; i++)
		{
			string path = Path.Combine(dir, "f" + i);
			File.WriteAllText(path, "x");
			File.SetLastWriteTimeUtc(path, new DateTime(2020, 1, 1).AddDays(i));
		}
		IOUtils.LimitFilesToLatest(Directory.GetFiles(dir), 2);
		// The five files are one day apart in write time, so keeping the latest two leaves f3 and
		// f4.
		Assert.Equal(new[] { "f3", "f4" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
		Assert.Equal("a/b", IOUtils.CombineUnityPath("a", "b"));
	}

	[Fact]
	public void TimestampsRoundTrip()
	{
		var date = new DateTime(2021, 5, 6, 7, 8, 9, DateTimeKind.Utc);
		Assert.Equal(date, TimeUtils.DateTimeFromTimestampInSeconds(TimeUtils.DateTimeToTimestampInSeconds(date)));
		long h, m, s;
		TimeUtils.SplitTotalSecondsToHoursMinutesAndSeconds(3725, out h, out m, out s);
		// 3725 s = 1 h (3600 s) + 2 min (120 s) + 5 s.
		Assert.Equal(new long[] { 1, 2, 5 }, new[] { h, m, s });
	}

	[Fact]
	public void BezierSplineEndsAndDirections()
	{
		var spline = new BezierSplineCubic();
		spline.spline.Add(new BezierDataCubic { start = Vector3.zero, controlPoint1 = new Vector3(0, 1, 0), controlPoint2 = new Vector3(1, 1, 0), end = new Vector3(1, 0, 0) });
		Assert.Equal(new Vector3(1, 0, 0), spline.End);
		Assert.Equal(new Vector3(0, 3, 0), spline.StartDerivative1);
		// The end tangents of a cubic are 3 × (controlPoint1 − start) = (0, 3, 0) and 3 × (end −
		// controlPoint2) = (0, −3, 0).
		Assert.Equal(new Vector3(0, -3, 0), spline.EndDerivative1);
	}

	[Fact]
	public void CloneOfASerializableObjectIsAnEqualCopy()
	{
		var pair = new Pair<string, System.Collections.Generic.List<int>> { Key = "levels", Value = new System.Collections.Generic.List<int> { 1, 2, 3 } };
		var clone = DataUtils.CloneSerializableObject(pair);
		// The list in the clone is a new object with equal contents, so the clone is deep.
		Assert.NotSame(pair.Value, clone.Value);
		Assert.Equal(pair.Key, clone.Key);
		Assert.Equal(pair.Value, clone.Value);
	}
}
