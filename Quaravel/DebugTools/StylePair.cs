using UnityEngine;

namespace Quaravel.DebugTools
{
	/// <summary>
	/// Keeps an unscaled style and a scaled copy so repeated scaling always starts from the
	/// original sizes and never compounds.
	/// </summary>
	class StylePair
	{
		GUIStyle _original;
		GUIStyle _scaled;

		/// <summary>
		/// Initializes a new instance of the <see cref="StylePair"/> class.
		/// </summary>
		/// <param name='pStyle'>
		/// GUIStyle
		/// </param>
		public StylePair(GUIStyle pStyle)
		{
			Original = pStyle;
		}

		/// <summary>
		/// Gets or sets the original.
		/// </summary>
		/// <value>
		/// The original.
		/// </value>
		public GUIStyle Original
		{
			get
			{
				return _original;
			}
			
			set
			{
				// Both styles are copied, so later edits to the passed style do not reach this
				// pair.
				_original = new GUIStyle(value);
				_scaled = new GUIStyle(_original);
			}
		}

		/// <summary>
		/// Gets the scaled style.
		/// </summary>
		/// <returns>
		/// The scaled style.
		/// </returns>
		public GUIStyle GetStyle(float pScale)
		{
			// The same scaled instance is mutated and returned each call; a caller holding it sees
			// the next scale applied.
			_scaled.fontSize = Mathf.RoundToInt(_original.fontSize * pScale);

			// Fresh RectOffsets are assigned so the original's padding and margin are never
			// changed; e.g. padding 4 at scale 1.5 becomes 6.
			_scaled.padding = CopyRectOffsetScaled(_original.padding, pScale);
			_scaled.margin = CopyRectOffsetScaled(_original.margin, pScale);

			return _scaled;
		}

		private RectOffset CopyRectOffsetScaled(RectOffset pRectOffset, float pScale)
		{
			return new RectOffset(Mathf.RoundToInt(pRectOffset.left * pScale),
			                      Mathf.RoundToInt(pRectOffset.right * pScale),
			                      Mathf.RoundToInt(pRectOffset.top * pScale),
			                      Mathf.RoundToInt(pRectOffset.bottom * pScale));
		}
	}
}
