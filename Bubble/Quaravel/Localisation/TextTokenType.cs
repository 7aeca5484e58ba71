/*
 * Labels each text token as a plain string, an emoji or rich text.
 */
using UnityEngine;

namespace Quaravel.Localisation
{
    internal enum TextTokenType
    {
        String,
        Emoji,
        RichText
    }
}
