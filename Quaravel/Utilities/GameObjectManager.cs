using UnityEngine;

namespace Quaravel
{
    /// <summary>
    /// Behaviours the SDK needs once: each lives on its own object, kept across scenes.
    /// </summary>
    internal static class GameObjectManager
    {
        public static T Get<T>() where T : Component
        {
            var existing = Object.FindObjectOfType<T>();
            if (existing != null)
                return existing;

            var gameObject = new GameObject("(Quaravel) " + typeof(T).Name);
            Object.DontDestroyOnLoad(gameObject);
            return gameObject.AddComponent<T>();
        }
    }
}
