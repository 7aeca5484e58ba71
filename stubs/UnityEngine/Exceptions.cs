// Stand-in for the Unity engine (UnityEngine): UnityException and MissingComponentException, the engine's own exception types.
namespace UnityEngine {
	public class UnityException : System.Exception {
		public UnityException(string message) : base(message) { }
	}

	public class MissingComponentException : System.Exception {
		public MissingComponentException(string message) : base(message) { }
	}
}
