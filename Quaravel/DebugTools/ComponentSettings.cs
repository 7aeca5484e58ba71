using UnityEngine;

namespace Quaravel.DebugTools
{
	/// <summary>
	/// Debug component settings class
	/// </summary>
	public sealed class ComponentSettings
	{
		/// <summary>
		/// Every field starts null and the only constructor sets none of them, so callers must
		/// assign Text, Description and Texture before reading them.
		/// </summary>
		private string _text;
		private string _description;
		private Texture2D _texture;
		
		/// <summary>
		/// Debug Component settings constructor
		/// </summary>
		public ComponentSettings() {}
		/// <summary>
		/// Gets or sets the texture picture of debug component.
		/// </summary>
		/// <value>The texture.</value>
		public Texture2D Texture { get { return _texture; } set { _texture = value; } }
		/// <summary>
		/// Gets or sets the text of debug component.
		/// </summary>
		/// <value>The text.</value>
		public string Text { get { return _text; } set { _text = value; } }
		/// <summary>
		/// Gets or sets the description of debug component.
		/// </summary>
		/// <value>The description.</value>
		public string Description { get { return _description; } set { _description = value; } }
	}
}
