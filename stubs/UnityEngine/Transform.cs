// Stand-in for the Unity engine (UnityEngine): Transform, the hierarchy with local and world position, rotation and scale.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine {
	public class Transform : Component, IEnumerable {
		Transform parentTransform;
		readonly List<Transform> children = new List<Transform>();
		Vector3 localPositionValue = Vector3.zero;
		Quaternion localRotationValue = Quaternion.identity;
		Vector3 localScaleValue = Vector3.one;

		protected internal Transform() { }

		public bool hasChanged { get; set; }

		#region Hierarchy
		public Transform parent { get { return parentTransform; } set { SetParent(value, true); } }
		public int childCount { get { return children.Count; } }
		public Transform GetChild(int index) { return children[index]; }
		internal Transform[] Children() { return children.ToArray(); }
		public IEnumerator GetEnumerator() { return Children().GetEnumerator(); }

		public void SetParent(Transform p) { SetParent(p, true); }
		public void SetParent(Transform p, bool worldPositionStays) {
			if (p == parentTransform) return;
			Vector3 pos = position;
			Quaternion rot = rotation;
			Vector3 scale = lossyScale;
			bool was = gameObject.activeInHierarchy;
			SetParentInternal(p);
			if (worldPositionStays) {
				position = pos;
				rotation = rot;
				var ps = parentTransform != null ? parentTransform.lossyScale : Vector3.one;
				localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
			}
			Host.ActivationChanged(gameObject, was);
		}

		internal void SetParentInternal(Transform p) {
			if (parentTransform != null) parentTransform.children.Remove(this);
			parentTransform = (object)p == null || p.destroyed ? null : p;
			if (parentTransform != null) parentTransform.children.Add(this);
			hasChanged = true;
		}

		public bool IsChildOf(Transform p) {
			for (var t = this; t != null; t = t.parentTransform) if (t == p) return true;
			return false;
		}

		/// <summary>Finds a child by name, or by a path of names separated by '/'.</summary>
		public Transform Find(string name) {
			var t = this;
			foreach (var part in name.Split('/')) {
				if (part.Length == 0) continue;
				Transform next = null;
				if (part == "..") next = t.parentTransform;
				else foreach (var c in t.children) if (c.gameObject.name == part) { next = c; break; }
				if (next == null) return null;
				t = next;
			}
			return t;
		}
		[Obsolete("use Find")]
		public Transform FindChild(string name) { return Find(name); }
		#endregion

		#region Local values
		public Vector3 localPosition { get { return localPositionValue; } set { localPositionValue = value; hasChanged = true; } }
		public Quaternion localRotation { get { return localRotationValue; } set { localRotationValue = value; hasChanged = true; } }
		public Vector3 localScale { get { return localScaleValue; } set { localScaleValue = value; hasChanged = true; } }
		public Vector3 localEulerAngles { get { return localRotationValue.eulerAngles; } set { localRotation = Quaternion.Euler(value); } }
		#endregion

		#region World values
		public Vector3 position {
			get { return parentTransform != null ? parentTransform.TransformPoint(localPositionValue) : localPositionValue; }
			set { localPosition = parentTransform != null ? parentTransform.InverseTransformPoint(value) : value; }
		}
		public Quaternion rotation {
			get { return parentTransform != null ? parentTransform.rotation * localRotationValue : localRotationValue; }
			set { localRotation = parentTransform != null ? Quaternion.Inverse(parentTransform.rotation) * value : value; }
		}
		public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
		public Vector3 lossyScale { get { return parentTransform != null ? Vector3.Scale(parentTransform.lossyScale, localScaleValue) : localScaleValue; } }
		public Vector3 forward { get { return rotation * Vector3.forward; } }

		public Matrix4x4 localToWorldMatrix {
			get {
				var local = Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
				return parentTransform != null ? parentTransform.localToWorldMatrix * local : local;
			}
		}
		public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }
		#endregion

		#region Conversions
		public Vector3 TransformPoint(Vector3 p) {
			var v = localPositionValue + localRotationValue * Vector3.Scale(localScaleValue, p);
			return parentTransform != null ? parentTransform.TransformPoint(v) : v;
		}
		public Vector3 InverseTransformPoint(Vector3 p) {
			var v = parentTransform != null ? parentTransform.InverseTransformPoint(p) : p;
			v = Quaternion.Inverse(localRotationValue) * (v - localPositionValue);
			return new Vector3(Div(v.x, localScaleValue.x), Div(v.y, localScaleValue.y), Div(v.z, localScaleValue.z));
		}

		static float Div(float a, float b) { return b == 0f ? 0f : a / b; }
		#endregion

		#region Movement
		public void RotateAround(Vector3 point, Vector3 axis, float angle) {
			var q = Quaternion.AngleAxis(angle, axis);
			position = point + q * (position - point);
			rotation = q * rotation;
		}
		#endregion
	}
}
