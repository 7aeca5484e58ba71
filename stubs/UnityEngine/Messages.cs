// Stand-in for the Unity engine (UnityEngine): how the engine calls a script's messages (Awake, Start, Update, SendMessage ...) by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine {
	internal static class Messages {
		static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo[]> cache = new Dictionary<KeyValuePair<Type, string>, MethodInfo[]>();
		const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		static MethodInfo[] Find(Type type, string name) {
			var key = new KeyValuePair<Type, string>(type, name);
			MethodInfo[] found;
			if (cache.TryGetValue(key, out found)) return found;
			var list = new List<MethodInfo>();
			for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType) {
				foreach (var m in t.GetMethods(Flags)) {
					if (m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length <= 1 && !list.Exists(x => x.GetBaseDefinition() == m.GetBaseDefinition())) list.Add(m);
				}
			}
			found = list.ToArray();
			cache[key] = found;
			return found;
		}

		static MethodInfo Pick(MethodInfo[] methods, object arg) {
			foreach (var m in methods) {
				var ps = m.GetParameters();
				if (ps.Length == 1 && (arg == null ? !ps[0].ParameterType.IsValueType : ps[0].ParameterType.IsInstanceOfType(arg))) return m;
			}
			foreach (var m in methods) if (m.GetParameters().Length == 0) return m;
			foreach (var m in methods) if (m.GetParameters().Length == 1 && arg == null) return m;
			return null;
		}

		/// <summary>Calls a message with no argument; an IEnumerator it returns (e.g. from Start) runs as a coroutine.</summary>
		internal static void Call(object target, string name) { Send(target, name, null); }

		/// <summary>Calls the method if the object has it; says whether it has.</summary>
		internal static bool Send(object target, string name, object arg) {
			var m = Pick(Find(target.GetType(), name), arg);
			if (m == null) return false;
			var routine = Run(target, m, arg) as IEnumerator;
			var mb = target as MonoBehaviour;
			if (routine != null && mb != null) Host.StartCoroutine(mb, routine);
			return true;
		}

		static object Run(object target, MethodInfo m, object arg) {
			try {
				return m.Invoke(target, m.GetParameters().Length == 1 ? new[] { arg } : null);
			} catch (TargetInvocationException e) {
				Debug.LogException(e.InnerException);
				return null;
			}
		}
	}
}
