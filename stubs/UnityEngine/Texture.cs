// Stand-in for the Unity engine (UnityEngine): textures. Nothing is drawn: a texture holds its size, pixels and the
// image bytes it was loaded from (PNG and JPEG sizes are read from the header).
using System;

namespace UnityEngine {
	public enum FilterMode { Point, Bilinear }
	public enum TextureWrapMode { Clamp }
	public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, RGBA4444 = 13 }

	public class Texture : Object {
		public virtual int width { get; set; }
		public virtual int height { get; set; }
		public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
	}

	public class Texture2D : Texture {
		Color[] pixels;
		byte[] encoded;

		public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
		public Texture2D(int width, int height, TextureFormat format, bool mipmap) {
			Resize(width, height);
		}

		void Resize(int w, int h) {
			width = w;
			height = h;
			pixels = new Color[Math.Max(0, w * h)];
		}

		public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
		public void SetPixels(Color[] colors) { if (colors.Length == pixels.Length) pixels = (Color[])colors.Clone(); }
		public void Apply() { }
		public void Compress(bool highQuality) { }

		/// <summary>Keeps the image bytes; the size comes from a PNG or JPEG header. False when the bytes are not an image.</summary>
		public bool LoadImage(byte[] data) {
			int w, h;
			if (data == null || !ReadSize(data, out w, out h)) return false;
			Resize(w, h);
			encoded = (byte[])data.Clone();
			return true;
		}

		public byte[] EncodeToPNG() { return encoded != null ? (byte[])encoded.Clone() : new byte[0]; }
		public byte[] EncodeToJPG() { return EncodeToPNG(); }

		static bool ReadSize(byte[] d, out int w, out int h) {
			w = h = 0;
			if (d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G') {
				w = (d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19];
				h = (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23];
				return true;
			}
			if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8) {
				int i = 2;
				while (i + 9 < d.Length) {
					if (d[i] != 0xFF) { i++; continue; }
					int marker = d[i + 1];
					int len = (d[i + 2] << 8) | d[i + 3];
					if (marker >= 0xC0 && marker <= 0xC3) {
						h = (d[i + 5] << 8) | d[i + 6];
						w = (d[i + 7] << 8) | d[i + 8];
						return true;
					}
					i += 2 + len;
				}
			}
			return false;
		}
	}

	public enum AudioType { MPEG = 13 }

	public class AudioClip : Object { }

	/// <summary>An asset bundle: this player loads none, so a bundle holds no assets.</summary>
	public class AssetBundle : Object {
		public string[] GetAllAssetNames() { return new string[0]; }
		public Object LoadAsset(string name) { return null; }
		public void Unload(bool unloadAllLoadedObjects) { }
	}
}
