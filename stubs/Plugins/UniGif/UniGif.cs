// Stand-in for UniGif, the GIF decoder for Unity the Quaravel SDK ships: reads a GIF's frames (LZW image data, colour
// tables, interlacing, frame delays) into textures, each frame drawn over the previous ones.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Quaravel.ThirdParty
{
    public static class UniGif
    {
        public class GifTexture
        {
            public Texture2D texture2d;
            public float delaySec;
        }

        public static bool IsGifImage(byte[] bytes)
        {
            return bytes.Length >= 6 && bytes[0] == 'G' && bytes[1] == 'I' && bytes[2] == 'F';
        }

        /// <summary>Null when the bytes are not a GIF.</summary>
        public static List<GifTexture> GetTextureList(byte[] bytes, out int frameCount, out int width, out int height, FilterMode filterMode, TextureWrapMode wrapMode, bool debugLog)
        {
            frameCount = width = height = 0;
            if (!IsGifImage(bytes) || bytes.Length < 13) return null;
            width = bytes[6] | bytes[7] << 8;
            height = bytes[8] | bytes[9] << 8;
            int pos = 13;
            Color32[] globalTable = ReadColorTable(bytes, bytes[10], ref pos);
            var canvas = new Color[width * height];
            var frames = new List<GifTexture>();
            float delay = 0f;
            int transparent = -1;
            while (pos < bytes.Length && bytes[pos] != 0x3B) {
                if (bytes[pos] == 0x21) {
                    if (bytes[pos + 1] == 0xF9) {
                        delay = (bytes[pos + 4] | bytes[pos + 5] << 8) / 100f;
                        transparent = (bytes[pos + 3] & 1) != 0 ? bytes[pos + 6] : -1;
                    }
                    pos += 2;
                    ReadSubBlocks(bytes, ref pos);
                    continue;
                }
                if (bytes[pos] != 0x2C) return null;
                int left = bytes[pos + 1] | bytes[pos + 2] << 8, top = bytes[pos + 3] | bytes[pos + 4] << 8;
                int w = bytes[pos + 5] | bytes[pos + 6] << 8, h = bytes[pos + 7] | bytes[pos + 8] << 8;
                byte flags = bytes[pos + 9];
                pos += 10;
                Color32[] table = ReadColorTable(bytes, flags, ref pos) ?? globalTable;
                int minCodeSize = bytes[pos++];
                byte[] indices = DecodeLzw(ReadSubBlocks(bytes, ref pos), minCodeSize, w * h);
                int[] rows = RowOrder(h, (flags & 0x40) != 0);
                for (int i = 0; i < w * h && i < indices.Length; i++) {
                    int x = left + i % w, y = top + rows[i / w];
                    if (indices[i] == transparent || x >= width || y >= height || table == null || indices[i] >= table.Length) continue;
                    canvas[(height - 1 - y) * width + x] = table[indices[i]];
                }
                var texture = new Texture2D(width, height, TextureFormat.ARGB32, false) { filterMode = filterMode };
                texture.SetPixels(canvas);
                texture.Apply();
                frames.Add(new GifTexture { texture2d = texture, delaySec = delay });
                if (debugLog) Debug.Log("UniGif: frame " + frames.Count + ", " + w + "x" + h + ", " + delay + " s");
                delay = 0f;
                transparent = -1;
            }
            frameCount = frames.Count;
            return frames;
        }

        static Color32[] ReadColorTable(byte[] bytes, byte flags, ref int pos)
        {
            if ((flags & 0x80) == 0) return null;
            var table = new Color32[1 << ((flags & 7) + 1)];
            for (int i = 0; i < table.Length; i++, pos += 3) table[i] = new Color32(bytes[pos], bytes[pos + 1], bytes[pos + 2], 255);
            return table;
        }

        static List<byte> ReadSubBlocks(byte[] bytes, ref int pos)
        {
            var data = new List<byte>();
            while (bytes[pos] != 0) {
                int size = bytes[pos];
                for (int i = 1; i <= size; i++) data.Add(bytes[pos + i]);
                pos += size + 1;
            }
            pos++;
            return data;
        }

        /// <summary>The image rows in the order the data gives them (interlaced: every 8th from 0, from 4, every 4th from 2, every 2nd from 1).</summary>
        static int[] RowOrder(int height, bool interlaced)
        {
            var rows = new List<int>();
            if (!interlaced) for (int y = 0; y < height; y++) rows.Add(y);
            else foreach (var pass in new[] { new[] { 0, 8 }, new[] { 4, 8 }, new[] { 2, 4 }, new[] { 1, 2 } }) for (int y = pass[0]; y < height; y += pass[1]) rows.Add(y);
            return rows.ToArray();
        }

        static byte[] DecodeLzw(List<byte> data, int minCodeSize, int pixelCount)
        {
            int clear = 1 << minCodeSize, end = clear + 1, codeSize = minCodeSize + 1, next = clear + 2, previous = -1, first = 0, bit = 0;
            var prefix = new int[4096];
            var suffix = new byte[4096];
            for (int i = 0; i < clear; i++) suffix[i] = (byte)i;
            var output = new List<byte>(pixelCount);
            var stack = new Stack<byte>();
            while (bit + codeSize <= data.Count * 8 && output.Count < pixelCount) {
                int code = 0;
                for (int i = 0; i < codeSize; i++, bit++) code |= (data[bit >> 3] >> (bit & 7) & 1) << i;
                if (code == clear) { codeSize = minCodeSize + 1; next = clear + 2; previous = -1; continue; }
                if (code == end) break;
                if (previous < 0) { output.Add(suffix[code]); previous = first = code; continue; }
                int c = code;
                if (code >= next) { stack.Push((byte)first); c = previous; }
                while (c >= clear) { stack.Push(suffix[c]); c = prefix[c]; }
                first = c;
                stack.Push((byte)c);
                while (stack.Count > 0) output.Add(stack.Pop());
                if (next < 4096) {
                    prefix[next] = previous;
                    suffix[next] = (byte)first;
                    if (++next == 1 << codeSize && codeSize < 12) codeSize++;
                }
                previous = code;
            }
            return output.ToArray();
        }
    }
}
