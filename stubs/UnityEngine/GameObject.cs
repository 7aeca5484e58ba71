// Stand-in for the Unity engine (UnityEngine): GameObject, its components, activation and lookups.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine {
	public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

	public sealed class GameObject : Object {
		internal readonly List<Component> components = new List<Component>();
		readonly Transform ownTransform;
		internal bool activeSelfValue = true;

		public GameObject() : this("New Game Object") { }
		public GameObject(string name) : this(name, true) { }
		public GameObject(string name, params Type[] components) : this(name, true) {
			foreach (var type in components) AddComponent(type);
		}

		internal GameObject(string name, bool unused) {
			this.name = name;
			ownTransform = new Transform();
			ownTransform.AttachTo(this);
			Host.Register(this);
		}

		/// <summary>
		/// Any string is accepted here, whereas Unity throws when the tag is not defined in the
		/// project.
		/// </summary>
		public string tag { get; set; } = "Untagged";
		public int layer { get; set; }
		public Transform transform { get { return ownTransform; } }
		public GameObject gameObject { get { return this; } }

		#region Activation
		public bool activeSelf { get { return activeSelfValue; } }

		public bool activeInHierarchy {
			get {
				if (destroyed) return false;
				for (var t = ownTransform; t != null; t = t.parent) {
					if (!t.gameObject.activeSelfValue) return false;
				}
				return true;
			}
		}

		public void SetActive(bool value) {
			if (activeSelfValue == value) return;
			bool was = activeInHierarchy;
			activeSelfValue = value;
			Host.ActivationChanged(this, was);
		}

		/// <summary>Runs Awake and OnEnable for the components of this hierarchy that are now active.</summary>
		internal void Activate() {
			if (!activeInHierarchy) return;
			foreach (var c in components.ToArray()) {
				var b = c as Behaviour;
				if (b != null && !b.destroyed) b.Wake();
			}
			foreach (Transform child in ownTransform.Children()) child.gameObject.Activate();
		}

		/// <summary>Runs OnDisable for the components of this hierarchy that were enabled.</summary>
		internal void Deactivate() {
			foreach (var c in components.ToArray()) {
				var b = c as Behaviour;
				if (b != null) b.Sleep();
			}
			foreach (Transform child in ownTransform.Children()) child.gameObject.Deactivate();
		}
		#endregion

		#region Components
		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

		public Component AddComponent(Type componentType) {
			foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true)) {
				if (req.m_Type0 != null && GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
			}
			Component c;
			try {
				c = (Component)Activator.CreateInstance(componentType, true);
			} catch (TargetInvocationException e) {
				Debug.LogException(e.InnerException);
				return null;
			}
			InitSerializedFields(c, 0);
			c.AttachTo(this);
			var b = c as Behaviour;
			if (b != null && activeInHierarchy) b.Wake();
			return c;
		}

		internal void RemoveComponent(Component c) { components.Remove(c); }

		public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
		public Component GetComponent(Type type) {
			foreach (var c in components) if (type.IsInstanceOfType(c) && !c.destroyed) return c;
			return null;
		}
		public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
		public void GetComponents<T>(List<T> results) {
			results.Clear();
			foreach (var c in components) if (c is T && !c.destroyed) results.Add((T)(object)c);
		}

		public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
		public T GetComponentInChildren<T>(bool includeInactive) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }
		public Component GetComponentInChildren(Type type, bool includeInactive) {
			if (!includeInactive && !activeInHierarchy) return null;
			var own = GetComponent(type);
			if (own != null) return own;
			foreach (Transform child in ownTransform.Children()) {
				var c = child.gameObject.GetComponentInChildren(type, includeInactive);
				if (c != null) return c;
			}
			return null;
		}
		public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
		public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); GetComponentsInChildren(includeInactive, l); return l.ToArray(); }
		public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) {
			results.Clear();
			CollectInChildren(includeInactive, results);
		}
		void CollectInChildren<T>(bool includeInactive, List<T> results) {
			if (!includeInactive && !activeInHierarchy) return;
			foreach (var c in components) if (c is T && !c.destroyed) results.Add((T)(object)c);
			foreach (Transform child in ownTransform.Children()) child.gameObject.CollectInChildren(includeInactive, results);
		}
		public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) {
			var l = new List<Component>();
			CollectInChildren(includeInactive, l);
			l.RemoveAll(c => !type.IsInstanceOfType(c));
			return l.ToArray();
		}

		public T GetComponentInParent<T>() { return (T)(object)GetComponentInParent(typeof(T)); }
		/// <summary>
		/// This stub also searches inactive parents, while Unity's overload without includeInactive
		/// returns only components on active objects.
		/// </summary>
		public Component GetComponentInParent(Type type) {
			for (var t = ownTransform; t != null; t = t.parent) {
				var c = t.gameObject.GetComponent(type);
				if (c != null) return c;
			}
			return null;
		}
		#endregion

		#region Messages
		public void SendMessage(string methodName) { SendMessage(methodName, null, SendMessageOptions.RequireReceiver); }
		public void SendMessage(string methodName, object value) { SendMessage(methodName, value, SendMessageOptions.RequireReceiver); }
		public void SendMessage(string methodName, SendMessageOptions options) { SendMessage(methodName, null, options); }
		/// <summary>
		/// This stub delivers the message even when the object is inactive; Unity sends no messages
		/// to inactive objects.
		/// </summary>
		public void SendMessage(string methodName, object value, SendMessageOptions options) {
			bool received = false;
			foreach (var c in components.ToArray()) {
				if (c is MonoBehaviour && !c.destroyed) received |= Messages.Send(c, methodName, value);
			}
			if (!received && options == SendMessageOptions.RequireReceiver) {
				Debug.LogError("SendMessage " + methodName + " has no receiver!");
			}
		}
		public void BroadcastMessage(string methodName, SendMessageOptions options) { BroadcastMessage(methodName, null, options); }
		public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options) {
			if (!activeInHierarchy) return;
			SendMessage(methodName, parameter, SendMessageOptions.DontRequireReceiver);
			foreach (Transform child in ownTransform.Children()) child.gameObject.BroadcastMessage(methodName, parameter, SendMessageOptions.DontRequireReceiver);
		}
		#endregion

		internal override void DestroyNow() {
			if (destroyed) return;
			if (activeInHierarchy) Deactivate();
			// Every component has its OnDestroy while the rest of the hierarchy still lives, as in Unity.
			Die();
			foreach (Transform child in ownTransform.Children()) child.gameObject.DestroyNow();
			foreach (var c in components.ToArray()) c.DestroyNow();
			ownTransform.SetParentInternal(null);
			destroyed = true;
			Host.Unregister(this);
		}

		void Die() {
			foreach (Transform child in ownTransform.Children()) child.gameObject.Die();
			foreach (var c in components.ToArray()) { var b = c as Behaviour; if (b != null) b.Die(); }
		}

		#region Find
		public static GameObject Find(string name) {
			if (string.IsNullOrEmpty(name)) return null;
			bool rooted = name[0] == '/';
			var path = rooted ? name.Substring(1) : name;
			var slash = path.IndexOf('/');
			foreach (var go in Host.AllGameObjects()) {
				if (!go.activeInHierarchy) continue;
				if (slash < 0) {
					if (go.name == path && (!rooted || go.transform.parent == null)) return go;
				} else if (go.transform.parent == null || !rooted) {
					if (go.name != path.Substring(0, slash)) continue;
					var found = go.transform.Find(path.Substring(slash + 1));
					if (found != null && found.gameObject.activeInHierarchy) return found.gameObject;
				}
			}
			return null;
		}
		#endregion
	}
}
