// The game's first scene, as the Unity editor would have saved it: the objects the code finds by name and the
// ApplicationManager object with its inspector fields. The tests load it too.
using System;
using System.IO;
using System.Reflection;
using System.Text.Json.Nodes;
using Server;
using UnityEngine;

public static class FirstScene
{
	/// <summary>Gives the stand-in server what the game's own backend holds for it: the Quaravel client keys.</summary>
	public static void Serve(StandInServer server)
	{
		var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(Resources.RootPath, "SoldeNoSettings.json")));
		server.Get<QuaravelService>().ClientKeys[(string)settings["ApplicationIdentifier"]] = (string)settings["ApplicationKey"];
	}

	/// <summary>Creates the scene's objects; the last one, the ApplicationManager, starts the game in its Awake.</summary>
	public static void Load()
	{
		var uiRoot = new GameObject("UI Root", typeof(UIRoot));
		Child<UIPanel>(uiRoot, "GamePopupsContainer").depth = 1000;
		Child<UISprite>(uiRoot, "GamePopupsShadow");
	}

	static T Child<T>(GameObject parent, string name) where T : Component
	{
		var go = new GameObject(name);
		go.transform.SetParent(parent.transform);
		return go.AddComponent<T>();
	}

	/// <summary>
	/// A prefab as the editor keeps it: an inactive object holding the component, whose empty references to objects
	/// and components (and to their children's, a few levels down) each point at a child of their own; an array
	/// holds one.
	/// </summary>
	static T Prefab<T>(GameObject parent, string name) where T : Component
	{
		var go = new GameObject(name);
		go.SetActive(false);
		if (parent != null) go.transform.SetParent(parent.transform);
		var component = go.AddComponent<T>();
		foreach (var c in go.GetComponents<Component>()) Fill(c, 3);
		return component;
	}

	static void Fill(Component component, int depth)
	{
		if (depth == 0 || component is Transform) return;
		for (var type = component.GetType(); type != typeof(MonoBehaviour) && type != typeof(Component); type = type.BaseType) {
			foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
				if (f.IsInitOnly || (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) || f.IsDefined(typeof(NonSerializedAttribute), true)) continue;
				Type element = f.FieldType.IsArray ? f.FieldType.GetElementType() : f.FieldType;
				if (!(element == typeof(GameObject) || typeof(Component).IsAssignableFrom(element)) || element.IsAbstract) continue;
				var current = f.GetValue(component);
				if (current != null && !(current is Array && ((Array)current).Length == 0)) continue;
				var reference = Make(component.gameObject, f.Name, element, depth - 1);
				if (f.FieldType.IsArray) {
					var array = Array.CreateInstance(element, 1);
					array.SetValue(reference, 0);
					f.SetValue(component, array);
				} else {
					f.SetValue(component, reference);
				}
			}
		}
	}

	static object Make(GameObject parent, string name, Type type, int depth)
	{
		var go = new GameObject(name);
		go.transform.SetParent(parent.transform);
		if (type == typeof(GameObject)) return go;
		if (type == typeof(Transform)) return go.transform;
		var made = go.AddComponent(type);
		foreach (var c in go.GetComponents<Component>()) Fill(c, depth);
		return made;
	}
}
