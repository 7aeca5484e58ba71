/*
 * Plays a swap effect for two gems where one is treated as important according to the
 * isNotImportant delegate. Play decides horizontal or vertical from the swap cells, optionally
 * nudges this object half a tile, picks a clip by which side leads, and falls back to a horizontal
 * clip rotated 90 degrees when neither vertical clip is assigned. It then orders the views so
 * view1 is the important one, attaches flash copies to both views and either hides the gems or
 * lifts view1 onto gemsTopPanel. FixedUpdate mirrors transform1 and transform2 and the flashes'
 * active state and alpha onto the views and copies until Gem2Stop.
 */
using System;
using UnityEngine;
using Garravel;

namespace Bubble
{
	public class SwapSpecialAnimationMulti : UnityEngine.MonoBehaviour
	{
		public const string animFinishEvent = "Gem1Stop";

		public float eventDuration = 0.5f;

		public AnimationClip notImportantFirstH, importantFirstH, notImportantFirstV, importantFirstV;
		public UnityEngine.Transform transform1;
		public UnityEngine.Transform transform2;
		public UISprite importantFlash;
		public UISprite notImportantFlash;

		public UnityEngine.Transform gemsTopPanel;

		public bool hideGems = false;
	
		/// <summary>
		/// Must be set before Play, which calls it more than once per swap.
		/// </summary>
		public delegate bool IsNotImportant(Gem gem);
		public IsNotImportant isNotImportant;
		
		bool isPlaying;
		bool gem1Playing;

		GemView view1;
		GemView view2;

		UISprite importantFlashCopy;
		UISprite notImportantFlashCopy;

		/// <summary>
		/// Invoked at most once, by FlashFull, and then cleared.
		/// </summary>
		EvtDelegate onFlashFull;

		void Awake()
		{
			// gemsTopPanel must already be assigned when Awake runs.
			transform.parent = gemsTopPanel;
		}

		public float Play(StageView stage, GemView view1, GemView view2, Match match, EvtDelegate onFlashFull, bool correctPosition = false)
		{
			if (!isPlaying)
			{
				isPlaying = true;
				gem1Playing = true;
				this.onFlashFull = onFlashFull;

				// Any difference in x counts as horizontal; otherwise the swap is treated as
				// vertical.
				var horizontal = Mathf.Abs(match.swap1.position.x - match.swap2.position.x) > 0;
				var notImportantFirst = false;

				// Moves this object half a tile in the given direction over 0.3 seconds.
				Action<Vector3> correctGemPositions = (dir) => Garravel.MoveLocalBy.Give(dir * stage.tileSize * 0.5f, 0.3f).Start(gameObject);

				if (horizontal) {
					// For example, swap1 at x=2 and swap2 at x=3 moves right and asks about
					// view1's gem.
					if (match.swap1.position.x < match.swap2.position.x) {
						if (correctPosition) {
							correctGemPositions(Vector3.right);
						}
						notImportantFirst = isNotImportant(view1.gem);
					}
					else {
						if (correctPosition) {
							correctGemPositions(Vector3.left);
						}
						notImportantFirst = isNotImportant(view2.gem);
					}
				}
				else if (match.swap1.position.y > match.swap2.position.y) {
					if (correctPosition) {
						correctGemPositions(Vector3.down);
					}
					notImportantFirst = isNotImportant(view1.gem);
				}
				else {
					if (correctPosition) {
						correctGemPositions(Vector3.up);
					}
					// Unlike the other three cases, the delegate's result is negated here.
					notImportantFirst = !isNotImportant(view1.gem);
				}

				if (horizontal && notImportantFirst)
				{
					GetComponent<UnityEngine.Animation>().Play(notImportantFirstH.name);
				}
				else if (horizontal && !notImportantFirst)
				{
					GetComponent<UnityEngine.Animation>().Play(importantFirstH.name);
				}
				else if (!horizontal && notImportantFirst)
				{
					GetComponent<UnityEngine.Animation>().Play(notImportantFirstV ? notImportantFirstV.name : notImportantFirstH.name);
				}
				else if (!horizontal && !notImportantFirst)
				{
					GetComponent<UnityEngine.Animation>().Play(importantFirstV ? importantFirstV.name : importantFirstH.name);
				}
				else
				{
					isPlaying = false;
					gem1Playing = false;
				}

				// Rotating 90 degrees lets a horizontal clip stand in for a vertical one when
				// neither vertical clip is assigned.
				if (!horizontal && notImportantFirstV == null && importantFirstV == null)
					transform.localRotation = Quaternion.Euler(0, 0, 90);
				else
					transform.localRotation = Quaternion.Euler(0, 0, 0);

				// After this block view1 holds the important gem and view2 the other, whichever
				// order they were passed in.
				if (!isNotImportant(view1.gem))
				{
					this.view1 = view1;
					this.view2 = view2;
				}
				else
				{
					this.view1 = view2;
					this.view2 = view1;
				}
											
				if (importantFlash)
				{
					// Each copy is a child of its view, drawn at depth 10 and scaled by 1.05, and
					// is added to that view's trash list.
					importantFlashCopy = importantFlash.gameObject.InstantiateWithParent(this.view1.gameObject).GetComponent<UISprite>();
					notImportantFlashCopy = notImportantFlash.gameObject.InstantiateWithParent(this.view2.gameObject).GetComponent<UISprite>();

					importantFlashCopy.depth = 10;
					notImportantFlashCopy.depth = 10;

					importantFlashCopy.transform.localScale = Vector3.one * 1.05f;
					notImportantFlashCopy.transform.localScale = Vector3.one * 1.05f;

					this.view1.trash.Add(importantFlashCopy.gameObject);
					this.view2.trash.Add(notImportantFlashCopy.gameObject);
				}

				// With hideGems both gems are hidden and the original flash sprites are shown in
				// their place; otherwise only the important view is lifted onto gemsTopPanel.
				if (hideGems)
				{
					this.view1.gameObject.SetActive(false);
					this.view2.gameObject.SetActive(false);

					importantFlash.gameObject.SetActive(true);
					notImportantFlash.gameObject.SetActive(true);
				}
				else
				{
					var gemBehindView = this.view1;
					gemBehindView.transform.parent = gemsTopPanel;
					gemBehindView.gameObject.UpdateLayer();
					NGUITools.MarkParentAsChanged(gemBehindView.gameObject);
				}

			}
			return eventDuration;
		}

		void FlashFull()
		{
			// The this check skips calls that arrive after the component has been destroyed.
			if (this && onFlashFull != null)
			{
				onFlashFull.Invoke();
				onFlashFull = null;
			}
		}

		void Gem1Stop()
		{
			if (this && isPlaying)
			{
				UpdateTransform();
				gem1Playing = false;
			}
		}

		void Gem2Stop()
		{
			if (this && isPlaying)
			{
				UpdateTransform();
				isPlaying = false;

				// Ends the flashes: the originals only when hideGems showed them, and both copies
				// in every case.
				if (hideGems)
				{
					if (importantFlash)
						importantFlash.gameObject.SetActive(false);
					if (notImportantFlash)
						notImportantFlash.gameObject.SetActive(false);
				}
				if (importantFlashCopy)
				{
					importantFlashCopy.gameObject.SetActive(false);
				}
				if (notImportantFlashCopy)
				{
					notImportantFlashCopy.gameObject.SetActive(false);
				}
			}
		}

		void FixedUpdate()
		{
			UpdateTransform();
		}

		void UpdateTransform()
		{		
			if (this && isPlaying)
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
								
				// The copies mirror the originals' active state and alpha every fixed step, so
				// animating the originals drives the flashes on the gems.
				if (importantFlash && importantFlashCopy && notImportantFlash && notImportantFlashCopy)
				{
					if (importantFlashCopy.gameObject.activeSelf != importantFlash.gameObject.activeSelf)
					{
						importantFlashCopy.gameObject.SetActive(importantFlash.gameObject.activeSelf);
					}
					if (notImportantFlashCopy.gameObject.activeSelf != notImportantFlash.gameObject.activeSelf)
					{
						notImportantFlashCopy.gameObject.SetActive(notImportantFlash.gameObject.activeSelf);
					}
					importantFlashCopy.alpha = importantFlash.alpha;
					notImportantFlashCopy.alpha = notImportantFlash.alpha;
				}
			}
		}
	}
}
