// The game's first scene, as the Unity editor would have saved it: the objects the code finds by name and the
// ApplicationManager object with its inspector fields. The tests load it too.
using System.IO;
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
}
