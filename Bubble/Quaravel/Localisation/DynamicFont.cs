using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Quaravel.Localisation
{
	/// <summary>
	/// Draws a text, a localisation key's or one given as it is, as glyph quads handed to a mesh or canvas renderer. The
	/// font is the DynamicFontSettings entry, unless LocalisedTextFontSettings names one for the current language; a
	/// localised text follows culture changes. The rich text tags color, b and i are honoured.
	/// </summary>
	public class DynamicFont : MonoBehaviour
	{
		[SerializeField]
		private string						_localisedKey = string.Empty;
		[SerializeField]
		private string						_textToRender = string.Empty;
		[SerializeField]
		private int							_fontSettingsEntry;
		[SerializeField]
		private int							_fontSize = 32;
		[SerializeField]
		private Color						_color = Color.white;
		[SerializeField]
		private TextAlignment				_alignment = TextAlignment.Center;
		[SerializeField]
		private DynamicFontRendererType		_rendererType = DynamicFontRendererType.MeshRenderer;

		private object[]					_localisedArguments = new object[0];
		private IDynamicFontRenderer		_renderer;

		#region Unity methods.

		private void Awake()
		{
			this.RegisterCultureChangedEvent(OnCultureChanged, LocalisationManager.Priority.Low);
		}

		private void Start()
		{
			OnCultureChanged(null);
		}

		private void OnDestroy()
		{
			this.UnregisterCultureChangedEvent(OnCultureChanged);
			if (_renderer != null)
			{
				_renderer.OnDestroy();
			}
		}

		#endregion

		#region Public variables

		public string LocalisedKey
		{
			get { return _localisedKey; }
			set { Localise(value); }
		}

		/// <summary>
		/// Setting a text, a string or localised data (converted for rendering), shows it as it is and drops the
		/// localisation key; null is no text.
		/// </summary>
		public object TextToRender
		{
			get { return _textToRender; }
			set
			{
				_localisedKey = string.Empty;
				LocalisedValueData data = value as LocalisedValueData;
				_textToRender = data != null ? (string)data : (value as string ?? string.Empty);
				Refresh();
			}
		}

		public TextAlignment Alignment
		{
			get { return _alignment; }
			set
			{
				_alignment = value;
				Refresh();
			}
		}

		#endregion

		#region Public methods

		public void Localise(string pKey, params object[] pArgs)
		{
			_localisedKey = pKey ?? string.Empty;
			_localisedArguments = pArgs ?? new object[0];
			_textToRender = string.IsNullOrEmpty(_localisedKey) ? string.Empty : (string)_localisedKey.Localise(_localisedArguments);
			Refresh();
		}

		/// <summary>
		/// Lays the text out line by line (each line placed by the alignment around this transform) and hands the glyphs
		/// to the renderer, four vertices and two triangles each.
		/// </summary>
		public void Refresh()
		{
			Font font = CurrentFont;
			List<Vector3> vertices = new List<Vector3>();
			List<int> indices = new List<int>();
			List<Vector2> texCoords = new List<Vector2>();
			List<Color> colors = new List<Color>();
			Stack<Color> colorStack = new Stack<Color>();
			colorStack.Push(_color);
			int bold = 0, italic = 0, lineStart = 0;
			float x = 0f, y = 0f;

			foreach (ITextMeshToken token in Tokenise(_textToRender))
			{
				FontStyle style = (FontStyle)((bold > 0 ? 1 : 0) + (italic > 0 ? 2 : 0));
				if (token.Type == TextTokenType.RichText)
				{
					RichTextMeshToken tag = (RichTextMeshToken)token;
					int step = tag.IsEndTag ? -1 : 1;
					switch (tag.TextValue.ToLower())
					{
					case "b":
						bold += step;
						break;
					case "i":
						italic += step;
						break;
					default:
						if (tag.IsEndTag && colorStack.Count > 1)
						{
							colorStack.Pop();
						}
						else if (!tag.IsEndTag)
						{
							colorStack.Push(ParseColor(tag.TagAttributeValue, colorStack.Peek()));
						}
						break;
					}
					continue;
				}

				font.RequestCharactersInTexture(token.TextValue, _fontSize, style);
				foreach (char c in token.TextValue)
				{
					if (c == '\n')
					{
						AlignLine(vertices, lineStart, x);
						lineStart = vertices.Count;
						x = 0f;
						y -= _fontSize;
						continue;
					}

					CharacterInfo info;
					if (!font.GetCharacterInfo(c, out info, _fontSize, style))
					{
						continue;
					}
					int first = vertices.Count;
					vertices.Add(new Vector3(x + info.minX, y + info.minY));
					vertices.Add(new Vector3(x + info.minX, y + info.maxY));
					vertices.Add(new Vector3(x + info.maxX, y + info.maxY));
					vertices.Add(new Vector3(x + info.maxX, y + info.minY));
					texCoords.Add(info.uvBottomLeft);
					texCoords.Add(info.uvTopLeft);
					texCoords.Add(info.uvTopRight);
					texCoords.Add(info.uvBottomRight);
					for (int i = 0; i < 4; i++)
					{
						colors.Add(colorStack.Peek());
					}
					indices.AddRange(new int[] { first, first + 1, first + 2, first + 2, first + 3, first });
					x += info.advance;
				}
			}
			AlignLine(vertices, lineStart, x);

			Renderer.UpdateMeshDataForText(vertices, indices, texCoords, colors);
			Renderer.SetFontMaterial(font.material);
		}

		#endregion

		#region Private methods

		private IDynamicFontRenderer Renderer
		{
			get
			{
				if (_renderer == null)
				{
					if (_rendererType == DynamicFontRendererType.CanvasRenderer)
					{
						_renderer = new CanvasDynamicFontRenderer(GetComponent<RectTransform>());
					}
					else
					{
						_renderer = new MeshDynamicFontRenderer(transform);
					}
				}
				return _renderer;
			}
		}

		private Font CurrentFont
		{
			get
			{
				LocalisedTextFontSettings.FontSetting setting = LocalisedTextFontSettings.Instance != null ? LocalisedTextFontSettings.Instance.GetEntry(_fontSettingsEntry) : null;
				Font font = setting != null ? setting.GetSupportedFont(LocalisationManager.Instance.CurrentlyLoadedCulture) : null;
				if (font == null && DynamicFontSettings.Instance != null)
				{
					font = DynamicFontSettings.Instance.GetEntry(_fontSettingsEntry).Font;
				}
				return font != null ? font : Resources.GetBuiltinResource(typeof(Font), "Arial.ttf") as Font;
			}
		}

		private void OnCultureChanged(QuaravelCultureInfo pCulture)
		{
			if (!string.IsNullOrEmpty(_localisedKey))
			{
				Localise(_localisedKey, _localisedArguments);
			}
			else
			{
				Refresh();
			}
		}

		/// <summary>
		/// Moves the line that starts at vertex pLineStart and is pWidth wide to its place: Left starts at this
		/// transform, Center is centred on it and Right ends at it.
		/// </summary>
		private void AlignLine(List<Vector3> pVertices, int pLineStart, float pWidth)
		{
			float offset = _alignment == TextAlignment.Left ? 0f : _alignment == TextAlignment.Center ? -pWidth / 2f : -pWidth;
			for (int i = pLineStart; i < pVertices.Count; i++)
			{
				pVertices[i] += new Vector3(offset, 0f);
			}
		}

		/// <summary>
		/// Splits the text into plain text and supported rich text tags, e.g. "a&lt;b&gt;c&lt;/b&gt;" into "a", b, "c",
		/// /b; an unsupported tag stays in the text.
		/// </summary>
		private static List<ITextMeshToken> Tokenise(string pText)
		{
			List<ITextMeshToken> tokens = new List<ITextMeshToken>();
			int textStart = 0;
			for (int i = pText.IndexOf('<'); i >= 0 && i < pText.Length; i = pText.IndexOf('<', i + 1))
			{
				int end = pText.IndexOf('>', i);
				if (end < 0)
				{
					break;
				}
				string tag = pText.Substring(i + 1, end - i - 1);
				string[] nameAndValue = tag.TrimStart('/').Split(new char[] { '=' }, 2);
				if (!RichTextMeshToken.IsTagSupported(nameAndValue[0]))
				{
					continue;
				}
				if (i > textStart)
				{
					tokens.Add(new StringTextMeshToken(pText.Substring(textStart, i - textStart)));
				}
				tokens.Add(new RichTextMeshToken(nameAndValue[0], nameAndValue.Length > 1 ? nameAndValue[1] : null, tag.StartsWith("/")));
				textStart = end + 1;
				i = end;
			}
			if (textStart < pText.Length)
			{
				tokens.Add(new StringTextMeshToken(pText.Substring(textStart)));
			}
			return tokens;
		}

		/// <summary>
		/// Reads "#RRGGBB" or "#RRGGBBAA"; anything else gives pFallback.
		/// </summary>
		private static Color ParseColor(string pValue, Color pFallback)
		{
			string hex = (pValue ?? string.Empty).Trim('"').TrimStart('#');
			uint rgba;
			if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgba))
			{
				return pFallback;
			}
			if (hex.Length == 6)
			{
				rgba = (rgba << 8) | 0xFF;
			}
			return new Color32((byte)(rgba >> 24), (byte)(rgba >> 16), (byte)(rgba >> 8), (byte)rgba);
		}

		#endregion
	}
}
