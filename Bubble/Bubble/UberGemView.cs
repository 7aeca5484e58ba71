/*
 * Holds an uber gem's two particle systems next to its required GemView.
 */
using UnityEngine;
using Garravel;

namespace Bubble
{
    [RequireComponent(typeof(GemView))]
    public class UberGemView : MonoBehaviour
	{
		public new ParticleSystem particles;
		public ParticleSystem loopParticles;
	}
}
