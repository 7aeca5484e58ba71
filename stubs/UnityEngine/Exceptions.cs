// Stand-in for the Unity engine (UnityEngine): UnityException, the engine's own exception type.
namespace UnityEngine {
	public class UnityException : System.Exception {
		public UnityException(string message) : base(message) { }
	}
}
