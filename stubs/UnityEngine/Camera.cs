// Stand-in for the Unity engine (UnityEngine): an orthographic Camera that converts points between the world and its screen.
namespace UnityEngine {
	public class Camera : Behaviour {
		/// <summary>Half the screen height in pixels, the player's fixed portrait window.</summary>
		const float halfHeight = 640f;

		public float orthographicSize = 1f;
		/// <summary>The layers the camera draws, one bit each.</summary>
		public int cullingMask = -1;

		/// <summary>The screen area the camera draws to, in the screen space of these conversions (centred on the camera).</summary>
		public Rect pixelRect { get { return new Rect(-Screen.width * 0.5f, -Screen.height * 0.5f, Screen.width, Screen.height); } }

		public Vector3 WorldToScreenPoint(Vector3 position) {
			var p = position - transform.position;
			return new Vector3(p.x / orthographicSize * halfHeight, p.y / orthographicSize * halfHeight, p.z);
		}

		public Vector3 ScreenToWorldPoint(Vector3 position) {
			return transform.position + new Vector3(position.x / halfHeight * orthographicSize, position.y / halfHeight * orthographicSize, position.z);
		}

		/// <summary>The ray into the scene through a screen point, along the camera's forward.</summary>
		public Ray ScreenPointToRay(Vector3 position) { return new Ray(ScreenToWorldPoint(position), transform.forward); }
	}
}
