/*
 * Drives a bat obstacle's idle loop and its fly-away effect. Awake shuffles the idle clips and
 * gives each slot a random delay of 2 to 4 seconds. Start then begins a chain in which each
 * delayed call plays one clip and schedules the next, wrapping to the first clip after the last.
 * Only the latest pending call is held in currentAction, which OnDestroy cancels. StartFly and
 * StopFly swap the body for particles and back, switching the body 0.02 s after the particles
 * start.
 */
using Garravel;
using UnityEngine;

namespace Bubble
{
	public class BatView:MonoBehaviour
	{
		public ParticleSystem deintegrateParticles;
		public ParticleSystem flyParticles;
		public GameObject body;
		public AnimationClip[] idleAnimations;
		public UIWidget mainWidget;

		float[] idleAnimationsDelays;

		const float delayMin = 2;
		const float delayMax = 4;

		int animCounter;

		Animation anim;

		ActionHolder currentAction;

		ObstacleView obstacleView;

		void Awake()
		{
			obstacleView = GetComponent<ObstacleView>();
			
			anim = GetComponent<Animation>();

			idleAnimationsDelays = new float[idleAnimations.Length];

			for(int i = 0; i < idleAnimations.Length; i++)
			{
				// Each pass swaps two random slots, one swap per clip; when first equals second
				// the order is unchanged.
				int first = Random.Range(0, idleAnimations.Length - 0);
				int second = Random.Range(0, idleAnimations.Length - 0);

				var tmp = idleAnimations[first];
				var tmpD = idleAnimations[second];
				idleAnimations[second] = tmp;
				idleAnimations[first] = tmpD;

				idleAnimationsDelays[i] = Random.Range(delayMin, delayMax);
			}
		}

		bool started;

		void OnEnable()
		{
			if(started)
			{
				// Toggling the component after the first Start restarts playback when the object
				// is re-enabled.
				anim.enabled = false;
				anim.enabled = true;
			}
		}

		void Start()
		{
			started = true;
			PlayNextAnim();
		}

		void PlayNextAnim()
		{
			if(animCounter>=idleAnimations.Length)
			{
				animCounter = 0;
			}

			currentAction.SetAction(Delayed.Call(idleAnimationsDelays[animCounter], ()=>
            {
                if(this && obstacleView && !obstacleView.underDestroy)
                {
                    anim.Play(idleAnimations[animCounter].name);
                    animCounter++;
                    PlayNextAnim();
                }
			}));
		}

		void OnDestroy()
		{
			currentAction.CancelAction();
		}

		public void StartFly()
		{
			SoundManager sm = SoundManager.instance;
			if (sm != null) 
			{
				sm.PlaySound(SoundType.effect_bat_fly, 1, 1);
			}
			deintegrateParticles.Play();
			flyParticles.Play();
			Delayed.Call(0.02f, ()=>
			{
				body.SetActive(false);
			});
		}

		public void StopFly()
		{
			deintegrateParticles.Play();
			flyParticles.Stop();

			Delayed.Call(0.02f, ()=>
			{
				if(body)
				{
					body.SetActive(true);
				}
			});
		}
	}
}
