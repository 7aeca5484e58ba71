using System.Collections.Generic;
using Bubble.Extensions;
using Garravel;
using UnityEngine;

namespace Bubble {
	/// <summary>
	/// Shows the shuffle of the board (Shuffler.shuffleEvent): a gem spawned for it gets its view at the node it was
	/// spawned in, then each shuffled gem's view goes to the node that holds its gem now; input stays locked until
	/// the views are in place.
	/// </summary>
	public class ShuffleAnimator : MonoBehaviour {
		public float duration = 0.5f;

		private StageView stage;

		void Start() {
			stage = GetComponent<StageView>();
			EvtBase<EvtDelegate<List<Node>, List<Gem>>>.Register(Shuffler.shuffleEvent, OnShuffle);
		}

		void OnDestroy() {
			EvtBase<EvtDelegate<List<Node>, List<Gem>>>.Unregister(Shuffler.shuffleEvent, OnShuffle);
		}

		void OnShuffle(List<Node> nodes, List<Gem> spawnedGems) {
			foreach (var gem in spawnedGems) {
				stage.InstantiateGem(stage.GetNodeView((Node)gem.ext["shuffleSpawnNode"]), gem);
			}

			// The views are taken before any is moved, as a node's view may go to another node.
			var views = nodes.ConvertAll(node => stage.viewByGem[node.gem]);
			for (int i = 0; i < nodes.Count; i++) {
				var nodeView = stage.GetNodeView(nodes[i]);
				var gemView = views[i];
				gemView.parent = nodeView;
				nodeView.gemView = gemView;

				Vector3 position = nodeView.transform.localPosition;
				position.z = gemView.transform.localPosition.z;
				EaseSineInOut.Give(MoveLocalTo.Give(position, duration)).Start(gemView.gameObject);
			}

			if (nodes.Count > 0) {
				MonoSingleton<SoundManager>.instance.PlaySound(SoundType.effect_shuffle);
				stage.anim++;
				Delayed.Call(duration, () => stage.anim--, gameObject);
			}
		}
	}
}
