using System;
using System.Collections.Generic;

namespace Bubble
{
	/// <summary>
	/// An iBoard that hands every call on to its Target, held by a weak reference, so the
	/// extensions and views given this proxy do not keep the board alive once its owner drops it.
	/// </summary>
	public class WeakBoard : iBoard
	{
		private readonly WeakReference reference;

		public WeakBoard(iBoard target)
		{
			reference = new WeakReference(target);
		}

		public iBoard Target
		{
			get { return reference.Target as iBoard; }
			set { reference.Target = value; }
		}

		public Graph graph { get { return Target.graph; } }
		public History history { get { return Target.history; } }
		public bool started { get { return Target.started; } }
		public bool viewAnim { get { return Target.viewAnim; } set { Target.viewAnim = value; } }
		public HashSet<Match> scheduledMatches { get { return Target.scheduledMatches; } }
		public bool loose { get { return Target.loose; } }

		public void Init(ObjectsDefinitions gemsDefinitions, Dictionary<string, object> levelDefinition, GemRandom gemRandom)
		{
			Target.Init(gemsDefinitions, levelDefinition, gemRandom);
		}

		public void OnEnter() { Target.OnEnter(); }
		public void OnExit() { Target.OnExit(); }
		public void Add(Extensions.IExtension extension) { Target.Add(extension); }
		public T GetExtension<T>() where T : class { return Target.GetExtension<T>(); }
		public HashSet<Match> CheckMatches(bool cache = false) { return Target.CheckMatches(cache); }

		public HashSet<Match> CheckMatches(Node node1, Node node2, ref bool swapAvailable, bool force)
		{
			return Target.CheckMatches(node1, node2, ref swapAvailable, force);
		}

		public void DestroyMatch(Match match, bool autoLoop) { Target.DestroyMatch(match, autoLoop); }
		public void DestroyMatches(HashSet<Match> matches, bool autoLoop = false) { Target.DestroyMatches(matches, autoLoop); }
	}
}
