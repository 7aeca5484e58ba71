/*
 * Mirrors Unity component members so each widget exposes its GameObject and Transform, plus alpha
 * and depth.
 */
namespace Garravel
{
	using UnityEngine;

	public interface IWidget
	{
		GameObject gameObject { get; }
		Transform transform { get; }

		float alpha { get; set; }
		int depth { get; set; }

		void MakePixelPerfect();
		void MarkAsChanged();
	}
}
