/*
 * Holds project-wide font and emoji settings as a ScriptableObject loaded from Resources. It keeps
 * the font entries, platform emoji textures, emoji text data and the emoji shader. GetEntry falls
 * back to a built-in Arial entry when the list is empty or the index is past its end.
 */
namespace Quaravel.Localisation
{
    using System.Collections.Generic;
    using UnityEngine;
    using System;

    public class DynamicFontSettings : ScriptableObject
    {
        private static DynamicFontSettings _instance = null;

        public static DynamicFontSettings Instance
        {
            get
            {
                if (_instance != null)
                {
                    return _instance;
                }

                // Returns null when the asset is missing, and loading is tried again on the next
                // access.
                _instance = Resources.Load("Quaravel/DefaultDynamicFontSettings", typeof(DynamicFontSettings)) as DynamicFontSettings;
                return _instance;
            }
        }

        public List<Entry> Entries = new List<Entry>();

        public Texture2D AndroidEmojiTexture;

        public Texture2D IOSEmojiTexture;

        public TextAsset EmojiTextData;

        [SerializeField]
        private Shader _emojiShader;

        /// <summary>
        /// Static, so the fallback Arial entry is built once and shared by every settings asset.
        /// </summary>
        private static Entry _builtInArialFont;

        public Shader EmojiShader
        {
            get
            {
                if (_emojiShader == null)
                {
                    // Loaded from Resources only when nothing was assigned.
                    _emojiShader = Resources.Load("emoji_shader", typeof(Shader)) as Shader;
                }

                return _emojiShader;
            }

            set
            {
                _emojiShader = value;
            }
        }

        public Entry GetEntry(int pEntryIndex)
        {
            // An index equal to Count falls back silently, and a larger one also logs an error; a
            // negative index goes on to the list indexer and throws.
            if (Entries.Count == 0 || pEntryIndex >= Entries.Count)
            {
                if (pEntryIndex > Entries.Count)
                {
                    Debug.LogError("Could not find font with index:" + pEntryIndex + ". Using Built in arial instead");
                }

                if (_builtInArialFont == null)
                {
                    _builtInArialFont = new Entry();
                    _builtInArialFont.Font = Resources.GetBuiltinResource(typeof(Font), "Arial.ttf") as Font;
                    _builtInArialFont.Name = "Arial - Built In";
                }

                return _builtInArialFont;
            }

            return Entries[pEntryIndex];
        }

        [Serializable]
        public class Entry
        {
            public string Name;

            public Font Font;

            public FilterMode FilterMode;
        }
    }
}
