/*
 * Parses recolour text files into a SceneColors. A SceneColors holds rules that map one RGBA
 * colour to another within a tolerance, split into renderer and particle lists, plus group names
 * and an optional ambient colour. LoadFile reads the file line by line and hands rule lines to
 * TryParseRule, which uses TryParseHex. A rule whose old colour is within 0.002 per channel of an
 * earlier rule replaces it, so later lines win. Lines that do not parse are skipped silently; all
 * colour channels are floats from 0 to 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace Exuvia
{
    internal sealed class ColorRule
    {
        internal readonly float[] Old = new float[4];
        internal readonly float[] New = new float[4];
        internal float Tol = 0.05f;
        internal bool Particle;

        internal bool Matches(float r, float g, float b, float a)
        {
            // Each channel is compared separately and inclusively; the default 0.05 is about 12.75
            // steps out of 255.
            return Math.Abs(r - Old[0]) <= Tol && Math.Abs(g - Old[1]) <= Tol &&
            Math.Abs(b - Old[2]) <= Tol && Math.Abs(a - Old[3]) <= Tol;
        }
    }

    internal sealed class SceneColors
    {
        internal bool Empty { get { return Renderer.Count == 0 && Particle.Count == 0 && Ambient == null; } }

        internal readonly List<ColorRule> Renderer = new List<ColorRule>();
        internal readonly List<ColorRule> Particle = new List<ColorRule>();
        internal readonly List<string> Groups = new List<string>();
        internal float[] Ambient;   // (r,g,b,a) или null
    }

    internal static class StitchRecolor
    {
        internal static bool TryParseHex(string s, float[] c)
        {
            if (string.IsNullOrEmpty(s)) return false;
            if (s[0] == '#') s = s.Substring(1);
            // The '#' is optional. Six digits get alpha FF appended: "FF8000" becomes n =
            // 0xFF8000FF, which gives (1, 0.502, 0, 1).
            if (s.Length != 6 && s.Length != 8) return false;
            uint n;
            if (!uint.TryParse(s, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out n)) return false;
            if (s.Length == 6) n = (n << 8) | 0xFF;
            c[0] = ((n >> 24) & 0xFF) / 255f;
            c[1] = ((n >> 16) & 0xFF) / 255f;
            c[2] = ((n >> 8) & 0xFF) / 255f;
            c[3] = (n & 0xFF) / 255f;
            return true;
        }

        /// <summary>
        /// Expected form is "[particle:] OLD -&gt; NEW [tolerance]", for example "particle: #FF0000
        /// -&gt; #00FF00 0.1".
        /// </summary>
        internal static bool TryParseRule(string line, out ColorRule rule)
        {
            rule = null;
            line = line.Trim();
            bool particle = false;
            if (line.StartsWith("particle:", StringComparison.OrdinalIgnoreCase))
            {
                particle = true;
                line = line.Substring(9).Trim();
            }
            int arrow = line.IndexOf("->", StringComparison.Ordinal);
            if (arrow < 0) return false;
            string oldPart = line.Substring(0, arrow).Trim();
            string newPart = line.Substring(arrow + 2).Trim();
            ColorRule r = new ColorRule { Particle = particle };
            // The first space after the arrow starts the tolerance, which is clamped to 0.001–0.5,
            // so "0.9" becomes 0.5. If the tolerance does not parse, the default 0.05 is kept and
            // the text after the space is still dropped.
            int sp = newPart.IndexOf(' ');
            if (sp > 0)
            {
                float tol;
                if (float.TryParse(newPart.Substring(sp + 1).Trim(),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out tol))
                    r.Tol = Math.Max(0.001f, Math.Min(0.5f, tol));
                newPart = newPart.Substring(0, sp).Trim();
            }
            if (!TryParseHex(oldPart, r.Old) || !TryParseHex(newPart, r.New)) return false;
            rule = r;
            return true;
        }

        internal static void LoadFile(string file, SceneColors into)
        {
            if (!File.Exists(file)) return;
            foreach (string raw in File.ReadAllLines(file))
            {
                // A leading U+FEFF is removed so it cannot block the prefix checks below.
                string line = raw.Trim().TrimStart('\uFEFF');
                if (line.Length == 0) continue;
                if (line.StartsWith("group:", StringComparison.OrdinalIgnoreCase))
                {
                    string g = line.Substring(6).Trim();
                    // Duplicate group names are skipped using an exact, case-sensitive comparison.
                    if (g.Length > 0 && !into.Groups.Contains(g)) into.Groups.Add(g);
                }
                else if (line.StartsWith("ambient:", StringComparison.OrdinalIgnoreCase))
                {
                    float[] c = new float[4];
                    // The last valid ambient line wins; an invalid one leaves any earlier value in
                    // place.
                    if (TryParseHex(line.Substring(8).Trim(), c)) into.Ambient = c;
                }
                else
                {
                    ColorRule r;
                    if (!TryParseRule(line, out r)) continue;
                    var list = r.Particle ? into.Particle : into.Renderer;
                    int existing = -1;
                    for (int i = 0; i < list.Count; i++)
                        if (Close(list[i].Old, r.Old)) { existing = i; break; }
                    if (existing >= 0) list[existing] = r; else list.Add(r);
                }
            }
        }

        private static bool Close(float[] a, float[] b)
        {
            // 0.002 is less than one hex step (1/255 ≈ 0.0039), so colours that differ by a single
            // step count as different rules.
            for (int k = 0; k < 4; k++) if (Math.Abs(a[k] - b[k]) > 0.002f) return false;
            return true;
        }
    }
}
