using System.Collections.Generic;
using UnityEngine;

namespace Bubble
{
	/// <summary>
	/// One widget that stands for many: Build takes in the sprites added to it, so the objects
	/// they came from can be destroyed.
	/// </summary>
	public class UIBatch : UIWidget
	{
		private struct Part
		{
			public string spriteName;
			public Vector3 localPosition;
			public int width;
			public int height;
			public Color color;
		}

		private readonly List<UIWidget> added = new List<UIWidget>();
		private readonly List<Part> parts = new List<Part>();

		public void AddWidget(UIWidget widget)
		{
			added.Add(widget);
		}

		public void Build()
		{
			foreach (var widget in added)
			{
				var sprite = widget as UISprite;
				parts.Add(new Part
				{
					spriteName = sprite != null ? sprite.spriteName : null,
					localPosition = transform.InverseTransformPoint(widget.transform.position),
					width = widget.width,
					height = widget.height,
					color = widget.color,
				});
			}
			added.Clear();
			MarkAsChanged();
		}
	}
}
