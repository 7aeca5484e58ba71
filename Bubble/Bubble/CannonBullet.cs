using UnityEngine;

namespace Bubble
{
	/// <summary>
	/// Projectile view whose sprites and particles are switched together.
	/// </summary>
	public class CannonBullet:MonoBehaviour
	{
		public GameObject[] sprites;
		public ParticleSystem loopedParticles;
		public ParticleSystem shootParticles;
		public ParticleSystem hitParticles;

		private int startCount;

		public void StartBullet()
		{
			startCount++;
			gameObject.SetActive(true);

			foreach(var sprite in sprites)
			{
				sprite.SetActive(true);
			}

			if(shootParticles)shootParticles.Play();
			if(loopedParticles)loopedParticles.Play();
		}

		public void StopBullet(bool hit = false)
		{
			foreach(var sprite in sprites)
			{
				sprite.SetActive(false);
			}

			if(loopedParticles)loopedParticles.Stop();
			if(hit && hitParticles)hitParticles.Play();

			var stopCount = startCount;

			// The object stays active for a second so hit particles can finish; the check skips a
			// destroyed or restarted bullet.
			Garravel.Delayed.Call(1, ()=>
			{
				if(this && startCount == stopCount)gameObject.SetActive(false);
			});
		}
	}
}
