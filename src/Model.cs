/*
 * Models a loaded pack as an ordered list of layers, each with its own sprite, texture, sound and
 * collection maps. ActiveSignature evaluates each layer's condition against a context and returns
 * the Index values of the layers that pass, a compact string callers can compare to spot a change.
 * Effective then merges the sprites of those active layers so that earlier layers win. T2DWanted
 * indexes texture replacement files by full key, by bare name and by leading folder, and Find
 * resolves a game texture and sprite name pair against those indexes.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Newtonsoft.Json.Linq;

namespace Exuvia
{
    internal sealed class StitchLayer
    {
        internal string Name = "";
        internal CondNode When;
        internal string WhenText = "";
        /// <summary>
        /// This is the number ActiveSignature records for the layer, not its position in Layers.
        /// </summary>
        internal int Index;
        internal string Dir;       // папка слоя на диске
        internal int T2DFiles;
        internal readonly Dictionary<string, SpriteFile> Sprites =
            new Dictionary<string, SpriteFile>(StringComparer.OrdinalIgnoreCase);
        internal readonly HashSet<string> Collections =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, T2DFile> T2D =
            new Dictionary<string, T2DFile>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, string> Sounds =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    internal sealed class StitchPack
    {
        internal string Name;
        internal string Author = "";
        internal string Description = "";
        internal string Dir;
        internal bool Enabled;
        internal int SpriteCount;
        internal int T2DFiles;
        internal int SoundFiles;
        internal bool HasText;
        internal bool HasRecolor;
        internal long Bytes;
        internal PackInfo Sheets;
        internal int SheetCount { get { return Sheets == null ? 0 : Sheets.FileCount; } }
        internal int WholeTextures { get { return Sheets == null ? 0 : Sheets.Texture2DCount; } }
        internal int VideoDirs { get { return Sheets == null ? 0 : Sheets.VideoDirs.Count; } }
        internal bool Own;
        internal readonly List<StitchLayer> Layers = new List<StitchLayer>();
        internal readonly Dictionary<string, CondNode> Named =
            new Dictionary<string, CondNode>(StringComparer.OrdinalIgnoreCase); // имена условий — только этого пака
        internal readonly HashSet<string> Collections =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal List<string> Problems = new List<string>();

        // Подпись активных слоёв и их итоговое слияние.
        internal string ActiveSignature(CondCtx ctx, out List<StitchLayer> active)
        {
            active = new List<StitchLayer>();
            var sb = new System.Text.StringBuilder();
            foreach (StitchLayer l in Layers)
            {
                // A layer with no condition is always active.
                if (l.When == null || l.When.Eval(ctx, 0))
                {
                    active.Add(l);
                    // Active layers with Index 0 and 2 give "0,2,"; if no layer is active the
                    // result is "".
                    sb.Append(l.Index).Append(',');
                }
            }
            return sb.ToString();
        }

        internal Dictionary<string, SpriteFile> Effective(List<StitchLayer> active)
        {
            var merged = new Dictionary<string, SpriteFile>(StringComparer.OrdinalIgnoreCase);
            // The loop walks from last to first, so earlier layers overwrite later ones: if layers
            // 0 and 1 both hold "hero", layer 0's file is kept. Keys match case-insensitively.
            for (int li = active.Count - 1; li >= 0; li--)
            {
                foreach (KeyValuePair<string, SpriteFile> kv in active[li].Sprites)
                    merged[kv.Key] = kv.Value;
            }
            return merged;
        }
    }
    internal sealed class T2DWanted
    {
        internal void Add(T2DFile file)
        {
            // A later file with the same key replaces the earlier one. The folder is the text
            // before the first slash, so "atlasA/hero" registers "atlasA".
            ByKey[file.Key] = file;
            int slash = file.Key.IndexOf('/');
            if (slash > 0) Folders.Add(file.Key.Substring(0, slash));
            string prev;
            // The first key seen for a name stays mapped. A second, different key marks the name
            // ambiguous only when both keys contain a slash, so "hero" followed by "atlasA/hero"
            // is not ambiguous.
            if (NameToKey.TryGetValue(file.Name, out prev))
            {
                if (!string.Equals(prev, file.Key, StringComparison.OrdinalIgnoreCase) &&
                    prev.IndexOf('/') >= 0 && file.Key.IndexOf('/') >= 0)
                    Ambiguous.Add(file.Name);
            }
            else NameToKey[file.Name] = file.Key;
        }

        internal int Count { get { return ByKey.Count; } }

        internal T2DFile Find(string textureName, string spriteName)
        {
            if (ByKey.Count == 0) return null;
            bool atlas = T2DNames.IsAtlas(textureName);
            T2DFile f;
            // For atlas textures the folder/sprite key is tried first: a texture cleaned to
            // "Knight" with sprite "idle" looks up "Knight/idle".
            if (atlas && ByKey.TryGetValue(T2DNames.Clean(textureName) + "/" + spriteName, out f))
                return f;
            if (string.IsNullOrEmpty(spriteName)) return null;
            string key;
            // The bare-name lookup is skipped for atlas textures and ambiguous names. The last
            // fallback treats the sprite name itself as a full key.
            if (!atlas && !Ambiguous.Contains(spriteName) && NameToKey.TryGetValue(spriteName, out key)
                && ByKey.TryGetValue(key, out f)) return f;
            return ByKey.TryGetValue(spriteName, out f) ? f : null;
        }

        internal bool Touches(string textureName)
        {
            if (Folders.Count == 0 || string.IsNullOrEmpty(textureName)) return false;
            // Atlas names are cleaned first, so they match a folder named after the bare atlas.
            return Folders.Contains(T2DNames.IsAtlas(textureName) ? T2DNames.Clean(textureName) : textureName);
        }

        internal readonly Dictionary<string, T2DFile> ByKey =
            new Dictionary<string, T2DFile>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, string> NameToKey =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal readonly HashSet<string> Ambiguous =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal readonly HashSet<string> Folders =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}
