/*
 * Lets a gem's view borrow another view's sprite and shadow, then restore its own. Two snapshots
 * are kept. Names read at the first Start are restored by Reuse, which is registered in
 * GemView.reuseActions. Names read just before the first SetStub are restored by RemoveStub. The
 * started flag lets the public methods call Start early without running it twice.
 */
using Garravel;
using UnityEngine;

namespace Bubble
{
	public class GemStubView : MonoBehaviour
	{
		private string orgSpriteName;
		private string orgShadowName;

		private string orgSpriteNameForReuse;
		private string orgShadowNameForResuse;

		private bool started;

		private void Start()
		{
			if (!started)
			{
				started = true;
				GemView gemView = GetComponent<GemView>();
				ISprite sprite = (!gemView.anchor) ? null : gemView.anchor.GetISprite();
				if (sprite != null)
				{
					orgSpriteNameForReuse = sprite.spriteName;
				}
				GemShadow gemShadow =  gemView.GetComponent<GemShadow>();
				if (gemShadow && gemShadow.shadowSprite)
				{
					orgShadowNameForResuse = gemShadow.shadowSprite.spriteName;
				}
				gemView.reuseActions.Add(Reuse);
			}
		}

		public void SetStub(GemView other)
		{
			Start();
			ISprite sprite = GetComponent<GemView>().anchor.GetISprite();
			ISprite sprite2 = other.anchor.GetISprite();
			// Only the first SetStub records the original, so stubbing twice still restores the
			// pre-stub sprite.
			if (string.IsNullOrEmpty(orgSpriteName))
			{
				orgSpriteName = sprite.spriteName;
			}
			sprite.SetSprite(sprite2.spriteName, resetSize: true);
			GemShadow gemShadow = GetComponent<GemShadow>();
			if (gemShadow)
			{
				if (string.IsNullOrEmpty(orgShadowName))
				{
					orgShadowName = gemShadow.shadowSprite.spriteName;
				}
				sprite = gemShadow.shadowSprite;
				// Needs other to carry a GemShadow that has a shadow sprite.
				sprite2 = other.GetComponent<GemShadow>().shadowSprite;
				sprite.SetSprite(sprite2.spriteName, resetSize: true);
			}
		}

		public void RemoveStub()
		{
			// Catches a destroyed component, which Unity compares equal to null.
			if (this == null)
			{
				return;
			}
			Start();
			if (!string.IsNullOrEmpty(orgSpriteName))
			{
				GemView gemView = GetComponent<GemView>();
				ISprite sprite = gemView.anchor.GetISprite();
				sprite.SetSprite(orgSpriteName, resetSize: true);
			}
			if (!string.IsNullOrEmpty(orgShadowName))
			{
				GemShadow gemShadow = GetComponent<GemShadow>();
				ISprite shadowSprite = gemShadow.shadowSprite;
				shadowSprite.SetSprite(orgShadowName, resetSize: true);
			}
		}

		private void Reuse()
		{
			Start();
			if (!string.IsNullOrEmpty(orgSpriteNameForReuse))
			{
				GemView gemView = GetComponent<GemView>();
				ISprite sprite = gemView.anchor.GetISprite();
				sprite.SetSprite(orgSpriteNameForReuse, resetSize: true);
			}
			if (!string.IsNullOrEmpty(orgShadowNameForResuse))
			{
				GemShadow gemShadow = GetComponent<GemShadow>();
				// The shadow sprite keeps its size here, and SetShadowSize recomputes it right
				// after.
				gemShadow.shadowSprite.SetSprite(orgShadowNameForResuse, resetSize: false);
				gemShadow.SetShadowSize();
			}
		}
	}
}
