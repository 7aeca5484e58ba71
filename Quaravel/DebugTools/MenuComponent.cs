/*
 * Base for debug menu entries. It holds a height, a full-screen width, a click gate and optional
 * draw and click callbacks, plus helpers that turn 0–255 colour values into Unity colours and
 * one-pixel textures. Draw runs the draw callback, so the callback can update Settings before
 * subclasses render, then returns the scaled row height.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

namespace Quaravel.DebugTools
{
	abstract class MenuComponent
	{
        abstract internal MenuComponentType Type { get; }

		public float Height;

		public float Width
		{
			get
			{
				return Screen.width;
			}
		}

		public bool CanInteract = true;

		public Action<ComponentSettings> OnDrawCallback;
		public Action OnClickCallback;

		public ComponentSettings Settings = new ComponentSettings();

		protected StylePair _baseStyle;

        internal virtual void Destroy()
        {
            OnDrawCallback = null;
            _baseStyle = null;
        }

		public virtual int Draw(float pScale, Vector2 pOffset)
		{
			if (OnDrawCallback != null)
				OnDrawCallback(Settings);

			// Returns the row height in pixels for this scale, rounded. For example, Height 20 at
			// scale 1.5 gives 30.
			return Mathf.RoundToInt(Height * pScale);
		}

		protected virtual void OnClick()
		{
			if (!CanInteract)
				return;

			if (OnClickCallback != null)
				OnClickCallback();
		}

        public Color GetColor(int grey)
        {
            return GetColor(grey, grey, grey);
        }

        public Color GetColor(int r, int g, int b)
        {
            // Each channel is divided by 255, so inputs 0 to 255 map to 0 to 1. For example, 255
            // gives 1.0 and 51 gives 0.2.
            return new Color(r / 255f, g / 255f, b / 255f);
        }

        // NOTE: Apparently Texture2d generation isnt very efficient, so we cache textures we've already used
        static Dictionary<Color, Texture2D> _textureDictionary = new Dictionary<Color, Texture2D>();

        public Texture2D GetPixel(int grey)
        {
            return GetPixel(grey, grey, grey);
        }

        public Texture2D GetPixel(int r, int g, int b)
        {
            Color color = GetColor(r, g, b);

            Texture2D texture2d = null;

            // The cache is static, so all components share one texture per colour, and nothing
            // here ever removes an entry.
            if (_textureDictionary.ContainsKey(color) == false)
            {
                texture2d = new Texture2D(1, 1, TextureFormat.RGB24, false);
                texture2d.filterMode = FilterMode.Point;
                texture2d.SetPixel(0, 0, color);
                texture2d.Apply();

                _textureDictionary.Add(color, texture2d);
            }
            else
            {
                texture2d = _textureDictionary[color];
            }

            return texture2d;
        }


        protected Rect GetRect(Vector2 pOffset, int pHeight)
        {
            return new Rect(pOffset.x, pOffset.y, Width, pHeight);
        }
	}
}
