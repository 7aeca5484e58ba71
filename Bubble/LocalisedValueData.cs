/*
 * Wraps one piece of localised text, kept in its unconverted form, and turns it into display text
 * on demand. Converting to string sends the stored value through the localisation manager's
 * rendering conversion, which reorders right-to-left text. The WordWrap overloads build up from
 * one another: the TextMesh overload measures characters on a live text mesh, the callback
 * overload turns that measuring into a table of word widths, and the table overload wraps the text
 * and then converts it. Words come from a split on line breaks, spaces and tabs, which is cached
 * after the first call.
 */
using System;
using System.Collections.Generic;

using Quaravel.Localisation;

using UnityEngine;

[Serializable]
public sealed class LocalisedValueData
{
    /// <summary>
    /// Serialized so the text survives in Unity data; the word cache below is not serialized and is
    /// rebuilt on first use.
    /// </summary>
    [SerializeField]
    private string _unconvertedStringValue;
    /// <summary>
    /// Filled once by GetUnconvertedWords and never cleared; the stored text is only assigned in
    /// the constructor, so the cache cannot go stale through this class.
    /// </summary>
    private string[] _unconvertedWords;

    public LocalisedValueData(string pRenderingUnconvertedValue)
    {
        _unconvertedStringValue = pRenderingUnconvertedValue;
    }
    
    public string UnconvertedStringValue
    {
        get
        {
            return _unconvertedStringValue;
        }
    }

    /// <summary>
    /// Splits on '\n' first and then on space and tab, so "Hi  there\nyou" gives "Hi", "", "there",
    /// "you": runs of separators produce empty entries. Null or empty text gives an empty array,
    /// which is cached as well.
    /// </summary>
    public string[] GetUnconvertedWords
    {
        get
        {
            if (_unconvertedWords != null)
            {
                return _unconvertedWords;
            }

            List<string> words = new List<string>();
            if (!string.IsNullOrEmpty(_unconvertedStringValue))
            {
                string[] lines = _unconvertedStringValue.Split(new char[] { '\n' });

                foreach (string line in lines)
                {
                    string[] lineWords = line.Split(new char[] { ' ', '\t' });
                    foreach (string word in lineWords)
                    {
                        words.Add(word);
                    }
                }
            }
            _unconvertedWords = words.ToArray();

            return _unconvertedWords;
        }
    }

    /// <summary>
    /// The wrap runs on the unconverted text, so the table is keyed by the same words
    /// GetUnconvertedWords produced; only the wrapped result goes through ConvertForRendering.
    /// </summary>
    public string WordWrap(float pTotalWrapWidth, Dictionary<string, float> pWordWidths)
    {
        return LocalisationManager.Instance.ConvertForRendering(TextWrapperUtility.WrapText(_unconvertedStringValue, pTotalWrapWidth, pWordWidths));
    }

    /// <summary>
    /// Each distinct word is measured once. The space width is measured separately, because the
    /// split removes every space.
    /// </summary>
    public string WordWrap(float pTotalWrapWidth, Func<string, float> pWordWidthCallback)
    {
        if (pTotalWrapWidth <= 0f)
        {
            // No width restraints.
            return LocalisationManager.Instance.ConvertForRendering(_unconvertedStringValue);
        }
        if (pWordWidthCallback == null)
        {
            Debug.LogError("Cannot word wrap with no word width callback");
            return LocalisationManager.Instance.ConvertForRendering(_unconvertedStringValue);
        }

        string[] words = GetUnconvertedWords;
        if (words.Length == 0)
        {
            return LocalisationManager.Instance.ConvertForRendering(_unconvertedStringValue);
        }

        Dictionary<string, float> wordWidths = new Dictionary<string, float>();
        for (int i = 0; i < words.Length; i++)
        {
            string word = words[i];
            if (!wordWidths.ContainsKey(word))
            {
                wordWidths.Add(word, pWordWidthCallback(word));
            }
        }
        if (!wordWidths.ContainsKey(" "))
        {
            // Space width is the width of "a a" less two single "a" widths: if "a a" measures 30
            // and "a" measures 12, a space counts as 6. A " " entry is only added when no word in
            // the table already is one.
            wordWidths.Add(" ", pWordWidthCallback("a" + " " + "a") - 2f * pWordWidthCallback("a"));
        }

        return WordWrap(pTotalWrapWidth, wordWidths);
    }

    public string WordWrap(TextMesh pTextMesh, float pWrapWidth)
    {
        if(pTextMesh != null)
        {
            // Changes the mesh text on each measurement and restores it at the end, so the
            // caller's text is unchanged after the call. The character cache is rebuilt for every
            // word.
            return WordWrap(pWrapWidth, delegate(string pWordToMeasure)
            {
                string oldText = pTextMesh.text;
                float width = 0f;
                char c;
                char[] charArray = pWordToMeasure.ToCharArray();
                Dictionary<char, float> charWidths = new Dictionary<char, float>();
                
                pTextMesh.text = "a";
                Renderer theRenderer = pTextMesh.GetComponent<Renderer>();
                // Widths are read from the renderer bounds, so they are in world units at the
                // mesh's current font, size and scale.
                float aWidth = theRenderer.bounds.size.x;

                pTextMesh.text = "a a";
                float spaceWidth = theRenderer.bounds.size.x - 2f*aWidth;

                charWidths.Add(' ', spaceWidth);
                charWidths.Add('a', aWidth);

                // A word's width is the sum of its character widths: with 'a' at 10 and 'b' at 12,
                // "aba" measures 32. Spacing between character pairs is not taken into account.
                for (int i = 0; i < charArray.Length; i++)
                {
                    c = charArray[i];
                    if (charWidths.ContainsKey(c))
                    {
                        width += charWidths[c];
                    }
                    else
                    {
                        pTextMesh.text = string.Empty + c;
                        float newCharWidth = theRenderer.bounds.size.x;
                        charWidths.Add(c, newCharWidth);
                        width += newCharWidth;
                    }
                }

                pTextMesh.text = oldText;
                return width;
            });
        }
        // Without a text mesh the text is not wrapped, only converted for rendering through the
        // implicit string operator.
        return (string)this;
    }

    /// <summary>
    /// Every conversion runs against the culture that is loaded at that moment, so the same object
    /// can render differently after a culture change.
    /// </summary>
    public static implicit operator string(LocalisedValueData pObject)
    {
        return LocalisationManager.Instance.ConvertForRendering(pObject.UnconvertedStringValue);
    }
}
