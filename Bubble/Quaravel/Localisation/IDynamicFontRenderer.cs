/*
 * Describes a text renderer that takes text and emoji geometry as separate lists of vertices,
 * indices, texture coordinates and colours, each paired with its own material. The enum names a
 * mesh-renderer variant and a canvas-renderer variant.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Quaravel.Localisation
{
    public enum DynamicFontRendererType
    {
        MeshRenderer,
        CanvasRenderer
    }

    public interface IDynamicFontRenderer
    {
        bool IsActive { get; set; }

        bool ContainsValidData { get; }

        Vector3 Scale { get; set; }

        Transform DynamicFontTransform { get; set; }

        void UpdateMeshDataForText(List<Vector3> pVertices, List<int> pIndices, List<Vector2> pTexCoords, List<Color> pVertexColors);

        void UpdateMeshDataForEmoji(List<Vector3> pVertices, List<int> pIndices, List<Vector2> pTexCoords, List<Color> pVertexColors);

        void SetEmojiMaterial(Material pEmojiMaterial);

        void SetFontMaterial(Material pFontMaterial);

        void OnDestroy();
    }
}
