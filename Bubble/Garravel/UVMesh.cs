/*
 * Reshapes a mesh's UVs so that it shows one frame of a JSON spritesheet with "frames" and "meta"
 * sections. Setting Text, Frame or OriginalMesh calls UpdateUVs. UpdateUVs clones originalMesh,
 * maps its UVs into the frame's rectangle, scales the vertices by targetScale, assigns the clone
 * to the MeshFilter and destroys the previous clone. Parsed sheets come from
 * UVMeshSpritesheetPool. The component also runs in edit mode.
 */
using UnityEngine;
using System.Collections.Generic;
using JsonFx.Json;

namespace Garravel
{
	[ExecuteInEditMode]
	public class UVMesh : MonoBehaviour
	{
		private static Dictionary<string, bool> processedMeshes = new Dictionary<string, bool>();

		public Mesh sourceMesh;
		public Mesh originalMesh; // this is what you should be using for reference the geometry!
		public TextAsset text;
		public string frame;
		public bool dynamicMesh = true;
		public Vector3 targetScale = Vector3.one; // ignored if dynamicMesh == false.

		/// <summary>
		/// The clone made most recently; it is destroyed when replaced, so clones do not pile up.
		/// </summary>
		private Mesh createdMesh;

		public TextAsset Text {
			get {
				return text;
			}
			set {
				if (value != text) {
						// A sheet the pool cannot accept becomes null, which makes UpdateUVs leave
						// the mesh alone.
						text = (UVMeshSpritesheetPool.UpdateSpriteSheet(value)) ? value : null;

						UpdateUVs(true);
				}
			}
		}
		public string Frame {
			get {
				return frame;
			}
			set {
				if (value != frame) {
					frame = value;
					UpdateUVs(true);
				}
			}
		}

		public Mesh OriginalMesh {
			get {
				return originalMesh;
			}
			set {
				if (value != originalMesh) {
					originalMesh = value;
					UpdateUVs(true);
				}
			}
		}

		public static void CleanWorkingCache() {
			processedMeshes.Clear();
		}

		public void UpdateUVs(bool saveAssets) {
			// If any of the four inputs is missing, the current mesh stays unchanged.
			if ((originalMesh != null) && (text != null) && (!string.IsNullOrEmpty(frame)) && (UVMeshSpritesheetPool.Frames(text) != null)) {
				MeshFilter mf = gameObject.GetComponent<MeshFilter>();
				if (mf == null) {
					mf = gameObject.AddComponent<MeshFilter>();
				}
				if (mf != null) {
					if (dynamicMesh) {
						Mesh newMesh = CreateNewMesh(null);
						Vector3[] vertices = newMesh.vertices;
						// Scaling is applied to the clone, so originalMesh's vertices are not
						// altered.
						Matrix4x4 scaleMatrix = Matrix4x4.Scale(targetScale);
						for (int i = 0; i < vertices.Length; i++) {
							vertices[i] = scaleMatrix.MultiplyPoint(vertices[i]);
						}

						newMesh.vertices = vertices;
						newMesh.RecalculateBounds();

						mf.mesh = newMesh;
						if (createdMesh != null) {
							// Edit mode needs DestroyImmediate, because deferred Destroy is for
							// play mode.
							if (Application.isPlaying) {
								Destroy(createdMesh);
							} else {
								DestroyImmediate(createdMesh);
							}
						}
						createdMesh = newMesh;
					} 
				}
			}
		}
		   
		private Mesh CreateNewMesh(Mesh newMesh) {

			// A fresh clone is made when none is given or its UV count no longer matches
			// originalMesh.
			if (newMesh == null) {
				newMesh = Object.Instantiate(originalMesh) as Mesh;
			}
			else if (newMesh.uv.Length != originalMesh.uv.Length) {
				newMesh = Object.Instantiate(originalMesh) as Mesh;
			}

			newMesh.name = originalMesh.name + "_" + frame;

			Dictionary<string, object> dict = UVMeshSpritesheetPool.Frames(text);
			Dictionary<string, object> meta = dict["meta"] as Dictionary<string, object>;
			Dictionary<string, object> image_size = meta["size"] as Dictionary<string, object>;
			float full_width = System.Convert.ToSingle(image_size["w"]);
			float full_height = System.Convert.ToSingle(image_size["h"]);
			Dictionary<string, object> frames = dict["frames"] as Dictionary<string, object>;
			if (!frames.ContainsKey(frame)) {
			}
			Dictionary<string, object> frame_obj = frames[frame] as Dictionary<string, object>;
			Dictionary<string, object> frame_obj_size = frame_obj["frame"] as Dictionary<string, object>;
			float frame_x = System.Convert.ToSingle(frame_obj_size["x"]);
			float frame_y = System.Convert.ToSingle(frame_obj_size["y"]);
			float frame_w = System.Convert.ToSingle(frame_obj_size["w"]);
			float frame_h = System.Convert.ToSingle(frame_obj_size["h"]);

			// Spritesheet y counts from the top, while UV y counts from the bottom, hence the
			// flip; for a 512x256 sheet with a frame at x=128, y=64, w=64, h=32, this gives
			// w=0.125, h=0.125, x=0.25 and y=1-0.25-0.125=0.625.
			float normal_w = frame_w / full_width;
			float normal_h = frame_h / full_height;
			float normal_x = frame_x / full_width;
			float normal_y = 1 - (frame_y / full_height) - normal_h;

			Vector2[] uvs = originalMesh.uv;
			for (int i = 0; i < uvs.Length; i++) {
				Vector2 uv = uvs[i];
				// Each original UV in the 0..1 range is squeezed into the frame; in the example
				// above, (0,0) becomes (0.25,0.625) and (1,1) becomes (0.375,0.75).
				uv.x = (uv.x * normal_w) + normal_x;
				uv.y = (uv.y * normal_h) + normal_y;

				uvs[i] = uv;

			}
			newMesh.uv = uvs;
			// Clears the secondary UV set on the clone.
			newMesh.uv2 = null;
			newMesh.uv2 = null;

			return newMesh;
		}

		/// <summary>
		/// Rebuilds from the serialised fields when the component loads.
		/// </summary>
		public void Awake() {
			if (dynamicMesh) {
				UpdateUVs(false);
			}
		}

		private void DestroyComponent(Component component) {
			if (Application.isPlaying) {
				Destroy(component);
			} else {
				DestroyImmediate(component, true);
			}
		}

	}
}
