#if (UNITY_4) && (!UNITY_3_5) && (!UNITY_FLASH) && (!UC_SERVER)
using UnityEngine;

/// <summary>
/// Abstraction for a mesh. Contains vertex basic information note quite UIGeometry from inherited from NGUI.
/// Plus overrides of ApplyTransform and WriteToBuffers that calculate per-vertex distance data for the smooth distance field effect.
/// </summary>
public class UIGeometrySmoothDistanceField : UIGeometry
{
	public UIWidget widget;
	
	/// <summary>
	/// All calculated normals for the entire mesh
	/// </summary>
	public BetterList<Vector3> norms = new BetterList<Vector3>();
	
	/// <summary>
	/// Constructor that copies the passed previous UIGeometry contents
	/// </summary>
	public UIGeometrySmoothDistanceField (UIGeometry prev)
	{
		verts = prev.verts;
		uvs = prev.uvs;
		cols = prev.cols;
		mRtpVerts = prev.mRtpVerts;
		mRtpNormal = prev.mRtpNormal;
	} // end UIGeometrySmoothDistanceField constructor

	/// <summary>
	/// Texture of the draw call for this geometry
	/// </summary>
	public Texture texture
	{
		get
		{
			UIDrawCall drawCall = widget.drawCall;
			if (drawCall)
			{
				return drawCall.mainTexture;
			}
			return null;
		}
	}

	
	public override void ApplyTransform (Matrix4x4 widgetToPanel, bool generateNormals = true)
	{
		if (verts.size > 0)
		{
			mRtpVerts.Clear();
			for (int i = 0, imax = verts.size; i < imax; ++i)
				mRtpVerts.Add(widgetToPanel.MultiplyPoint3x4(verts[i]));
			
			Vector3 x = widgetToPanel.MultiplyVector(Vector3.right).normalized;
			mRtpTan = new Vector4(x.x, x.y, x.z, -1f);
			SmoothDistanceFields();
		}
		else mRtpVerts.Clear();
	}


    public override void WriteToBuffers (BetterList<Vector3> v, BetterList<Vector2> u, BetterList<Color32> c, BetterList<Vector3> n, BetterList<Vector4> t)
	{
		if (mRtpVerts != null && mRtpVerts.size > 0)
		{
			if (n == null)
			{
				for (int i = 0; i < mRtpVerts.size; ++i)
				{
					v.Add(mRtpVerts.buffer[i]);
					u.Add(uvs.buffer[i]);
					c.Add(cols.buffer[i]);
				}
			}
			else
			{
				if (norms.buffer == null) SmoothDistanceFields();
				for (int i = 0; i < mRtpVerts.size; ++i)
				{
					v.Add(mRtpVerts.buffer[i]);
					u.Add(uvs.buffer[i]);
					c.Add(cols.buffer[i]);
					n.Add(i < norms.size ? norms.buffer[i] : mRtpNormal);
					t.Add(mRtpTan);
				}
			}
		}
	} // UIGeometry.WriteToBuffers ()

	// Perform the smooth distance field effect calculations
	private void SmoothDistanceFields()
	{
		int vertLen = verts.size;
		if (texture)
		{
			norms.Clear();
			Vector2 txSize = new Vector2 (texture.width, texture.height);
			Vector3 screenSize = new Vector3 (Screen.width, Screen.height, 0f);
			// get the maximum value for the distance parameter for each of the triangle corners (as uv distance and as vertex distance scaled to screen coords)
			System.Func <Vector2, Vector2, Vector2, Vector2, float> uvDistFunc = delegate (Vector2 uv1, Vector2 uv2, Vector2 uv3, Vector2 uv4) {
				uv1 = Vector2.Scale (uv1, txSize);
				uv2 = Vector2.Scale (uv2, txSize);
				uv3 = Vector2.Scale (uv3, txSize);
				uv4 = Vector2.Scale (uv4, txSize);
				float d1 = (uv1 - uv2).magnitude;
				float d2 = (uv1 - uv3).magnitude;
				float d3 = (uv1 - uv4).magnitude;
				return (d1 + d2 + d3) / 3f;
			};
			System.Func <Vector3, Vector3, Vector3, Vector3, Vector3> normFunc = delegate (Vector3 pos1, Vector3 pos2, Vector3 pos3, Vector3 pos4) {
				pos1 = Vector3.Scale (pos1, screenSize);
				pos2 = Vector3.Scale (pos2, screenSize);
				pos3 = Vector3.Scale (pos3, screenSize);
				pos4 = Vector3.Scale (pos4, screenSize);
				Vector3 d1 = pos2 - pos1;
				Vector3 d2 = pos3 - pos1;
				Vector3 d3 = pos4 - pos1;
				return (d1 + d2 + d3) / 3f;
			};
			
			for (int i = 0; i < vertLen; i += 4)
			{
				// vertices as screen coordinates
				Vector3 p1 = verts [i];
				Vector3 p2 = verts [i + 1];
				Vector3 p3 = verts [i + 2];
				Vector3 p4 = verts [i + 3];
				// UVs
				Vector2 uv1 = uvs [i];
				Vector2 uv2 = uvs [i + 1];
				Vector2 uv3 = uvs [i + 2];
				Vector2 uv4 = uvs [i + 3];

				// the normals to be calculated
				Vector3 n1 = Vector3.one;
				Vector3 n2 = Vector3.one;
				Vector3 n3 = Vector3.one;
				Vector3 n4 = Vector3.one;

				// normals in screen pixel coordinates are defined as the distance vector from the current vertex to the average of the 3 other vertices
				Vector3 norm1 = normFunc (p1, p2, p3, p4);
				Vector3 norm2 = normFunc (p2, p1, p3, p4);
				Vector3 norm3 = normFunc (p3, p2, p1, p4);
				Vector3 norm4 = normFunc (p4, p2, p3, p1);

				// the .z axis is used to hold the max distance value (calculated with the texture size)
				n1.z = uvDistFunc (uv1, uv2, uv3, uv4);
				n2.z = uvDistFunc (uv2, uv1, uv3, uv4);
				n3.z = uvDistFunc (uv3, uv2, uv1, uv4);
				n4.z = uvDistFunc (uv4, uv2, uv3, uv1);

				// the .xy axes are used to hold the vertex's distance (calculated on the screen size)
				n1.x = norm1.x;
				n1.y = norm1.y;
				n2.x = norm2.x;
				n2.y = norm2.y;
				n3.x = norm3.x; 
				n3.y = norm3.y;
				n4.x = norm4.x; 
				n4.y = norm4.y;

				norms.Add (n1);
				norms.Add (n2);
				norms.Add (n3);
				norms.Add (n4);
			}
		} // end if we have a texture
	}

} // end UIGeometrySmoothDistanceField
#endif // UNITY_4
