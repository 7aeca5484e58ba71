/*
 * Caches parsed JSON spritesheets by TextAsset, so each sheet is deserialised once. Only objects
 * with both "frames" and "meta" keys are cached. UpdateSpriteSheet forces a reparse, Frames parses
 * on first request, and Frame looks up one named frame entry.
 */
using System.Collections.Generic;
using JsonFx.Json;
using UnityEngine;

namespace Garravel
{
    public static class UVMeshSpritesheetPool
    {
        private static Dictionary<TextAsset, Dictionary<string, object>> dict = new Dictionary<TextAsset, Dictionary<string, object>>();


        public static bool UpdateSpriteSheet(TextAsset asset)
        {
            // No asset (a cleared sheet) is no sheet.
            if (asset == null)
            {
                return false;
            }

            // The entry is removed first, so a failed reparse leaves the asset uncached rather
            // than stale.
            if (dict.ContainsKey(asset))
            {
                dict.Remove(asset);
            }



            Dictionary<string, object> _dict = JsonReader.Deserialize(asset.text) as Dictionary<string, object>;

            if (_dict != null)
                if ((_dict.ContainsKey("frames")) &&
                (_dict.ContainsKey("meta")))
            {
                //error checking, make sure it contains what we want
                dict.Add(asset, _dict);
                return true;
            }
            return false;
        }

        public static Dictionary<string, object> Frames(TextAsset asset)
        {
            bool foundMatch = true;
            // A failed parse is not cached, so later calls for that asset parse it again.
            if (!dict.ContainsKey(asset))
            {
                foundMatch = UpdateSpriteSheet(asset);
            }

            return (foundMatch) ? dict[asset] : null;
        }

        public static Dictionary<string, object> Frame(TextAsset asset, string frame)
        {
            Dictionary<string, object> spritesheet = Frames(asset);
            Dictionary<string, object> frames = spritesheet["frames"] as Dictionary<string, object>;
            // Returns null when the frame name is not in the sheet.
            return frames.ContainsKey(frame) ? frames[frame] as Dictionary<string, object> : null;
        }
    }
}
