/*
 * Connects a UI Text label to LocalisedValueData.WordWrap. It passes the label's rect width and a
 * callback that measures a word by adding up glyph advances in the label's font, size and style. A
 * null label returns the value unwrapped.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Quaravel.Localisation
{
	static class TextExtensions
    {
        public static string WordWrap(this LocalisedValueData pObject, Text pLabel)
        {
            if (pLabel != null)
            {
                return pObject.WordWrap(
                    pLabel.rectTransform.rect.width,
                     (string pWordToMeasure) =>
                     {
                         return CalculateWordWidth(pLabel, pWordToMeasure); 
                     }   // end Lambda expression.
                );
            }

            return pObject;
        }

		#region From Text - does the same as its LocalisedValueData counterpart.

        public static float CalculateWordWidth(Text pLabel, string pWordToMeasure)
		{
            Font fontToUse = pLabel.font;

            if (fontToUse == null)
            {
                // A label with no font is measured with Unity's built-in Arial instead.
                fontToUse = Resources.GetBuiltinResource(typeof(Font), "Arial.ttf") as Font;
			}

			// Glyphs must be requested into the font texture before GetCharacterInfo can report
			// their metrics. For example, a word whose two glyphs advance 7 and 8 measures 15.
			fontToUse.RequestCharactersInTexture (pWordToMeasure, pLabel.fontSize, pLabel.fontStyle); 

			// No text to wrap, no need to process it.
			float textWidth = 0;

			if(!string.IsNullOrEmpty(pWordToMeasure))
			{
				for (int i = 0; i < pWordToMeasure.Length; i++)
				{
					CharacterInfo ci;
                    fontToUse.GetCharacterInfo(pWordToMeasure[i], out ci, pLabel.fontSize, pLabel.fontStyle);
					textWidth += ci.advance;
				}
			}

			return textWidth;
		}
		#endregion

    }
}
