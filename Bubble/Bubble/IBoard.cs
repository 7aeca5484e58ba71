/*
 * Board contract with a graph, a history and a set of scheduled matches, set up by Init from
 * object and level definitions plus a GemRandom. Extensions are added with Add and fetched by type
 * with GetExtension<T>, and match checks and destroys run through it.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Bubble
{
	public interface iBoard
	{
		Graph graph { get; }
		History history { get; }
		bool started { get; }
		bool viewAnim { get; set; }
		HashSet<Match> scheduledMatches { get; }
		void Init( ObjectsDefinitions gemsDefinitions, Dictionary<string, object> levelDefinition, GemRandom gemRandom );
		void OnEnter();
		void OnExit();
		void Add( Extensions.IExtension extension );
		T GetExtension<T>() where T : class;

		HashSet<Match> CheckMatches( bool cache = false );
		HashSet<Match> CheckMatches( Node node1, Node node2, ref bool swapAvailable, bool force );
		void DestroyMatch( Match match, bool autoLoop );
		void DestroyMatches( HashSet<Match> matches, bool autoLoop = false );


		bool loose{ get; }
	}
}
