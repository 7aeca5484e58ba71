/*
 * Draws text and emoji as two separate meshes under a hidden child hierarchy of the dynamic font
 * transform. A "Scaler" child carries the scale, and "FontRenderer" and "EmojiRenderer" children
 * sit beneath it. Each object property finds its child by name, or creates it, whenever the cached
 * object is missing or no longer under the transform. The filter and renderer properties add their
 * components on demand. The two update methods rebuild a mesh from the given lists, show the
 * object when there are vertices and hide it when there are none. OnDestroy frees both meshes and
 * the Scaler subtree.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Quaravel.Localisation
{
	[Serializable]
	class MeshDynamicFontRenderer : IDynamicFontRenderer
	{
		[SerializeField]
		private GameObject			_emojiObject;
		[SerializeField]
		private GameObject			_fontObject;
		[SerializeField]
		private GameObject			_positioningObject;

		[SerializeField]
		private Transform 			_dynamicFontTransform;

		/// <summary>
		/// These are not serialized, so after deserialization they start null and are fetched again
		/// lazily from the child objects.
		/// </summary>
		private MeshFilter			_fontFilter;
		private MeshRenderer		_fontRenderer;

		private MeshFilter			_emojiFilter;
		private MeshRenderer		_emojiRenderer;

		private Mesh				_fontMesh;
		private Mesh				_emojiMesh; 

		/// <summary>
		/// This only caches the value; the Scale setter pushes it onto the Scaler transform.
		/// </summary>
		private Vector3				_scale = Vector3.one;

		public MeshDynamicFontRenderer(Transform pDynamicFontTransform)
		{
			_dynamicFontTransform = pDynamicFontTransform;
		}

		private GameObject EmojiObject
		{
			get
			{ 
				// With no dynamic font transform, the cached object is returned as it stands,
				// which may be null.
				if (_dynamicFontTransform != null)
				{
					// If the object is null, or the transform of the object is not a child of the dynamic font then 
					// find the game object again.
					if (_emojiObject == null ||
					    !_emojiObject.transform.IsChildOf (_dynamicFontTransform))
					{
						// The lookup goes under Scaler, not the root. IsChildOf is also true for
						// deeper descendants, so a child nested under Scaler passes the check.
						_emojiObject = PositioningObject.FindChildByName("EmojiRenderer");

						if (_emojiObject == null)
						{
							_emojiObject = PositioningObject.AddChild("EmojiRenderer");
							_emojiObject.transform.hideFlags = HideFlags.HideInHierarchy;
						}
					}
				}
				return _emojiObject; 
			}
		}
		
		private GameObject FontObject
		{
			get  
			{
				if (_dynamicFontTransform != null)
				{
					// If the object is null, or the transform of the object is not a child of the dynamic font then 
					// find the game object again.
					if (_fontObject == null ||
					    !_fontObject.transform.IsChildOf (_dynamicFontTransform))
					{
						_fontObject = PositioningObject.FindChildByName("FontRenderer");

						if (_fontObject == null)
						{
							_fontObject = PositioningObject.AddChild ("FontRenderer");
							_fontObject.transform.hideFlags = HideFlags.HideInHierarchy;
						}
					}
				}
				return _fontObject; 
			}
		}

		private GameObject PositioningObject
		{
			get 
			{
				if (_dynamicFontTransform != null)
				{
					// If the object is null, or the transform of the object is not a child of the dynamic font then 
					// find the game object again.
					if (_positioningObject == null ||
					   !_positioningObject.transform.IsChildOf (_dynamicFontTransform))
					{
						// Looking the child up by name reuses a Scaler that already exists under
						// the transform instead of adding a duplicate.
						_positioningObject = _dynamicFontTransform.gameObject.FindChildByName ("Scaler");
						if (_positioningObject == null)
						{
							_positioningObject = _dynamicFontTransform.gameObject.AddChild("Scaler");
							_positioningObject.transform.hideFlags = HideFlags.HideInHierarchy;
						}
					}
				}
				return _positioningObject;
			}
		}

		private MeshFilter FontMeshFilter
		{
			get 
			{
				// Unity's == null is also true for a destroyed component, so a destroyed filter is
				// fetched or added again.
				if (_fontFilter == null)
				{
					_fontFilter = FontObject.GetComponent<MeshFilter>();
					_fontFilter = _fontFilter == null ? FontObject.AddComponent<MeshFilter>():_fontFilter;
				}
				return _fontFilter; 
			}
		}

		private MeshFilter EmojiMeshFilter
		{
			get
			{
				if (_emojiFilter == null)
				{
					_emojiFilter = EmojiObject.GetComponent<MeshFilter>();
					_emojiFilter = _emojiFilter == null ? EmojiObject.AddComponent<MeshFilter>():_emojiFilter;
				}
				return _emojiFilter; 
			}
		}

		private MeshRenderer FontMeshRenderer
		{
			get
			{ 
				if (_fontRenderer == null)
				{
					_fontRenderer = FontObject.GetComponent<MeshRenderer>();
					_fontRenderer = _fontRenderer == null ? FontObject.AddComponent<MeshRenderer>():_fontRenderer;
				}
				return _fontRenderer; 
			}
		}

		private MeshRenderer EmojiMeshRenderer
		{
			get
			{ 
				if (_emojiRenderer == null)
				{
					_emojiRenderer = EmojiObject.GetComponent<MeshRenderer>();
					_emojiRenderer = _emojiRenderer == null ? EmojiObject.AddComponent<MeshRenderer>():_emojiRenderer;
				}
				return _emojiRenderer; 
			}
		}

		#region IDynamicFontRenderer implementation

		/// <summary>
		/// The setter turns both objects on or off together.
		/// </summary>
		public bool IsActive
		{ 
			// Reports active when either child is active, even if the other is off.
			get{ return FontObject.activeSelf || EmojiObject.activeSelf;}
			set
			{ 
				FontObject.SetActive (value);
				EmojiObject.SetActive (value); 
			}
		}

		public bool ContainsValidData
		{
			get 
			{ 
				// True unless a filter has been fetched and has no shared mesh. Filters never
				// fetched count as valid, so a fresh renderer reports true.
				return !(_fontFilter != null && _fontFilter.sharedMesh == null || _emojiFilter != null && _emojiFilter.sharedMesh == null);
			}
		}

		public Vector3 Scale {
			get {
				return _scale;
			}
			set {
				_scale = value;
				PositioningObject.transform.localScale = _scale;
			}
		}

		public Transform DynamicFontTransform
		{ 
			get 
			{
				return _dynamicFontTransform;
			}
			set 
			{
				_dynamicFontTransform = value;
			}
		}

		public void UpdateMeshDataForText (List<Vector3> pVertices, List<int> pIndices, List<Vector2> pTexCoords, List<Color> pVertexColors)
		{
			// An empty vertex list hides the object but leaves the old mesh data in place.
			if(pVertices.Count > 0)
			{
				if(!FontObject.activeSelf)
				{
					FontObject.SetActive(true);
				}
				_fontMesh = AddDataToMesh(FontMeshFilter,_fontMesh,pVertices,pIndices,pTexCoords, pVertexColors);
			}
			else if(FontObject.activeSelf)
			{
				FontObject.SetActive(false);
			}
		}

		public void UpdateMeshDataForEmoji (List<Vector3> pVertices, List<int> pIndices, List<Vector2> pTexCoords, List<Color> pVertexColors)
		{
			if(pVertices.Count > 0)
			{
				if(!EmojiObject.activeSelf)
				{
					EmojiObject.SetActive(true);
				}
				_emojiMesh = AddDataToMesh(EmojiMeshFilter,_emojiMesh,pVertices,pIndices,pTexCoords, pVertexColors);
			}
			else if(EmojiObject.activeSelf)
			{
				EmojiObject.SetActive(false);
			}
		}

		public void SetEmojiMaterial(Material pEmojiMaterial)
		{
			EmojiMeshRenderer.sharedMaterial = pEmojiMaterial;
		}

		public void SetFontMaterial(Material pFontMaterial)
		{
			FontMeshRenderer.sharedMaterial = pFontMaterial;
		}

		public void OnDestroy ()
		{
			if(_fontFilter != null && _fontFilter.sharedMesh != null)
			{
				// The meshes are destroyed explicitly because they came from MeshFilter.mesh.
				UnityEngine.Object.DestroyImmediate(_fontFilter.sharedMesh);
				_fontMesh = null;
			}
			
			if(_emojiFilter != null && _emojiFilter.sharedMesh != null)
			{
				UnityEngine.Object.DestroyImmediate(_emojiFilter.sharedMesh);
				_emojiMesh = null;
			}

			// Destroying Scaler also removes the FontRenderer and EmojiRenderer children beneath
			// it.
			if (_positioningObject != null)
			{
				if (!Application.isPlaying)
				{
					// Unity does not allow Destroy outside play mode, so the editor path must use
					// DestroyImmediate.
					UnityEngine.Object.DestroyImmediate (_positioningObject);
				}
				else
				{
					UnityEngine.Object.Destroy (_positioningObject);
				}
			}
		}
		#endregion
		
		#region Helper Methods

		private Mesh AddDataToMesh(MeshFilter pFilter, Mesh pMesh, List<Vector3> pVertices, List<int> pIndices, List<Vector2> pTexCoords, List<Color> pVertexColors)
		{
			// If this is either the first time the mesh has been used - or the mesh has been destroyed in the editor mode -
			// create a new mesh.
			if(pMesh == null)
			{
				// MeshFilter.mesh returns a mesh owned by this filter, creating or copying one
				// when needed. That covers both the first use and a mesh destroyed in the editor.
				pMesh = pFilter.mesh;
			}
			
			// Clearing first avoids an error when the vertex count shrinks, because the old
			// triangles could index vertices that no longer exist.
			pMesh.Clear();

			pMesh.vertices = pVertices.ToArray();
			pMesh.uv = pTexCoords.ToArray();
			// Triangles are set after vertices so their indices are checked against the new vertex
			// count.
			pMesh.triangles = pIndices.ToArray(); 
			
			if(pVertexColors != null)
			{
				// With null colours the mesh has no colour data, since Clear removed the old
				// colours.
				pMesh.colors = pVertexColors.ToArray();
			}
			
			// Calculate the bounds and apply.
			pMesh.RecalculateBounds();
			
			// Assign mesh
			pFilter.sharedMesh = pMesh;
			
			// The caller stores this mesh and passes it back, so later updates reuse it instead of
			// creating a new one.
			return pMesh;
		}
		
		#endregion
		
	}
}
