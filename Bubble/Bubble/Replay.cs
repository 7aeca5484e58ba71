/*
 * Plays back recorded moves on a stage. TryStartReplay parses the text into a queue of steps and
 * tries the first one. Each TryAutoReplaySwap call queues at most one step, and only while the
 * stage's anim and loop counters are both zero. Those counters are checked again when the 0.5 s
 * delay fires. A swap step runs the match-3 loop between two nodes. A boost step finds the boost
 * controller whose name matches, adds one to its counter and performs it on the recorded nodes.
 */
using UnityEngine;
using System.Collections.Generic;
using Garravel;
using Bubble.Extensions.Boosts;

namespace Bubble
{
	public class Replay : MonoBehaviour
	{
		private List<ReplayStep> steps;
		private StageView stage;

		public BoostPin boostPin;
		public BoostShuffle boostShuffle;
		public BoostSwap boostSwap;

		public void TryStartReplay(string replay, StageView stage)
		{
			this.stage = stage;
			ParseReplayInfo(replay);
			TryAutoReplaySwap();
		}

		public bool TryAutoReplaySwap()
		{
			if (this == null)
			{
				return false;
			}

			// Returns true when a step was scheduled, even though the delayed re-check may still
			// skip it.
			if (steps != null && steps.Count > 0 && stage.anim == 0 && stage.loop == 0)
			{
				Delayed.Call(0.5f, delegate
				{
					if (this == null)
					{
						return;
					}

					if (steps != null && steps.Count > 0 && stage.anim == 0 && stage.loop == 0)
					{
						ReplayStep toDoStep = steps[0];
						steps.RemoveAt(0);

						if (toDoStep.replayType == ReplayType.replaySwap)
						{
							// A swap uses the first two recorded positions, so at least two must
							// have been parsed.
							Vector2i begin = toDoStep.positions[0];
							Vector2i end = toDoStep.positions[1];
							stage.StartMatch3EngineLoop(stage.graph.array.GetGlobalNode(begin.x, begin.y), stage.graph.array.GetGlobalNode(end.x, end.y));
						}
						else
						{
							BoostController boostController = null;
							if (boostPin != null && boostPin.BoosterName == toDoStep.info)
							{
								boostController = boostPin;
							}
							else if (boostShuffle != null && boostShuffle.BoosterName == toDoStep.info)
							{
								boostController = boostShuffle;
							}
							else if (boostSwap != null && boostSwap.BoosterName == toDoStep.info)
							{
								boostController = boostSwap;
							}
							if (boostController != null)
							{
								List<Node> nodes = new List<Node>();
								foreach (Vector2i pos in toDoStep.positions)
								{
									nodes.Add(stage.stage.graph.array.GetGlobalNode(pos.x, pos.y));
								}
								// The counter is raised by one before Perform runs.
								boostController.scalar.SetValue(boostController.scalar.GetValue() + 1);
								if (boostController.Perform(nodes))
								{
									Evt< BoostController >.Dispatch("boostHasBeenApplied", boostController);
								}
							}
						}
					}
				});
				return true;
			}

			return false;
		}

		private void ParseReplayInfo(string replay)
		{
			string[] replayStrings = null;
			if (!string.IsNullOrEmpty(replay))
			{
				// Only lines containing "SWAP: " or "BOOST:" are kept, with the marker removed
				// wherever it appears; every other line is dropped.
				replayStrings = replay.Split("\n".ToCharArray());
				List<string> all = new List<string>(replayStrings.Length);

				for (int i = 0; i < replayStrings.Length; i++)
				{
					if (replayStrings[i].Contains("SWAP: "))
					{
						all.Add(replayStrings[i].Replace("SWAP: ", string.Empty));
					}
					else if (replayStrings[i].Contains("BOOST:"))
					{
						all.Add(replayStrings[i].Replace("BOOST:", string.Empty));
					}
				}

				if (all != null && all.Count > 0)
				{
					steps = new List<ReplayStep>(all.Count);
					foreach (string step in all)
					{
						ReplayStep replayStep = new ReplayStep();
						// A step starting with '[' is a swap. Otherwise the text before the first
						// '[' is the boost name; for example, "Pin[{3,4}]" gives the name "Pin"
						// and the position (3,4). A boost step with no '[' makes Substring throw.
						if (step.ToCharArray()[0] == '[')
						{
							replayStep.replayType = ReplayType.replaySwap;
							AddPositionToList(step, replayStep.positions);
						}
						else
						{
							replayStep.replayType = ReplayType.replayBoost;
							string boostName = step.Substring(0, step.IndexOf('['));
							replayStep.info = boostName;
							AddPositionToList(step.Replace(boostName, string.Empty), replayStep.positions);
						}
						steps.Add(replayStep);
					}
				}
			}
		}

		/// <summary>
		/// For example, "[{1,2},{3,4}]" loses "[{" and "}]" to become "1,2},{3,4", which splits on
		/// "},{" into "1,2" and "3,4", giving (1,2) and (3,4). Text that is not numeric makes
		/// Convert.ToInt32 throw.
		/// </summary>
		private void AddPositionToList(string str, List<Vector2i> list)
		{
			var tempStr = str.Replace ("[{", string.Empty);
			tempStr = tempStr.Replace ("}]", string.Empty);
			var tempPairStrings = tempStr.Split(new string[]{"},{"}, System.StringSplitOptions.RemoveEmptyEntries);

			foreach (string s in tempPairStrings)
			{
				var tempCoordArr = s.Split(",".ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries);
				var tempCoordPoint = new Vector2i(System.Convert.ToInt32(tempCoordArr[0]), System.Convert.ToInt32(tempCoordArr[1]));
				list.Add(tempCoordPoint);
			}
		}

		private class ReplayStep
		{
			public ReplayType replayType;
			public List<Vector2i> positions = new List<Vector2i>();
			public string info = string.Empty;
		}

		enum ReplayType
		{
			replaySwap,
			replayBoost
		}
	}
}
