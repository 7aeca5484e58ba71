namespace Garravel
{
	using UnityEngine;

	/// <summary>
	/// A widget that draws one sprite of an atlas, tinted by color.
	/// </summary>
	public interface ISprite : IWidget
	{
		Color color { get; set; }
		int height { get; set; }
		string spriteName { get; set; }

		/// <summary>
		/// Shows the named sprite of the widget's atlas; resetSize gives the widget that sprite's size.
		/// </summary>
		void SetSprite(string spriteName, bool resetSize);
	}
}
