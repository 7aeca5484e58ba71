// Stand-in for the Unity engine (UnityEngine): the Android Java bridge. This player is not on a device, so there is no
// Java VM: lookups answer zero or null, as on a desktop player.
using System;

namespace UnityEngine {
	public struct jvalue { }

	public static class AndroidJNI {
		public static IntPtr FindClass(string name) { return IntPtr.Zero; }
		public static IntPtr GetStaticMethodID(IntPtr clazz, string name, string sig) { return IntPtr.Zero; }
		public static IntPtr GetStaticFieldID(IntPtr clazz, string name, string sig) { return IntPtr.Zero; }
		public static int GetStaticIntField(IntPtr clazz, IntPtr fieldID) { return 0; }
		public static IntPtr CallObjectMethod(IntPtr obj, IntPtr methodID, jvalue[] args) { return IntPtr.Zero; }
		public static IntPtr CallStaticObjectMethod(IntPtr clazz, IntPtr methodID, jvalue[] args) { return IntPtr.Zero; }
		public static string CallStringMethod(IntPtr obj, IntPtr methodID, jvalue[] args) { return null; }
	}

	public static class AndroidJNIHelper {
		public static IntPtr GetMethodID(IntPtr clazz, string methodName, string signature) { return IntPtr.Zero; }
	}

	public class AndroidJavaObject : IDisposable {
		public AndroidJavaObject(string className, params object[] args) { }
		public IntPtr GetRawObject() { return IntPtr.Zero; }
		public T GetStatic<T>(string fieldName) { return default(T); }
		public T CallStatic<T>(string methodName, params object[] args) { return default(T); }
		public void CallStatic(string methodName, params object[] args) { }
		public void Dispose() { }
	}

	public class AndroidJavaClass : AndroidJavaObject {
		public AndroidJavaClass(string className) : base(className) { }
	}
}

namespace UnityEngine.iOS {
	public static class Device {
		public static void SetNoBackupFlag(string path) { }
		public static void ResetNoBackupFlag(string path) { }
	}
}
