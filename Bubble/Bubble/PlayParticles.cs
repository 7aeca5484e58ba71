using UnityEngine;

namespace Bubble
{
	/// <summary>
	/// Plays the view's particle systems while it is shown.
	/// </summary>
	public class PlayParticles : MonoBehaviour
	{
		public ParticleSystem[] particleSystems;

		private void OnEnable()
		{
			foreach (var particles in particleSystems)
				if (particles)
					particles.Play();
		}

		public void StopParticleSystems()
		{
			foreach (var particles in particleSystems)
				if (particles)
					particles.Stop();
		}
	}
}
