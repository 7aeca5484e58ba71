// Stand-in for the Unity engine (UnityEngine): ParticleSystem, which holds whether it plays; nothing is simulated or drawn.
namespace UnityEngine {
	public class ParticleSystem : Component {
		bool playing;

		public struct MinMaxCurve {
			public float constant;
			public MinMaxCurve(float constant) { this.constant = constant; }
		}

		public struct EmissionModule {
			public MinMaxCurve rate;
		}

		public EmissionModule emission;
		public bool isPlaying { get { return playing; } }
		/// <summary>No particles are simulated, so none is alive.</summary>
		public int particleCount { get { return 0; } }

		public void Play() { playing = true; }
		public void Stop() { playing = false; }
		public void Emit(int count) { }
	}
}
