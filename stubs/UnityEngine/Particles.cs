// Stand-in for the Unity engine (UnityEngine): ParticleSystem, which holds its settings and whether it plays; nothing is simulated or drawn.
namespace UnityEngine {
	public class ParticleSystem : Component {
		bool playing;
		bool emissionEnabled = true;
		MinMaxCurve emissionRate;

		public struct MinMaxCurve {
			public MinMaxCurve(float constant) { }
		}

		/// <summary>A handle on the system's emission settings, as in Unity: setting it changes the system.</summary>
		public struct EmissionModule {
			readonly ParticleSystem system;
			internal EmissionModule(ParticleSystem system) { this.system = system; }
			public bool enabled { get { return system.emissionEnabled; } set { system.emissionEnabled = value; } }
			public MinMaxCurve rate { get { return system.emissionRate; } set { system.emissionRate = value; } }
		}

		public struct EmitParams {
			public Vector3 position;
			public Vector3 velocity;
			public Color32 startColor;
			public float startLifetime;
			public float startSize;
		}

		public struct Particle {
			public Vector3 position;
			public Vector3 velocity;
			public float lifetime;
			public float startLifetime;
		}

		public EmissionModule emission { get { return new EmissionModule(this); } }
		public float time;
		public uint randomSeed;
		public bool loop = true;
		public Color startColor = Color.white;
		public bool isPlaying { get { return playing; } }
		/// <summary>No particles are simulated, so none is alive.</summary>
		public int particleCount { get { return 0; } }

		public void Play() { playing = true; }
		public void Stop() { playing = false; }
		public void Clear() { }
		public void Emit(int count) { }
		public void Emit(EmitParams emitParams, int count) { }
		/// <summary>Copies the live particles into the array and says how many there are: none here.</summary>
		public int GetParticles(Particle[] particles) { return 0; }
		public void SetParticles(Particle[] particles, int size) { }
	}
}
