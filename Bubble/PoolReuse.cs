/*
 * Registers Reuse with the sibling GemView's reuse actions in Awake. Each entry then resets its
 * sprites' active state, alpha and, optionally, local scale. An entry with a non-empty sprites
 * list uses that list instead of its single sprite.
 */
using System.Collections.Generic;
using UnityEngine;

public class PoolReuse : MonoBehaviour
{
	[System.Serializable]
	public class ReuseInfo
	{
		public UISprite sprite;
		public List<UISprite> sprites;
		public bool active;
		public bool applyScale = true;
		/// <summary>
		/// The default of minus one on every axis is applied as is whenever applyScale is left on.
		/// </summary>
		public Vector3 localScale = - Vector3.one;
		public float alpha = 1;
	}

	public List<ReuseInfo> list = new List<ReuseInfo>();

	void Awake()
	{
		GetComponent<Bubble.GemView>().reuseActions.Add(Reuse);
	}

	void Reuse()
	{
		foreach (var info in list)
		{
			if (info.sprites != null && info.sprites.Count > 0)
			{
				foreach (UISprite sprite in info.sprites)
				{
					ApplySpriteWithInfo(sprite, info);
				}
			}
			else
			{
				ApplySpriteWithInfo(info.sprite, info);
			}
		}
	}

	void ApplySpriteWithInfo(UISprite sprite, ReuseInfo info)
	{
		// Missing or destroyed sprites are skipped.
		if (sprite)
		{
			sprite.gameObject.SetActive(info.active);
			if (info.applyScale)
				sprite.transform.localScale = info.localScale;
			sprite.alpha = info.alpha;
		}
	}
}
