// Stand-in for the Unity engine (UnityEngine): Component, Behaviour and MonoBehaviour with their messages, coroutines and Invoke.
using System;
using System.Collections;
using System.Collections.Generic;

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
		public string tag { get { return owner.tag; } set { owner.tag = value; } }
		public bool CompareTag(string tag) { return owner.tag == tag; }

		public T GetComponent<T>() { return owner.GetComponent<T>(); }
		public Component GetComponent(Type type) { return owner.GetComponent(type); }
		public Component GetComponent(string type) { return owner.GetComponent(type); }
		public T[] GetComponents<T>() { return owner.GetComponents<T>(); }
		public void GetComponents<T>(List<T> results) { owner.GetComponents(results); }
		public Component[] GetComponents(Type type) { return owner.GetComponents(type); }
		public T GetComponentInChildren<T>() { return owner.GetComponentInChildren<T>(); }
		public T GetComponentInChildren<T>(bool includeInactive) { return owner.GetComponentInChildren<T>(includeInactive); }
		public Component GetComponentInChildren(Type type) { return owner.GetComponentInChildren(type); }
		public T[] GetComponentsInChildren<T>() { return owner.GetComponentsInChildren<T>(); }
		public T[] GetComponentsInChildren<T>(bool includeInactive) { return owner.GetComponentsInChildren<T>(includeInactive); }
		public void GetComponentsInChildren<T>(List<T> results) { owner.GetComponentsInChildren(results); }
		public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { owner.GetComponentsInChildren(includeInactive, results); }
		public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) { return owner.GetComponentsInChildren(type, includeInactive); }
		public T GetComponentInParent<T>() { return owner.GetComponentInParent<T>(); }
		public Component GetComponentInParent(Type type) { return owner.GetComponentInParent(type); }
		public T[] GetComponentsInParent<T>(bool includeInactive = false) { return owner.GetComponentsInParent<T>(includeInactive); }

		public void SendMessage(string methodName) { owner.SendMessage(methodName); }
		public void SendMessage(string methodName, object value) { owner.SendMessage(methodName, value); }
		public void SendMessage(string methodName, SendMessageOptions options) { owner.SendMessage(methodName, options); }
		public void SendMessage(string methodName, object value, SendMessageOptions options) { owner.SendMessage(methodName, value, options); }
		public void BroadcastMessage(string methodName) { owner.BroadcastMessage(methodName); }
		public void BroadcastMessage(string methodName, object parameter) { owner.BroadcastMessage(methodName, parameter); }
		public void BroadcastMessage(string methodName, SendMessageOptions options) { owner.BroadcastMessage(methodName, options); }
		public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options) { owner.BroadcastMessage(methodName, parameter, options); }
		public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) { owner.SendMessageUpwards(methodName, value, options); }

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

		public bool useGUILayout { get; set; }

		public static void print(object message) { Debug.Log(message); }

		#region Coroutines
		public Coroutine StartCoroutine(IEnumerator routine) {
			if (routine == null) throw new NullReferenceException("routine is null");
			return Host.StartCoroutine(this, routine, null);
		}
		public Coroutine StartCoroutine(string methodName) { return StartCoroutine(methodName, null); }
		public Coroutine StartCoroutine(string methodName, object value) {
			var routine = Messages.Return(this, methodName, value) as IEnumerator;
			if (routine == null) {
				Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
				return null;
			}
			return Host.StartCoroutine(this, routine, methodName);
		}
		public Coroutine StartCoroutine_Auto(IEnumerator routine) { return StartCoroutine(routine); }
		public void StopCoroutine(IEnumerator routine) { Host.StopCoroutines(this, c => c.Runs(routine)); }
		public void StopCoroutine(Coroutine routine) { Host.StopCoroutines(this, c => c == routine); }
		public void StopCoroutine(string methodName) { Host.StopCoroutines(this, c => c.methodName == methodName); }
		public void StopAllCoroutines() { Host.StopCoroutines(this, c => true); }
		#endregion

		#region Invoke
		public void Invoke(string methodName, float time) { Host.AddInvoke(this, methodName, time, -1f); }
		public void InvokeRepeating(string methodName, float time, float repeatRate) { Host.AddInvoke(this, methodName, time, repeatRate); }
		public void CancelInvoke() { Host.CancelInvoke(this, null); }
		public void CancelInvoke(string methodName) { Host.CancelInvoke(this, methodName); }
		public bool IsInvoking() { return Host.IsInvoking(this, null); }
		public bool IsInvoking(string methodName) { return Host.IsInvoking(this, methodName); }
		#endregion
	}
}
