using UnityEngine;

/// <summary>
/// Marks an object as a drag-and-drop item of its list (the map editor's rows); it holds nothing
/// of its own.
/// </summary>
public class UIDragDropItemAdditions : MonoBehaviour
{
}
