/*
 * Sets a random hint text each time it is enabled, matching a hint image when any are given.
 */
using UnityEngine;
using Garravel;

public class HintText : MonoBehaviour 
{

	public GameObject[] hintSprite;
	public UILabel hintLabel;

	void OnEnable() {
		if(hintSprite != null && hintSprite.Length > 0 && hintLabel)
		{
			// Gives 1 to 5; the image at index rand minus one is shown.
			int rand = Random.Range(0,5) + 1;
			string localize = "hint.gfx." + rand.ToString();
			hintLabel.SetLocalizationKey(localize);

			for(int i = 0; i < hintSprite.Length; ++i)
			{
				if(hintSprite[i])
					hintSprite[i].SetActive(i+1 == rand);
			}
		}
		else if(hintLabel)
		{
			string localize = "hint." + (Random.Range(0,23)+1).ToString();
			hintLabel.SetLocalizationKey(localize);
		}
	}
}
