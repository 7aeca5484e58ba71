using UnityEngine;
using Garravel;

public class PlayIdleParticles : MonoBehaviour {
	public ParticleSystem[] particleSystems;

	/// <summary>
	/// With a positive delay, the deferred call checks that the component still exists before
	/// touching the systems.
	/// </summary>
	public void DisableIdleParticles(float delay) {
		if(delay > 0) {
			Delayed.Call(delay, delegate {
				if(this && particleSystems != null) {
					foreach(ParticleSystem particleSystem in particleSystems) {
						particleSystem.gameObject.SetActive(false);
					}
				}
			});
		} else if(particleSystems != null) {
			foreach(ParticleSystem particleSystem in particleSystems) {
				particleSystem.gameObject.SetActive(false);
			}
		}
	}
	
	public void EmitIdleParticles(int count) {
		if(particleSystems != null) {
			foreach(ParticleSystem particleSystem in particleSystems) {
				if(!particleSystem.gameObject.activeSelf) {
					particleSystem.gameObject.SetActive(true);
				}
				// Emit adds particles even when the system is not playing.
				particleSystem.Emit(count);
			}
		}
	}
	
	/** Запускает партиклы. Если они не активны, то включает их. 
	 * не отключить мы их после не можем, т.к. нет управления длиной жизни эмитированных системой партиклов. */
	public void PlayParticles() {
		if (particleSystems != null) {
			foreach(ParticleSystem particleSystem in particleSystems) {
				if(!particleSystem.gameObject.activeSelf) {
					particleSystem.gameObject.SetActive(true);
				}
				// Stop before Play restarts the system from the beginning, even if it is already
				// running.
				particleSystem.Stop();
				particleSystem.Play();
			}
		}
	}
}
