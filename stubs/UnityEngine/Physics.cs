// Stand-in for the Unity engine (UnityEngine): colliders and rigidbodies, which hold their settings; nothing collides or moves.
// Of physics only the ray casts: a ray hits the boxes of the active, enabled BoxColliders it crosses.
using System;
using System.Collections.Generic;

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
		public Vector3 origin { get; }
		public Vector3 direction { get; }

		public Ray(Vector3 origin, Vector3 direction) {
			this.origin = origin;
			this.direction = direction.normalized;
		}
	}

	public struct RaycastHit {
		public Collider collider { get; internal set; }
		public float distance { get; internal set; }
	}

	public static class Physics {
		/// <summary>
		/// Every active, enabled BoxCollider whose world box (its position plus center, its size times the lossy scale)
		/// the ray crosses, nearest first.
		/// </summary>
		public static RaycastHit[] RaycastAll(Ray ray) {
			var hits = new List<RaycastHit>();
			foreach (var box in Object.FindObjectsOfType<BoxCollider>()) {
				if (!box.enabled) continue;
				var c = box.transform.position + box.center;
				var h = Vector3.Scale(box.size, box.transform.lossyScale) * 0.5f;
				float[] center = { c.x, c.y, c.z }, half = { h.x, h.y, h.z };
				float[] origins = { ray.origin.x, ray.origin.y, ray.origin.z }, directions = { ray.direction.x, ray.direction.y, ray.direction.z };
				// The slabs test: where the ray enters and leaves the box along each axis.
				float enter = float.NegativeInfinity, leave = float.PositiveInfinity;
				for (int axis = 0; axis < 3; axis++) {
					float origin = origins[axis], direction = directions[axis];
					float min = center[axis] - Math.Abs(half[axis]), max = center[axis] + Math.Abs(half[axis]);
					if (direction == 0) {
						if (origin < min || origin > max) leave = float.NegativeInfinity;
						continue;
					}
					float t1 = (min - origin) / direction, t2 = (max - origin) / direction;
					enter = Math.Max(enter, Math.Min(t1, t2));
					leave = Math.Min(leave, Math.Max(t1, t2));
				}
				if (enter <= leave && leave >= 0) hits.Add(new RaycastHit { collider = box, distance = Math.Max(enter, 0) });
			}
			hits.Sort((a, b) => a.distance.CompareTo(b.distance));
			return hits.ToArray();
		}
	}
}
