// Stand-in for the Unity engine (UnityEngine): AudioSource; it holds what it is told to play and makes no sound.
namespace UnityEngine {
	public class AudioSource : Behaviour {
		public AudioClip clip { get; set; }
		public float volume { get; set; } = 1f;
		public float pitch { get; set; } = 1f;
		public bool loop { get; set; }
		public bool mute { get; set; }
		public bool isPlaying { get; private set; }

		public void Play() { isPlaying = clip != null; }
		public void PlayOneShot(AudioClip clip, float volumeScale) { }
	}
}
