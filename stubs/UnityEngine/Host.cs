// Stand-in for the Unity engine (UnityEngine): the host's side of the player loop. Host is not Unity API: the Player and
// the tests call it to run frames (Start, Update, coroutines, Invoke, LateUpdate, OnGUI, end of frame, destruction), to set
// the data folder and to send the application events; nothing in Game calls it.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine {
	public static class Host {
		/// <summary>Seconds of game time each frame advances (exact in binary, so timings add up).</summary>
		public static float frameTime = 1f / 32f;

		static readonly List<GameObject> gameObjects = new List<GameObject>();
		static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		static readonly List<Coroutine> coroutines = new List<Coroutine>();
		static readonly List<InvokeEntry> invokes = new List<InvokeEntry>();
		static readonly List<KeyValuePair<Object, double>> pendingDestroy = new List<KeyValuePair<Object, double>>();
		static string dataPathOverride;

		class InvokeEntry {
			public MonoBehaviour owner;
			public string method;
			public double at;
			public float repeat;
		}

		#region Settings
		/// <summary>Application.persistentDataPath: this value if set, else $UNITY_PERSISTENT_DATA_PATH, else ./PersistentData.</summary>
		public static string dataPath {
			get {
				if (dataPathOverride != null) return dataPathOverride;
				var env = System.Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
				return string.IsNullOrEmpty(env) ? System.IO.Path.GetFullPath("PersistentData") : env;
			}
			set { dataPathOverride = value; }
		}
		#endregion

		#region Registry
		internal static void Register(GameObject go) { gameObjects.Add(go); }
		internal static void Unregister(GameObject go) { gameObjects.Remove(go); }
		internal static GameObject[] AllGameObjects() { return gameObjects.ToArray(); }
		internal static void ComponentAdded(Component c) { var mb = c as MonoBehaviour; if (mb != null) behaviours.Add(mb); }
		internal static void ComponentRemoved(Component c) { var mb = c as MonoBehaviour; if (mb != null) behaviours.Remove(mb); }

		internal static void ActivationChanged(GameObject go, bool wasActive) {
			bool now = go.activeInHierarchy;
			if (!wasActive && now) go.Activate();
			else if (wasActive && !now) go.Deactivate();
		}

		internal static void ScheduleDestroy(Object obj, float delay) {
			pendingDestroy.Add(new KeyValuePair<Object, double>(obj, Time.timeValue + delay));
		}

		/// <summary>Destroys every object (also those kept with DontDestroyOnLoad), as when the player shuts down.</summary>
		public static void DestroyAll() {
			foreach (var go in gameObjects.ToArray()) if (go.transform.parent == null) go.DestroyNow();
			pendingDestroy.Clear();
			coroutines.Clear();
			invokes.Clear();
		}
		#endregion

		#region Frames
		public static void RunFrame() {
			Time.Advance(frameTime);
			Input.NextFrame();
			var snapshot = behaviours.ToArray();
			foreach (var b in snapshot) {
				if (!b.started && b.isActiveAndEnabled && b.awoken) {
					b.started = true;
					Messages.Call(b, "Start");
				}
			}
			foreach (var b in snapshot) if (b.started && b.isActiveAndEnabled) Messages.Call(b, "Update");
			RunInvokes();
			StepCoroutines(false);
			foreach (var b in snapshot) if (b.started && b.isActiveAndEnabled) Messages.Call(b, "LateUpdate");
			foreach (var b in snapshot) if (b.started && b.isActiveAndEnabled) Messages.Call(b, "OnGUI");
			StepCoroutines(true);
			RunDestroys();
		}

		/// <summary>Presses the key for the next frame: Input.GetKeyDown answers true during it.</summary>
		public static void PressKey(KeyCode key) { Input.Press(key); }

		public static void RunFrames(int count) { for (int i = 0; i < count; i++) RunFrame(); }

		/// <summary>Runs frames until the given game time has passed.</summary>
		public static void RunFor(float seconds) {
			double end = Time.unscaledTimeValue + seconds - frameTime * 0.001;
			while (Time.unscaledTimeValue < end) RunFrame();
		}

		/// <summary>Runs frames until the condition holds or the time is up; says whether it holds.</summary>
		public static bool RunUntil(Func<bool> condition, float maxSeconds) {
			double end = Time.unscaledTimeValue + maxSeconds;
			while (!condition()) {
				if (Time.unscaledTimeValue >= end) return false;
				RunFrame();
			}
			return true;
		}

		static void RunDestroys() {
			var due = pendingDestroy.FindAll(p => p.Value <= Time.timeValue + 1e-9);
			pendingDestroy.RemoveAll(p => p.Value <= Time.timeValue + 1e-9);
			foreach (var p in due) if (p.Key) p.Key.DestroyNow();
		}
		#endregion

		#region Application events
		/// <summary>Sends OnApplicationQuit to every behaviour, as the player does before it shuts down.</summary>
		public static void Quit() { Broadcast("OnApplicationQuit", null); }

		static void Broadcast(string message, object arg) {
			foreach (var b in behaviours.ToArray()) if (b.isActiveAndEnabled) Messages.Send(b, message, arg);
		}
		#endregion

		#region Coroutines
		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine) {
			var c = new Coroutine(owner, routine);
			coroutines.Add(c);
			c.Step(false);
			if (c.done) coroutines.Remove(c);
			return c;
		}

		internal static void StopCoroutines(MonoBehaviour owner, Predicate<Coroutine> which) {
			foreach (var c in coroutines.ToArray()) {
				if (c.owner == (object)owner && which(c)) { c.done = true; coroutines.Remove(c); }
			}
		}

		static void StepCoroutines(bool endOfFrame) {
			foreach (var c in coroutines.ToArray()) {
				if (c.done) continue;
				c.Step(endOfFrame);
			}
			coroutines.RemoveAll(c => c.done);
		}
		#endregion

		#region Invoke
		internal static void AddInvoke(MonoBehaviour owner, string method, float time, float repeat) {
			invokes.Add(new InvokeEntry { owner = owner, method = method, at = Time.timeValue + time, repeat = repeat });
		}

		internal static void CancelInvoke(MonoBehaviour owner, string method) {
			invokes.RemoveAll(i => i.owner == (object)owner && (method == null || i.method == method));
		}

		static void RunInvokes() {
			foreach (var i in invokes.ToArray()) {
				if (!invokes.Contains(i) || i.at > Time.timeValue + 1e-9) continue;
				if (!i.owner) { invokes.Remove(i); continue; }
				if (i.repeat > 0f) i.at += i.repeat; else invokes.Remove(i);
				Messages.Call(i.owner, i.method);
			}
		}
		#endregion
	}
}
