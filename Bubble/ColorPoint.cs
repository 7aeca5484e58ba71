using UnityEngine;

/// <summary>
/// A point of an effect that carries the colour the effect uses there.
/// </summary>
public class ColorPoint : MonoBehaviour
{
	public Color color = Color.white;
}
