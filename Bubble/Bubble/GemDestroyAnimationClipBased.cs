/*
 * Plays a gem's destroy animation from Unity clips, chaining through the clips array. Play starts
 * the first clip and schedules completion after the summed duration. Each OnFlash animation event
 * moves to the next clip, and when the chain runs out it fires onFlash once. Completion invokes
 * onDestroy once, and Reuse resets the chain index when the gem view is recycled.
 */
using System;

namespace Bubble
{
	using Garravel;
	using UnityEngine;

	[RequireComponent(typeof(Animation))]
	public class GemDestroyAnimationClipBased : GemDestroyAnimation 
	{
		/// <summary>
		/// Name of the animation event the clips raise; Unity calls the method of that name on this
		/// component.
		/// </summary>
		public const string flashEvent = "OnFlash";
		public AnimationClip clip;
		public AnimationClip[] clips;
		public float additionalDelay = 0;
		public EvtDelegate onFlash;

		protected Animation myAnimation;
		[HideInInspector, SerializeField]
		private float flashDelay;
		/// <summary>
		/// Position in clips of the clip now playing; OnFlash increments it and Reuse sets it back
		/// to zero.
		/// </summary>
		private int clipIndex = 0;

		public override float duration
		{
			get
			{
				// Duration is the sum of every clip in the chain, e.g. clips of 0.3 and 0.5
				// seconds give 0.8; otherwise the single clip's length is used, or failing that the
				// Animation component's default clip length.
				if (clips != null && clips.Length > 0)
				{
					float res = 0;
					foreach (AnimationClip anim in clips)
						res += anim.length;
					return res;
				}
				if (clip)
					return clip.length;
				return myAnimation.clip.length;
			}
		}

		public override float delay
		{
			get { return flashDelay; }
		}

		protected virtual void Awake()
		{
			this.myAnimation = GetComponent<Animation>();
			GetComponent<GemView>().reuseActions.Add(Reuse);
		}

		private bool started;

		public override void Play(Call.Delegate onDestroy, GemView gemView, Gem gem, Match match, StageView stage, Call.Delegate onAnimDestroyFlash = null)
		{
			started = true;

			base.Play(onDestroy, gemView, gem, match, stage, onAnimDestroyFlash);

			this.myAnimation.Stop();
			this.myAnimation.Rewind();

			if (clip)
				this.myAnimation.Play(clip.name);
			else this.myAnimation.Play(clips[0].name);
			
			Garravel.Delayed.Call(duration + 0.01f, OnAnimationCompleted);
		}

		protected override void Reuse()
		{
			base.Reuse();
			clipIndex = 0;
		}
		
		protected virtual void OnFlash()
		{
			if (!started)
				return;

			clipIndex++;

			if (clips != null && clips.Length > clipIndex)
				this.myAnimation.Play(clips[clipIndex].name);
			else if (onFlash != null)
			{
				onFlash();
				onFlash = null;
			}
		}

		protected virtual void OnAnimationCompleted()
		{
			// Unity's overloaded equality treats a destroyed component as null, so a delayed call
			// that arrives after the gem is gone stops here.
			if (this == null)
				return;
			
			if (!started)
				return;

			if (onDestroy != null)
			{
				onDestroy();
				onDestroy = null;
			}
		}
	}
}
