// Stand-in for the Unity engine (UnityEngine): Transform, the hierarchy with local and world position, rotation and scale.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine {
	public enum Space { World, Self }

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
		public Transform root { get { var t = this; while (t.parentTransform != null) t = t.parentTransform; return t; } }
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

		public void DetachChildren() { foreach (var c in Children()) c.SetParent(null, true); }

		public bool IsChildOf(Transform p) {
			for (var t = this; t != null; t = t.parentTransform) if (t == p) return true;
			return false;
		}

		public int GetSiblingIndex() { return parentTransform != null ? parentTransform.children.IndexOf(this) : 0; }
		public void SetSiblingIndex(int index) {
			if (parentTransform == null) return;
			var list = parentTransform.children;
			list.Remove(this);
			list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
		}
		public void SetAsFirstSibling() { SetSiblingIndex(0); }
		public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }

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

		public Vector3 right { get { return rotation * Vector3.right; } }
		public Vector3 up { get { return rotation * Vector3.up; } }
		public Vector3 forward { get { return rotation * Vector3.forward; } }

		public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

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
		public Vector3 TransformPoint(float x, float y, float z) { return TransformPoint(new Vector3(x, y, z)); }
		public Vector3 InverseTransformPoint(Vector3 p) {
			var v = parentTransform != null ? parentTransform.InverseTransformPoint(p) : p;
			v = Quaternion.Inverse(localRotationValue) * (v - localPositionValue);
			return new Vector3(Div(v.x, localScaleValue.x), Div(v.y, localScaleValue.y), Div(v.z, localScaleValue.z));
		}
		public Vector3 InverseTransformPoint(float x, float y, float z) { return InverseTransformPoint(new Vector3(x, y, z)); }
		public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
		public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }
		public Vector3 TransformVector(Vector3 v) { return TransformPoint(v) - TransformPoint(Vector3.zero); }
		public Vector3 InverseTransformVector(Vector3 v) { return InverseTransformPoint(v) - InverseTransformPoint(Vector3.zero); }

		static float Div(float a, float b) { return b == 0f ? 0f : a / b; }
		#endregion

		#region Movement
		public void Translate(Vector3 translation) { Translate(translation, Space.Self); }
		public void Translate(float x, float y, float z) { Translate(new Vector3(x, y, z), Space.Self); }
		public void Translate(Vector3 translation, Space relativeTo) {
			position += relativeTo == Space.World ? translation : TransformDirection(translation);
		}
		public void Rotate(Vector3 eulers) { Rotate(eulers, Space.Self); }
		public void Rotate(float x, float y, float z) { Rotate(new Vector3(x, y, z), Space.Self); }
		public void Rotate(Vector3 eulers, Space relativeTo) {
			var q = Quaternion.Euler(eulers);
			if (relativeTo == Space.Self) localRotation = localRotationValue * q;
			else rotation = q * rotation;
		}
		public void Rotate(Vector3 axis, float angle) { Rotate(axis, angle, Space.Self); }
		public void Rotate(Vector3 axis, float angle, Space relativeTo) {
			var q = Quaternion.AngleAxis(angle, axis);
			if (relativeTo == Space.Self) localRotation = localRotationValue * q;
			else rotation = q * rotation;
		}
		public void RotateAround(Vector3 point, Vector3 axis, float angle) {
			var q = Quaternion.AngleAxis(angle, axis);
			position = point + q * (position - point);
			rotation = q * rotation;
		}
		public void LookAt(Transform target) { LookAt(target.position, Vector3.up); }
		public void LookAt(Vector3 worldPosition) { LookAt(worldPosition, Vector3.up); }
		public void LookAt(Vector3 worldPosition, Vector3 worldUp) {
			var dir = worldPosition - position;
			if (dir != Vector3.zero) rotation = Quaternion.LookRotation(dir, worldUp);
		}
		#endregion
	}
}
