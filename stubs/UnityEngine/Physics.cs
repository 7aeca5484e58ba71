// Stand-in for the Unity engine (UnityEngine): colliders and rigidbodies, which hold their settings; nothing collides or moves,
// so a ray cast hits nothing.
namespace UnityEngine {
	public class Collider : Component {
		public bool enabled { get; set; } = true;
	}

	public class BoxCollider : Collider {
		public Vector3 center;
		public Vector3 size = Vector3.one;
	}

	public class Rigidbody : Component {
		public bool useGravity = true;
		public bool isKinematic;
	}

	public struct Ray {
		public Ray(Vector3 origin, Vector3 direction) { }
	}

	public struct RaycastHit {
		public Collider collider { get; }
	}

	public static class Physics {
		public static RaycastHit[] RaycastAll(Ray ray) { return new RaycastHit[0]; }
	}
}
