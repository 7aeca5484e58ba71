// Stand-in for the Unity engine (UnityEngine): Object, the base of every engine object, with Unity's "destroyed object == null".
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine {
	[Flags]
	public enum HideFlags {
		HideInHierarchy = 1, DontSaveInEditor = 4, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, HideAndDontSave = 61
	}

	public class Object {
		static int nextInstanceId = 1;
		readonly int instanceId = nextInstanceId++;
		internal bool destroyed;
		string objectName;

		public virtual string name { get { return objectName; } set { objectName = value; } }
		public HideFlags hideFlags { get; set; }

		public override string ToString() { return (name ?? "") + " (" + GetType().FullName + ")"; }
		public override bool Equals(object other) { return other is Object ? this == (Object)other : other == null && destroyed; }
		public override int GetHashCode() { return instanceId; }

		static bool IsNull(Object o) { return (object)o == null || o.destroyed; }

		public static bool operator ==(Object a, Object b) {
			bool an = IsNull(a), bn = IsNull(b);
			if (an || bn) return an && bn;
			return ReferenceEquals(a, b);
		}
		public static bool operator !=(Object a, Object b) { return !(a == b); }
		public static implicit operator bool(Object o) { return !IsNull(o); }

		/// <summary>What the object does when it is destroyed (components and game objects override it).</summary>
		internal virtual void DestroyNow() { destroyed = true; }

		public static void Destroy(Object obj) { Destroy(obj, 0f); }
		public static void Destroy(Object obj, float t) {
			if (IsNull(obj)) return;
			Host.ScheduleDestroy(obj, t);
		}
		public static void DestroyImmediate(Object obj) { DestroyImmediate(obj, false); }
		public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) {
			if (IsNull(obj)) return;
			obj.DestroyNow();
		}

		public static void DontDestroyOnLoad(Object target) { }

		public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }
		public static Object FindObjectOfType(Type type) {
			var all = FindObjectsOfType(type);
			return all.Length > 0 ? all[0] : null;
		}
		public static T[] FindObjectsOfType<T>() where T : Object {
			var all = FindObjectsOfType(typeof(T));
			var result = new T[all.Length];
			for (int i = 0; i < all.Length; i++) result[i] = (T)all[i];
			return result;
		}
		public static Object[] FindObjectsOfType(Type type) {
			var result = new List<Object>();
			foreach (var go in Host.AllGameObjects()) {
				if (!go.activeInHierarchy) continue;
				if (type.IsInstanceOfType(go)) result.Add(go);
				foreach (var c in go.components) {
					var b = c as Behaviour;
					if (type.IsInstanceOfType(c) && (b == null || b.enabled)) result.Add(c);
				}
			}
			return result.ToArray();
		}

		#region Instantiate
		public static T Instantiate<T>(T original) where T : Object { return (T)Instantiate((Object)original); }
		public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { return (T)Instantiate((Object)original, parent, worldPositionStays); }
		public static Object Instantiate(Object original, Transform parent, bool worldPositionStays) {
			return CloneObject(original, parent, worldPositionStays);
		}
		public static Object Instantiate(Object original) { return CloneObject(original, null, true); }

		static Object CloneObject(Object original, Transform parent, bool worldPositionStays) {
			if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
			var sourceGo = original as GameObject ?? (original as Component)?.gameObject;
			if (sourceGo == null) {
				var copy = (Object)Activator.CreateInstance(original.GetType(), true);
				CopySerializedFields(original, copy, null);
				copy.name = original.name + "(Clone)";
				return copy;
			}
			var map = new Dictionary<Object, Object>();
			var cloneGo = CloneHierarchy(sourceGo, map);
			foreach (var pair in map) {
				if (pair.Key is Component && !(pair.Key is Transform)) CopySerializedFields(pair.Key, pair.Value, map);
			}
			cloneGo.name = sourceGo.name + "(Clone)";
			var source = sourceGo.transform;
			var t = cloneGo.transform;
			if (parent != null) {
				t.SetParent(parent, false);
				if (worldPositionStays) { t.position = source.position; t.rotation = source.rotation; }
			} else {
				t.localPosition = source.position;
				t.localRotation = source.rotation;
			}
			cloneGo.Activate();
			return original is GameObject ? cloneGo : map[original];
		}

		static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map) {
			var clone = new GameObject(source.name, false);
			clone.tag = source.tag;
			clone.layer = source.layer;
			clone.activeSelfValue = source.activeSelf;
			clone.hideFlags = source.hideFlags;
			map[source] = clone;
			var st = source.transform;
			var ct = clone.transform;
			ct.localPosition = st.localPosition;
			ct.localRotation = st.localRotation;
			ct.localScale = st.localScale;
			map[st] = ct;
			foreach (var c in source.components) {
				if (c is Transform) continue;
				var copy = (Component)Activator.CreateInstance(c.GetType(), true);
				copy.AttachTo(clone);
				var b = c as Behaviour;
				if (b != null) ((Behaviour)copy).enabledValue = b.enabled;
				map[c] = copy;
			}
			for (int i = 0; i < st.childCount; i++) {
				var childClone = CloneHierarchy(st.GetChild(i).gameObject, map);
				childClone.transform.SetParentInternal(ct);
			}
			return clone;
		}

		static bool IsSerialized(FieldInfo f) {
			if (f.IsStatic || f.IsInitOnly || f.IsLiteral) return false;
			if (f.IsDefined(typeof(NonSerializedAttribute), true)) return false;
			if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) return false;
			var t = f.FieldType;
			if (typeof(Delegate).IsAssignableFrom(t)) return false;
			if (t.IsGenericType && t.GetGenericTypeDefinition() != typeof(List<>)) return false;
			return true;
		}

		/// <summary>
		/// What Unity's serializer does to a new component or serializable object: no serialized string, array, list
		/// or serializable class is left null.
		/// </summary>
		internal static void InitSerializedFields(object target, int depth) {
			for (var type = target.GetType(); type != null && type != typeof(Object) && type != typeof(object); type = type.BaseType) {
				foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
					if (!IsSerialized(f) || f.GetValue(target) != null) continue;
					var t = f.FieldType;
					if (t == typeof(string)) f.SetValue(target, "");
					else if (t.IsArray) f.SetValue(target, Array.CreateInstance(t.GetElementType(), 0));
					else if (t.IsGenericType) f.SetValue(target, Activator.CreateInstance(t));
					else if (depth < 7 && t.IsClass && !typeof(Object).IsAssignableFrom(t) && t.IsDefined(typeof(SerializableAttribute), false) && t.GetConstructor(Type.EmptyTypes) != null) {
						var value = Activator.CreateInstance(t);
						InitSerializedFields(value, depth + 1);
						f.SetValue(target, value);
					}
				}
			}
		}

		internal static void CopySerializedFields(object from, object to, Dictionary<Object, Object> map) {
			for (var type = from.GetType(); type != null && type != typeof(Object) && type != typeof(object); type = type.BaseType) {
				foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
					if (!IsSerialized(f)) continue;
					f.SetValue(to, Remap(f.GetValue(from), map));
				}
			}
		}

		static object Remap(object value, Dictionary<Object, Object> map) {
			var o = value as Object;
			if (o != null) {
				Object mapped;
				return map != null && map.TryGetValue(o, out mapped) ? mapped : o;
			}
			var array = value as Array;
			if (array != null) {
				var copy = (Array)array.Clone();
				for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
				return copy;
			}
			var list = value as IList;
			if (list != null && value.GetType().IsGenericType) {
				var copy = (IList)Activator.CreateInstance(value.GetType());
				foreach (var item in list) copy.Add(Remap(item, map));
				return copy;
			}
			// A serializable class's object is copied with its fields, as Unity does (its references into the clone follow it).
			var type = value != null ? value.GetType() : null;
			if (type != null && type.IsClass && type != typeof(string) && type.IsDefined(typeof(SerializableAttribute), false) && type.GetConstructor(Type.EmptyTypes) != null) {
				var copy = Activator.CreateInstance(type);
				CopySerializedFields(value, copy, map);
				return copy;
			}
			return value;
		}
		#endregion
	}
}
