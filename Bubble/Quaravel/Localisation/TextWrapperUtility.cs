using System.Collections.Generic;
using System.Text;

namespace Quaravel.Localisation
{
    public static class TextWrapperUtility
    {
        /// <summary>
        /// Breaks each line before the word that would make it wider than pWrapWidth, measured with the given word widths
        /// (" " is the width of a space). A word wider than the whole width stays on a line of its own.
        /// </summary>
        public static string WrapText(string pText, float pWrapWidth, Dictionary<string, float> pWordWidths)
        {
            if (string.IsNullOrEmpty(pText))
            {
                return pText;
            }

            float spaceWidth;
            pWordWidths.TryGetValue(" ", out spaceWidth);
            StringBuilder wrapped = new StringBuilder(pText.Length);
            string[] lines = pText.Split('\n');
            for (int l = 0; l < lines.Length; l++)
            {
                if (l > 0)
                {
                    wrapped.Append('\n');
                }

                float lineWidth = 0f;
                string[] words = lines[l].Split(' ');
                for (int w = 0; w < words.Length; w++)
                {
                    float wordWidth;
                    pWordWidths.TryGetValue(words[w], out wordWidth);
                    if (w > 0)
                    {
                        if (lineWidth > 0f && lineWidth + spaceWidth + wordWidth > pWrapWidth)
                        {
                            wrapped.Append('\n');
                            lineWidth = 0f;
                        }
                        else
                        {
                            wrapped.Append(' ');
                            lineWidth += spaceWidth;
                        }
                    }
                    wrapped.Append(words[w]);
                    lineWidth += wordWidth;
                }
            }
            return wrapped.ToString();
        }
    }
}
