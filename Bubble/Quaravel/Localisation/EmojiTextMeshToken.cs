/*
 * An emoji token that returns TextTokenType.Emoji and the text and texture coordinates given to
 * its constructor, which cannot change later.
 */
namespace Quaravel.Localisation
{
    using UnityEngine;

    internal class EmojiTextMeshToken : ITextMeshToken
    {
        private Vector2 _texCoords;

        private string _textValue;

        internal EmojiTextMeshToken(string pTextValue, Vector2 pTexCoords)
        {
            _textValue = pTextValue;
            _texCoords = pTexCoords;
        }

        internal override TextTokenType Type
        {
            get
            {
                return TextTokenType.Emoji;
            }
        }

        internal override string TextValue
        {
            get
            {
                return _textValue;
            }
        }

        internal override Vector2 TexCoords
        {
            get
            {
                return _texCoords;
            }
        }
    }
}
