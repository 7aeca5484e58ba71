/*
 * Moves two gem views along a swap clip chosen by direction. Play lifts the first view onto
 * gemsTopPanel, picks one of four clips from the swapped cells' positions, and returns
 * eventDuration. While playing, FixedUpdate copies transform1 and transform2 onto the two views;
 * Gem1Stop stops following for the first view and Gem2Stop ends following for both.
 */
using Garravel;
using Pool = Garravel.Pool;

namespace Bubble
{
	public class SwapSpecialAnimation : UnityEngine.MonoBehaviour
	{
		public const string animFinishEvent = "Gem1Stop";
		
		public float eventDuration = 0.5f;

		public UnityEngine.AnimationClip leftToRight;
		public UnityEngine.AnimationClip rightToLeft;
		public UnityEngine.AnimationClip topToBottom;
		public UnityEngine.AnimationClip bottomToTop;
		public UnityEngine.Transform transform1;
		public UnityEngine.Transform transform2;
		public UnityEngine.Transform gemsTopPanel;

		bool isPlaying;
		bool gem1Playing;

		GemView view1;
		GemView view2;

		public float Play(GemView view1, GemView view2, Match match)
		{
			// A call made while already playing starts nothing but still returns eventDuration.
			if (!isPlaying)
			{
				isPlaying = true;
				gem1Playing = true;
				this.view1 = view1;
				this.view2 = view2;

				// The first view is moved under gemsTopPanel so it is drawn above the board during
				// the swap.
				view1.transform.parent = gemsTopPanel;
				view1.gameObject.UpdateLayer();
				NGUITools.MarkParentAsChanged(view1.gameObject);
				// x is compared before y: swap1 at (3,1) and swap2 at (2,1) play rightToLeft;
				// identical positions play nothing and clear both flags.
				if (match.swap1.position.x > match.swap2.position.x)
				{
					GetComponent<UnityEngine.Animation>().Play(rightToLeft.name);
				}
				else if (match.swap2.position.x > match.swap1.position.x)
				{
					GetComponent<UnityEngine.Animation>().Play(leftToRight.name);
				}
				else if (match.swap1.position.y > match.swap2.position.y)
				{
					GetComponent<UnityEngine.Animation>().Play(topToBottom.name);
				}
				else if (match.swap2.position.y > match.swap1.position.y)
				{
					GetComponent<UnityEngine.Animation>().Play(bottomToTop.name);
				}
				else
				{
					isPlaying = false;
					gem1Playing = false;
				}
			}
			return eventDuration;
		}

		void FlashFull()
		{
		}

		void Gem1Stop()
		{
			if (isPlaying)
			{
				UpdateTransform();
				gem1Playing = false;
			}
		}

		void Gem2Stop()
		{
			if (isPlaying)
			{
				UpdateTransform();
				isPlaying = false;
			}
		}

		void FixedUpdate()
		{
			UpdateTransform();
		}

		/// <summary>
		/// gem1Playing gates only the first view, so after Gem1Stop the second view keeps following
		/// transform2 until Gem2Stop.
		/// </summary>
		void UpdateTransform()
		{
			if (isPlaying)
			{
				if (gem1Playing)
				{
					view1.transform.position = transform1.position;
					view1.transform.rotation = transform1.rotation;
					view1.transform.localScale = transform1.localScale;
				}
				view2.transform.position = transform2.position;
				view2.transform.rotation = transform2.rotation;
				view2.transform.localScale = transform2.localScale;
			}
		}
	}
}
