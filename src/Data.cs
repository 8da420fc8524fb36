/*
 * Holds per-file records for replacement images, plus the naming rules for texture files.
 * SpriteFile reads its PNG dimensions lazily, once, through PngSizes, using the path, length and
 * timestamp. T2DNames strips atlas markers from game texture names and reads size tags off file
 * stems, returning the same stem, scale and enforced trio that T2DFile stores.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace Exuvia
{
    internal sealed class SpriteFile
    {
        internal string Path;
        internal string Name;
        internal char Anchor;
        internal long Len, Ticks;
        internal string Collection = "";
        internal string Atlas = "";
        /// <summary>
        /// -1 means no pivot; HasPivot needs both values to be non-negative, so a pivot of (0,0)
        /// counts as set.
        /// </summary>
        internal int PivotX = -1, PivotY = -1;
        private int width, height;
        private bool sized;

        internal bool HasPivot { get { return PivotX >= 0 && PivotY >= 0; } }
        internal int Width { get { Size(); return width; } }
        internal int Height { get { Size(); return height; } }
        internal bool Readable { get { Size(); return width > 0 && height > 0; } }

        private void Size()
        {
            if (sized) return;
            // The flag is set before the lookup so a failed read is not retried; width and height
            // then stay 0 and Readable is false.
            sized = true;
            if (!PngSizes.Get(Path, Len, Ticks, out width, out height)) { width = 0; height = 0; }
        }
    }

    internal sealed class T2DFile
    {
        internal string Path;
        internal string Key;
        internal string Name;       // стем без тегов размера
        internal float Scale = 1f;
        internal bool Enforced;
        internal long Len, Ticks;
    }

    internal static class T2DNames
    {
        internal static bool IsAtlas(string textureName)
        {
            return textureName != null &&
                (textureName.Contains("-BC7-") || textureName.Contains("DXT5|BC3-"));
        }

        internal static string Clean(string textureName)
        {
            if (textureName == null) return "";
            string marker = null;
            if (textureName.Contains("-BC7-")) marker = "-BC7-";
            else if (textureName.Contains("DXT5|BC3-")) marker = "DXT5|BC3-";
            else if (textureName.Contains("DXT5_BC3-")) marker = "DXT5_BC3-";
            if (marker == null) return textureName;
            // Example: "x-BC7-Knight-abc123" gives rest "Knight-abc123", and cutting at the last
            // dash returns "Knight". If there is no dash, or it is the first character, rest is
            // returned whole.
            string rest = textureName.Substring(
                textureName.IndexOf(marker, StringComparison.Ordinal) + marker.Length);
            int dash = rest.LastIndexOf('-');
            return dash <= 0 ? rest : rest.Substring(0, dash);
        }

        // «@e» в конце — размер обязателен; «@s<число>» — масштаб (0.1…10)
        internal static string ParseSizeTags(string stem, out float scale, out bool enforced)
        {
            scale = 1f;
            enforced = false;
            if (string.IsNullOrEmpty(stem)) return stem;
            // The length check leaves a bare "@e" stem alone. "@e" is tested first and ends
            // parsing, so "hero@s2@e" returns "hero@s2" with scale 1 and enforced set.
            if (stem.Length > 2 && stem.EndsWith("@e", StringComparison.OrdinalIgnoreCase))
            {
                enforced = true;
                return stem.Substring(0, stem.Length - 2);
            }
            int at = stem.LastIndexOf("@s", StringComparison.OrdinalIgnoreCase);
            if (at <= 0 || at + 2 >= stem.Length) return stem;
            float value;
            if (!float.TryParse(stem.Substring(at + 2), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value) || value <= 0f)
                return stem;
            scale = Math.Max(0.1f, Math.Min(10f, value));
            enforced = true;
            return stem.Substring(0, at);
        }
    }
}
