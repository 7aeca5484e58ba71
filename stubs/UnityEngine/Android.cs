// Stand-in for the Unity engine (UnityEngine): the Android Java bridge. This player is not on a device, so there is no
// Java VM: lookups answer zero or null, but for the device's storage: the activity's files folder and the external
// storage folder are both the data folder (Application.persistentDataPath), with their paths.
using System;
using System.Collections.Generic;

namespace UnityEngine {
	public struct jvalue { }

	public static class AndroidJNI {
		/// <summary>The storage folders' methods (getFilesDir, getExternalStorageDirectory) and getAbsolutePath, by handle.</summary>
		static readonly List<string> methods = new List<string> { null, "getFilesDir", "getExternalStorageDirectory", "getAbsolutePath" };
		/// <summary>The one Java object: the data folder as a java.io.File.</summary>
		internal static readonly IntPtr folder = new IntPtr(1);

		internal static IntPtr Method(string name) { return new IntPtr(Math.Max(0, methods.IndexOf(name))); }
		public static IntPtr FindClass(string name) { return IntPtr.Zero; }
		public static IntPtr GetStaticMethodID(IntPtr clazz, string name, string sig) { return Method(name); }
		public static IntPtr GetStaticFieldID(IntPtr clazz, string name, string sig) { return IntPtr.Zero; }
		public static int GetStaticIntField(IntPtr clazz, IntPtr fieldID) { return 0; }
		public static IntPtr CallObjectMethod(IntPtr obj, IntPtr methodID, jvalue[] args) { return methodID == Method("getFilesDir") ? folder : IntPtr.Zero; }
		public static IntPtr CallStaticObjectMethod(IntPtr clazz, IntPtr methodID, jvalue[] args) { return methodID == Method("getExternalStorageDirectory") ? folder : IntPtr.Zero; }
		public static string CallStringMethod(IntPtr obj, IntPtr methodID, jvalue[] args) { return obj == folder && methodID == Method("getAbsolutePath") ? Application.persistentDataPath : null; }
	}

	public static class AndroidJNIHelper {
		public static IntPtr GetMethodID(IntPtr clazz, string methodName, string signature) { return AndroidJNI.Method(methodName); }
	}

	public class AndroidJavaObject : IDisposable {
		public AndroidJavaObject(string className, params object[] args) { }
		public IntPtr GetRawObject() { return IntPtr.Zero; }
		/// <summary>UnityPlayer.currentActivity is there (its files folder is the data folder); other fields are not.</summary>
		public T GetStatic<T>(string fieldName) { return fieldName == "currentActivity" ? (T)(object)new AndroidJavaObject(fieldName) : default(T); }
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
