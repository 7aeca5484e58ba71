/*
 * Accumulates wall-clock durations between Start and Stop into a sum, a maximum and a count, and
 * reports them through Debug.Log or GameLog. Each Stop measures from the latest Start. Checkpoint
 * closes the current interval, prints, resets and begins a new one. InstantiationMeasure uses one
 * instance to time the instantiation of every object in a prefab hierarchy separately, then logs
 * the results slowest first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using Garravel;

public class MeasureTime
{
	private double value_max;
	private double value_sum;
	private double value_amount;
	
	private DateTime timeStamp;

	public MeasureTime() 
	{}

	/// <summary>
	/// Averages are in seconds. After Stops of 0.01, 0.02 and 0.03 s, the average is 0.02, the
	/// maximum 0.03 and the sum 0.06; Print shows 20ms, 30ms and 0.06s.
	/// </summary>
	public double average { get { return value_amount != 0 ? value_sum / value_amount : 0; } }
	public double maximum { get { return value_max; } }
	public double sum { get { return value_sum; } }

	/// <summary>
	/// timeStamp is kept, so a Stop without a new Start measures from the previous Start.
	/// </summary>
	public void Reset()
	{
		value_max = 0;
		value_sum = 0;
		value_amount = 0;
	}

	public void Start()
	{
		timeStamp = DateTime.UtcNow;
	}
	
	public void Stop()
	{
		double timeSpan = DateTime.UtcNow.Subtract(timeStamp).TotalSeconds;
		value_sum += timeSpan;
		
		if ( timeSpan > value_max )
			value_max = timeSpan;
		
		value_amount += 1;
	}
	
	public void Checkpoint(object obj, string name, bool useGameLog = false)
	{
		Stop();
		Print(obj, name, useGameLog);
		Reset();
		Start();
	}
	
	public void Print(object obj, string name, bool useGameLog = false)
	{
		string message = 
			obj.GetType().Name + "." + name + " measure average: " +
				(float)(average * 1000) +
				"ms, max: " +
				(float)(maximum * 1000) +
				"ms, sum: " +
				(float)sum +
				"s ===";
		
		// In the Windows and macOS editors the message always goes to Debug.Log, even when
		// useGameLog is set.
		if ((useGameLog) && (Application.platform != RuntimePlatform.WindowsEditor && Application.platform != RuntimePlatform.OSXEditor))
			GameLog.Log(new[] {"measure"}, LogPriority.Verbose, message);
		else
			Debug.Log(message);
	}

	/// <summary>
	/// Meant to be stepped as a coroutine: yielding between objects spreads the instantiations over
	/// frames. Paths are built from names, so a root "Root" with child "Arm" records "/Root" and
	/// "/Root/Arm".
	/// </summary>
	public static IEnumerable InstantiationMeasure(GameObject prefab, GameObject parent, string tag)
	{
		yield return null;

		MeasureTime measure = new MeasureTime();
		StringBuilder str = new StringBuilder();
		List<KeyValuePair<string, float>> measures = new List<KeyValuePair<string, float>>();
		Dictionary<string, float> measuresDict = new Dictionary<string, float>();

		List<Action> allActions = new List<Action>();

		// Assigned null first so the anonymous method can call itself for child objects.
		Action<GameObject, string> action = null;
		action = delegate(GameObject pre, string path)
		{
			if (pre) 
			{
				string newPath = path + "/" + pre.name;
				GameObject _pre = pre; // closures
				Action instantiation = delegate()
				{
					measure.Start();
					GameObject inst = _pre.InstantiateWithParent(parent);
					measure.Stop();
					// Objects with the same path, such as siblings with equal names, add their
					// times into one entry.
					if (measuresDict.ContainsKey(newPath))
						measuresDict[newPath] += (float)measure.average;
					else
						measuresDict.Add(newPath, (float)measure.average);
					measure.Reset();
					UnityEngine.Object.Destroy(inst);
					// Each instance is destroyed and a collection is forced, so leftover garbage
					// from one step does not inflate the next timing.
					System.GC.Collect();
					System.GC.WaitForPendingFinalizers();
					return;
				};
				allActions.Add(instantiation);
				foreach (Transform child in _pre.transform) 
				{
					action(child.gameObject, newPath);
				}
			}
			return;
		};


		int amount = 1;
		for (int i = 0; i < amount; i++)
			action(prefab, String.Empty);

		yield return null;

		foreach(var act in allActions)
		{
			act();
			yield return null;
		}

		foreach (var kv in measuresDict)
			measures.Add(kv);
		
		measures.Sort(CompareMeasures);

		foreach (var kv in measures)
		{
			// Dividing by amount averages over repeated passes; with amount 1 the value is the
			// measured seconds.
			str.Append((kv.Value / amount).ToString() + " : " + kv.Key + "\n");
		}

		GameLog.Log (new[] {"measure", tag}, LogPriority.Verbose, str.ToString ());

		yield return null;
	}

	private static int CompareMeasures(KeyValuePair<string, float> pair1, KeyValuePair<string, float> pair2)
	{
		// Arguments are swapped to sort in descending order, so the slowest paths come first.
		return pair2.Value.CompareTo(pair1.Value);
	}
}
