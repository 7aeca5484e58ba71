/*
 * Builds a hidden child hierarchy under a given RectTransform and draws text and emoji geometry
 * into it. The hierarchy is a "Scaler" object with "FontRenderer" and "EmojiRenderer" children,
 * each holding its own CanvasRenderer. The lazy properties find or create these objects, and find
 * them again when the cached one is gone or no longer sits under _dynamicFontTransform. The update
 * methods pass their vertex, index, UV and colour lists to AddDataToCanvasRenderer, which turns
 * them into quads, fills a Mesh kept by this class and gives it to the matching CanvasRenderer.
 * OnDestroy releases the meshes and the Scaler object.
 */
namespace Quaravel.Localisation
{
    using System.Collections.Generic;
    using UnityEngine;
    using System;
    using UnityEngine.UI;

    [Serializable]
    internal class CanvasDynamicFontRenderer : IDynamicFontRenderer
    {
        [SerializeField] private GameObject _emojiObject;

        [SerializeField] private GameObject _fontObject;

        [SerializeField] private GameObject _positioningObject;
        [SerializeField] private RectTransform _dynamicFontTransform;

        private CanvasRenderer _fontRenderer;

        private CanvasRenderer _emojiRenderer;

        private Mesh _fontMesh;

        private Mesh _emojiMesh;

        private List<UIVertex> _vertexList = new List<UIVertex>();

        private UIVertex[] _vertexQuadArray;

        private Vector3 _scale = Vector3.one;

        /// <summary>
        /// Only stores the target transform; the child objects are created on first access to the
        /// lazy properties.
        /// </summary>
        public CanvasDynamicFontRenderer(RectTransform pDynamicFontTransform)
        {
            _dynamicFontTransform = pDynamicFontTransform;
        }

        private GameObject EmojiObject
        {
            get
            {
                // Looks the child up again when the cached reference was destroyed or now belongs
                // to another hierarchy, for example after DynamicFontTransform was reassigned.
                if (_emojiObject == null || !_emojiObject.transform.IsChildOf(_dynamicFontTransform))
                {
                    _emojiObject = PositioningObject.FindChildByName("EmojiRenderer");

                    if (_emojiObject == null)
                    {
                        // The new child stretches over its parent with zero offsets, so it takes
                        // the Scaler's full rect and is hidden from the Hierarchy window.
                        _emojiObject = PositioningObject.AddChild("EmojiRenderer");
                        RectTransform rt = _emojiObject.AddComponent<RectTransform>();
                        rt.anchorMin = Vector2.zero;
                        rt.anchorMax = Vector2.one;
                        rt.offsetMin = Vector2.zero;
                        rt.offsetMax = Vector2.zero;
                        rt.hideFlags = HideFlags.HideInHierarchy;
                    }
                }

                return _emojiObject;
            }
        }

        private GameObject FontObject
        {
            get
            {
                if (_fontObject == null || !_fontObject.transform.IsChildOf(_dynamicFontTransform))
                {
                    _fontObject = PositioningObject.FindChildByName("FontRenderer");

                    if (_fontObject == null)
                    {
                        _fontObject = PositioningObject.AddChild("FontRenderer");
                        RectTransform rt = _fontObject.AddComponent<RectTransform>();
                        rt.anchorMin = Vector2.zero;
                        rt.anchorMax = Vector2.one;
                        rt.offsetMin = Vector2.zero;
                        rt.offsetMax = Vector2.zero;
                        rt.hideFlags = HideFlags.HideInHierarchy;
                    }

                }

                return _fontObject;
            }
        }

        /// <summary>
        /// Parent of both renderer objects; its localScale is what Scale sets, so scaling it
        /// resizes text and emoji together.
        /// </summary>
        private GameObject PositioningObject
        {
            get
            {
                if (_positioningObject == null || !_positioningObject.transform.IsChildOf(_dynamicFontTransform))
                {
                    _positioningObject = _dynamicFontTransform.gameObject.FindChildByName("Scaler");

                    if (_positioningObject == null)
                    {
                        _positioningObject = _dynamicFontTransform.gameObject.AddChild("Scaler");
                        RectTransform rt = _positioningObject.AddComponent<RectTransform>();
                        rt.anchorMin = Vector2.zero;
                        rt.anchorMax = Vector2.one;
                        rt.offsetMin = Vector2.zero;
                        rt.offsetMax = Vector2.zero;
                        rt.hideFlags = HideFlags.HideInHierarchy;
                    }
                }

                return _positioningObject;
            }
        }

        private CanvasRenderer FontCanvasRenderer
        {
            get
            {
                // The cached renderer is created or fetched once and is not checked again while it
                // stays non-null.
                if (_fontRenderer == null)
                {
                    _fontRenderer = FontObject.GetComponent<CanvasRenderer>();
                    _fontRenderer = _fontRenderer == null ? FontObject.AddComponent<CanvasRenderer>() : _fontRenderer;
                }

                return _fontRenderer;
            }
        }

        private CanvasRenderer EmojiCanvasRenderer
        {
            get
            {
                if (_emojiRenderer == null)
                {
                    _emojiRenderer = EmojiObject.GetComponent<CanvasRenderer>();
                    _emojiRenderer = _emojiRenderer == null ? EmojiObject.AddComponent<CanvasRenderer>() : _emojiRenderer;
                }

                return _emojiRenderer;
            }
        }

        /// <summary>
        /// A Transform that is not a RectTransform becomes null through the as cast.
        /// </summary>
        public Transform DynamicFontTransform { get { return _dynamicFontTransform; } set { _dynamicFontTransform = (value as RectTransform); } }

        /// <summary>
        /// Make sure that the emoji and font renderer objects are either enabled or disabled together
        /// </summary>
        public bool IsActive
        {
            get
            {
                // Reports active if either child is active; reading it can create the hierarchy.
                return FontObject.activeSelf || EmojiObject.activeSelf;
            }
            set
            {
                FontObject.SetActive(value);
                EmojiObject.SetActive(value);

                // Deactivating clears only renderers that already exist, so hiding never creates a
                // CanvasRenderer.
                if (!value)
                {
                    if (_fontRenderer != null)
                    {
                        _fontRenderer.Clear();
                    }

                    if (_emojiRenderer != null)
                    {
                        _emojiRenderer.Clear();
                    }
                }
            }
        }

        public bool ContainsValidData
        {
            get
            {
                // False only when a renderer exists and its object is active but its mesh is null,
                // meaning it is shown with no geometry behind it.
                return !(_fontRenderer != null && FontObject.activeSelf && _fontMesh == null
                        || _emojiRenderer != null && EmojiObject.activeSelf && _emojiMesh == null);
            }
        }

        public Vector3 Scale
        {
            get { return _scale; }
            set
            {
                _scale = value;
                // Applied straight to the Scaler so the font and emoji children scale together.
                PositioningObject.transform.localScale = _scale;
            }
        }

        public void UpdateMeshDataForText(List<Vector3> pVertices, List<int> pIndices, List<Vector2> pTexCoords,
            List<Color> pVertexColors)
        {
            // Either disable or add data to font renderer
            if (pVertices.Count > 0)
            {
                // Non-empty data turns the object back on, since an earlier empty update may have
                // switched it off.
                if (!FontObject.activeSelf)
                {
                    FontObject.SetActive(true);
                }

                if (_fontMesh == null)
                {
                    // HideAndDontSave keeps the mesh out of the scene and out of automatic
                    // unloading, so ClearMeshData has to destroy it.
                    _fontMesh = new Mesh();
                    _fontMesh.hideFlags = HideFlags.HideAndDontSave;
                }

                AddDataToCanvasRenderer(FontCanvasRenderer, pVertices, pIndices, pTexCoords, pVertexColors, _fontMesh);
            }
            else if (FontObject.activeSelf)
            {
                FontObject.SetActive(false);
                if (_fontRenderer != null)
                {
                    _fontRenderer.Clear();
                }
            }
        }

        public void UpdateMeshDataForEmoji(List<Vector3> pVertices, List<int> pIndices, List<Vector2> pTexCoords, List<Color> pVertexColors)
        {
            // Either disable or add data to emoji renderer
            if (pVertices.Count > 0)
            {
                // Same flow as the text path, using the emoji object, mesh and renderer.
                if (!EmojiObject.activeSelf)
                {
                    EmojiObject.SetActive(true);
                }

                if (_emojiMesh == null)
                {
                    _emojiMesh = new Mesh();
                    _emojiMesh.hideFlags = HideFlags.HideAndDontSave;
                }

                AddDataToCanvasRenderer(EmojiCanvasRenderer, pVertices, pIndices, pTexCoords, pVertexColors, _emojiMesh);
            }
            else if (EmojiObject.activeSelf)
            {
                EmojiObject.SetActive(false);
                if (_emojiRenderer != null)
                {
                    _emojiRenderer.Clear();
                }
            }
        }

        public void SetEmojiMaterial(Material pEmojiMaterial)
        {
            // A null texture is passed, so the material's own texture is used.
            EmojiCanvasRenderer.SetMaterial(pEmojiMaterial, null);
        }

        public void SetFontMaterial(Material pFontMaterial)
        {
            FontCanvasRenderer.SetMaterial(pFontMaterial, null);
        }

        /// <summary>
        /// Must be called by the owner, since this class is not a component and gets no Unity
        /// callbacks itself.
        /// </summary>
        public void OnDestroy()
        {
            ClearMeshData();

            if (_positioningObject != null)
            {
                if (!Application.isPlaying)
                {
                    // Destroying the Scaler also destroys the font and emoji children beneath it.
                    UnityEngine.Object.DestroyImmediate(_positioningObject);
                }
                else
                {
                    UnityEngine.Object.Destroy(_positioningObject);
                }
            }
        }

        private void ClearMeshData()
        {
            if (_fontRenderer != null)
            {
                _fontRenderer.Clear();
            }

            if (_emojiRenderer != null)
            {
                _emojiRenderer.Clear();
            }


            if (_emojiMesh != null)
            {
                _emojiMesh.Clear();
                // The mesh is cleared before it is destroyed and the field is set to null
                // afterwards, so a later update builds a fresh mesh.
                DestroyObject(_emojiMesh);
            }

            if (_fontMesh != null)
            {
                _fontMesh.Clear();
                DestroyObject(_fontMesh);
            }

            _vertexQuadArray = null;

            _emojiMesh = null;
            _fontMesh = null;
        }

        private static void DestroyObject(UnityEngine.Object pObject)
        {
            // Object.Destroy is not allowed in edit mode, so DestroyImmediate is used when the
            // game is not playing.
            if (!Application.isPlaying)
            {
                UnityEngine.Object.DestroyImmediate(pObject);
            }
            else
            {
                UnityEngine.Object.Destroy(pObject);
            }
        }

        /// <summary>
        /// Reads pIndices as groups of six, two triangles per quad, and takes indices 0, 1, 2 and 5
        /// of each group as the quad's four corners. For 12 indices the loop runs at 0 and 6 and
        /// adds 8 vertices, which become two quads. pIndices.Count must be a multiple of six, or
        /// the List indexer throws past the end.
        /// </summary>
        private void AddDataToCanvasRenderer(CanvasRenderer pCanvasRenderer, List<Vector3> pVertices, List<int> pIndices, List<Vector2> pTexCoords, List<Color> pVertexColors, Mesh pMesh)
        {
            if (_vertexList == null)
            {
                _vertexList = new List<UIVertex>();
            }

            int vertIndex = 0;
            UIVertex vert1 = new UIVertex();
            UIVertex vert2 = new UIVertex();
            UIVertex vert3 = new UIVertex();
            UIVertex vert4 = new UIVertex();

            for (vertIndex = 0; vertIndex < pIndices.Count; vertIndex += 6)
            {
                vert1 = new UIVertex();
                vert1.position = pVertices[pIndices[vertIndex]];
                vert1.uv0 = pTexCoords[pIndices[vertIndex]];

                vert2 = new UIVertex();
                vert2.position = pVertices[pIndices[vertIndex + 1]];
                vert2.uv0 = pTexCoords[pIndices[vertIndex + 1]];

                vert3 = new UIVertex();
                vert3.position = pVertices[pIndices[vertIndex + 2]];
                vert3.uv0 = pTexCoords[pIndices[vertIndex + 2]];

                vert4 = new UIVertex();
                vert4.position = pVertices[pIndices[vertIndex + 5]];
                vert4.uv0 = pTexCoords[pIndices[vertIndex + 5]];

                // Per-vertex colours are used only when there is exactly one colour per vertex; a
                // null list or a count mismatch makes every corner white.
                if (pVertexColors != null && pVertexColors.Count == pVertices.Count)
                {
                    vert1.color = pVertexColors[pIndices[vertIndex]];
                    vert2.color = pVertexColors[pIndices[vertIndex + 1]];
                    vert3.color = pVertexColors[pIndices[vertIndex + 2]];
                    vert4.color = pVertexColors[pIndices[vertIndex + 5]];
                }
                else
                {
                    vert1.color = Color.white;
                    vert2.color = Color.white;
                    vert3.color = Color.white;
                    vert4.color = Color.white;
                }

                _vertexList.Add(vert1);
                _vertexList.Add(vert2);
                _vertexList.Add(vert3);
                _vertexList.Add(vert4);
            }

            // The renderer and mesh are emptied first, so the new geometry replaces the old one.
            pCanvasRenderer.Clear();

            if (pMesh != null)
            {
                pMesh.Clear();
            }

            // VertexHelper is disposed by the using block once the mesh is filled.
            using (VertexHelper helper = new VertexHelper())
            {
                if (_vertexQuadArray == null)
                {
                    // A reused four-slot buffer; AddUIVertexQuad adds the four corners plus two
                    // triangles to the helper.
                    _vertexQuadArray = new UIVertex[4];
                }

                for (int index = 0; index < _vertexList.Count; index += 4)
                {
                    _vertexQuadArray[0] = _vertexList[index];
                    _vertexQuadArray[1] = _vertexList[index + 1];
                    _vertexQuadArray[2] = _vertexList[index + 2];
                    _vertexQuadArray[3] = _vertexList[index + 3];
                    helper.AddUIVertexQuad(_vertexQuadArray);
                }

                helper.FillMesh(pMesh);
                pCanvasRenderer.SetMesh(pMesh);
            }

            // The scratch list is emptied so that the next call starts from zero vertices.
            _vertexList.Clear();
        }
    }
}
