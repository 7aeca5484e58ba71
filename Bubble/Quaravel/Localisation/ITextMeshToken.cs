/*
 * Abstract token giving a type, its text and texture coordinates.
 */
namespace Quaravel.Localisation
{
    using UnityEngine;

    abstract internal class ITextMeshToken
    {
        abstract internal TextTokenType Type { get; }

        abstract internal string TextValue { get; }

        abstract internal Vector2 TexCoords { get; }
    }
}
