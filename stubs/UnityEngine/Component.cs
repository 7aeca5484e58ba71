// Stand-in for the Unity engine (UnityEngine): Component, Behaviour and MonoBehaviour with their messages, coroutines and Invoke.
using System;
using System.Collections;

namespace UnityEngine {
	public class Component : Object {
		GameObject owner;

		internal void AttachTo(GameObject go) {
			owner = go;
			go.components.Add(this);
			Host.ComponentAdded(this);
		}

		public GameObject gameObject { get { return owner; } }
		public Transform transform { get { return owner != null ? owner.transform : null; } }
		public override string name { get { return owner != null ? owner.name : base.name; } set { if (owner != null) owner.name = value; else base.name = value; } }

		public T GetComponent<T>() { return owner.GetComponent<T>(); }
		public T[] GetComponents<T>() { return owner.GetComponents<T>(); }
		public T GetComponentInChildren<T>() { return owner.GetComponentInChildren<T>(); }
		public T GetComponentInChildren<T>(bool includeInactive) { return owner.GetComponentInChildren<T>(includeInactive); }
		public T[] GetComponentsInChildren<T>() { return owner.GetComponentsInChildren<T>(); }
		public T[] GetComponentsInChildren<T>(bool includeInactive) { return owner.GetComponentsInChildren<T>(includeInactive); }
		public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) { return owner.GetComponentsInChildren(type, includeInactive); }
		public T GetComponentInParent<T>() { return owner.GetComponentInParent<T>(); }
		public void SendMessage(string methodName, object value) { owner.SendMessage(methodName, value); }
		public void SendMessage(string methodName, object value, SendMessageOptions options) { owner.SendMessage(methodName, value, options); }
		public void BroadcastMessage(string methodName, SendMessageOptions options) { owner.BroadcastMessage(methodName, options); }

		internal override void DestroyNow() {
			if (destroyed) return;
			var b = this as Behaviour;
			if (b != null) b.Die();
			if (owner != null) owner.RemoveComponent(this);
			destroyed = true;
			Host.ComponentRemoved(this);
		}
	}

	public class Behaviour : Component {
		internal bool enabledValue = true;
		internal bool awoken, enableCalled;

		public bool enabled {
			get { return enabledValue; }
			set {
				if (enabledValue == value) return;
				enabledValue = value;
				if (gameObject == null || !gameObject.activeInHierarchy) return;
				if (value) Wake(); else Sleep();
			}
		}

		/// <summary>True from just before OnEnable to just before OnDisable, as in Unity (false in Awake, and for a child not yet enabled while its parent is).</summary>
		public bool isActiveAndEnabled { get { return enableCalled && !destroyed; } }

		/// <summary>Awake once, then OnEnable if enabled (called when the object is active).</summary>
		internal void Wake() {
			if (!awoken) {
				awoken = true;
				Messages.Call(this, "Awake");
				if (destroyed || !gameObject.activeInHierarchy) return;
			}
			if (enabledValue && !enableCalled) {
				enableCalled = true;
				Messages.Call(this, "OnEnable");
			}
		}

		internal void Sleep() {
			if (!enableCalled) return;
			enableCalled = false;
			Messages.Call(this, "OnDisable");
			var mb = this as MonoBehaviour;
			if (mb != null && !gameObject.activeInHierarchy) mb.StopAllCoroutines();
		}

		bool died;

		internal void Die() {
			if (died) return;
			died = true;
			Sleep();
			var mb = this as MonoBehaviour;
			if (mb != null) { mb.StopAllCoroutines(); mb.CancelInvoke(); }
			if (awoken) Messages.Call(this, "OnDestroy");
		}
	}

	public class MonoBehaviour : Behaviour {
		internal bool started;

		#region Coroutines
		public Coroutine StartCoroutine(IEnumerator routine) {
			if (routine == null) throw new NullReferenceException("routine is null");
			return Host.StartCoroutine(this, routine);
		}
		public void StopCoroutine(IEnumerator routine) { Host.StopCoroutines(this, c => c.Runs(routine)); }
		public void StopAllCoroutines() { Host.StopCoroutines(this, c => true); }
		#endregion

		#region Invoke
		public void Invoke(string methodName, float time) { Host.AddInvoke(this, methodName, time, -1f); }
		public void InvokeRepeating(string methodName, float time, float repeatRate) { Host.AddInvoke(this, methodName, time, repeatRate); }
		public void CancelInvoke() { Host.CancelInvoke(this, null); }
		public void CancelInvoke(string methodName) { Host.CancelInvoke(this, methodName); }
		#endregion
	}
}
