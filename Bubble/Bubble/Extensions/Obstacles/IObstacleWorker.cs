/*
 * Works one obstacle type for its ObstacleController parent, with its own layer and the layers it
 * influences. It builds obstacles on nodes from config dictionaries and processes matches at a
 * node and at its neighbours against an int mask. It also mirrors extension hooks such as
 * BeforeLoopFinish and OnEnter without inheriting IExtension.
 */
using System;
using System.Collections.Generic;
using Garravel;

namespace Bubble.Extensions.Obstacles
{
	public interface IObstacleWorker
	{
		System.Type obstacleType{ get; }
		int layer{ get; }

		int[] influenceLayers{ get; }

		ObstacleController parent { get; set; }

		void CreateObstacle(Node node, Dictionary<string, object> config);
		bool ProcessMatch( Node node, int nodeIndex, Match match, HashSet<int> mask );
		bool ProcessMatchNeighbours( Node node, int nodeIndex, Match match, HashSet<int> mask );
		void EndProcessMatch( Match match );
		void EndProcess();
		bool Destroy(Node node, Match Match, Node target);
		bool CustomActionPerform( Result result );
		void BeforeLoopFinish( Result result );
		void ForceRemove( BubbleObjectBase bObject );
		void OnEnter();
		void OnExit();
	}
}
