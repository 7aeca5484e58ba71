// Stand-in for the Unity engine (UnityEngine): legacy animation (Animation, AnimationClip, AnimationState, AnimationEvent): a clip plays over its length, sends its events and stops; AnimationCurve.
using System.Collections.Generic;

namespace UnityEngine {
	public enum WrapMode { Loop = 2 }

	/// <summary>A message the clip sends to the object at a time of the clip.</summary>
	public sealed class AnimationEvent {
		public float time;
		public string functionName;
		public string stringParameter;
	}

	public class AnimationClip : Object {
		public float length;
		public WrapMode wrapMode;
		public AnimationEvent[] events = new AnimationEvent[0];
	}

	public class AnimationState {
		public AnimationClip clip;
		public float time;
		public float speed = 1f;
		public bool enabled;
		public float length { get { return clip.length; } }
	}

	/// <summary>
	/// Plays its clips by name. It is driven each frame like a script (the engine does the same for
	/// its own components).
	/// </summary>
	public class Animation : MonoBehaviour {
		public AnimationClip clip;
		public bool playAutomatically = true;
		public WrapMode wrapMode;
		[SerializeField] List<AnimationClip> clips = new List<AnimationClip>();
		readonly Dictionary<string, AnimationState> states = new Dictionary<string, AnimationState>();

		public bool isPlaying { get { foreach (var s in states.Values) if (s.enabled) return true; return false; } }

		public bool Play() { return clip != null && Play(clip.name); }

		/// <summary>Stops the other clips and plays this one from its start.</summary>
		public bool Play(string animation) {
			var state = State(animation);
			if (state == null) return false;
			Stop();
			state.time = 0f;
			state.enabled = true;
			return true;
		}

		public void Stop() { foreach (var s in states.Values) s.enabled = false; }

		public void Rewind() { foreach (var s in states.Values) s.time = 0f; }

		AnimationState State(string name) {
			AnimationState state;
			if (name != null && states.TryGetValue(name, out state)) return state;
			var found = clip != null && clip.name == name ? clip : clips.Find(c => c != null && c.name == name);
			if (found == null) return null;
			return states[name] = new AnimationState { clip = found };
		}

		void Start() { if (playAutomatically) Play(); }

		void Update() {
			foreach (var state in new List<AnimationState>(states.Values)) {
				if (!state.enabled) continue;
				float from = state.time;
				state.time += Time.deltaTime * state.speed;
				foreach (var e in state.clip.events) {
					if (e.time >= from && e.time < state.time || e.time == state.clip.length && state.time >= e.time && from < e.time)
						SendMessage(e.functionName, e.stringParameter, SendMessageOptions.DontRequireReceiver);
				}
				if (state.time >= state.length && (state.clip.wrapMode == WrapMode.Loop || wrapMode == WrapMode.Loop)) state.time -= state.length;
				else if (state.time >= state.length) state.enabled = false;
			}
		}
	}

	public struct Keyframe {
		public float time;
		public float value;
	}

	/// <summary>A value over time through its keys, straight between two keys and flat past the ends.</summary>
	[System.Serializable]
	public class AnimationCurve {
		public Keyframe[] keys = new Keyframe[0];

		public float Evaluate(float time) {
			if (keys.Length == 0) return 0f;
			if (time <= keys[0].time) return keys[0].value;
			for (int i = 1; i < keys.Length; i++) {
				if (time <= keys[i].time)
					return Mathf.Lerp(keys[i - 1].value, keys[i].value, (time - keys[i - 1].time) / (keys[i].time - keys[i - 1].time));
			}
			return keys[keys.Length - 1].value;
		}
	}
}
