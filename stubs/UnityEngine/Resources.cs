// Stand-in for the Unity engine (UnityEngine): Resources, reading the files of Game/Resources (copied beside the program) as
// TextAssets, and ScriptableObject and Font assets from their JSON (<path>.asset.json: the serialized fields by name), and the
// prefabs that the first scene keeps there.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine {
	public class TextAsset : Object {
		readonly byte[] data;
		public TextAsset() : this(new byte[0]) { }
		public TextAsset(string text) : this(System.Text.Encoding.UTF8.GetBytes(text ?? "")) { }
		internal TextAsset(byte[] data) { this.data = data; }
		public string text { get { return System.Text.Encoding.UTF8.GetString(data); } }
		public override string ToString() { return text; }
	}

	public static class Resources {
		/// <summary>The folder Resources.Load reads: $UNITY_RESOURCES_PATH, else Resources beside the program.</summary>
		public static string RootPath {
			get {
				var env = System.Environment.GetEnvironmentVariable("UNITY_RESOURCES_PATH");
				return string.IsNullOrEmpty(env) ? Path.Combine(AppContext.BaseDirectory, "Resources") : env;
			}
		}

		static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

		public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }
		public static Object Load(string path) { return Load(path, typeof(Object)); }

		static readonly Dictionary<string, Object> kept = new Dictionary<string, Object>();

		/// <summary>Keeps an asset that no file of the folder holds (a prefab the first scene makes) at its path: Load returns it.</summary>
		public static void Keep(string path, Object asset) { kept[path] = asset; }

		public static Object Load(string path, Type systemTypeInstance) {
			Object cached;
			if (kept.TryGetValue(path, out cached) && cached && systemTypeInstance.IsInstanceOfType(cached)) return cached;
			var key = systemTypeInstance.FullName + ":" + path;
			if (loaded.TryGetValue(key, out cached) && cached) return cached;
			var result = Read(path, systemTypeInstance);
			if (result != null) { result.name = Path.GetFileName(path); loaded[key] = result; }
			return result;
		}

		static Object Read(string path, Type type) {
			var dir = Path.Combine(RootPath, Path.GetDirectoryName(path) ?? "");
			var name = Path.GetFileName(path);
			if (!Directory.Exists(dir)) return null;
			if (typeof(ScriptableObject).IsAssignableFrom(type) || type == typeof(Font) || type == typeof(Object)) {
				var asset = Path.Combine(dir, name + ".asset.json");
				if (File.Exists(asset)) return ScriptableObject.FromJson(File.ReadAllText(asset), type);
				if (type != typeof(Object)) return null;
			}
			if (!type.IsAssignableFrom(typeof(TextAsset))) return null;
			foreach (var file in Directory.GetFiles(dir, name + ".*")) {
				if (Path.GetFileNameWithoutExtension(file) == name) return new TextAsset(File.ReadAllBytes(file));
			}
			return null;
		}

		/// <summary>The engine's own assets (e.g. the font Arial.ttf): one plain object each.</summary>
		public static Object GetBuiltinResource(Type type, string path) {
			Object builtin;
			if (!loaded.TryGetValue("builtin:" + path, out builtin)) {
				builtin = (Object)Activator.CreateInstance(type, true);
				builtin.name = Path.GetFileNameWithoutExtension(path);
				loaded["builtin:" + path] = builtin;
			}
			return builtin;
		}
		public static AsyncOperation UnloadUnusedAssets() { return new AsyncOperation { isDone = true }; }
	}
}
