/*
 * Collects the sprite files wanted for a collection and reduces them, through Seal, to a
 * signature. The signature is the file count plus a 64-bit FNV-1a-style hash over each key, path,
 * length and timestamp. Keys are sorted ordinally first, so dictionary order does not affect the
 * result. A change to any file's size or write time changes the signature. Signature stays ""
 * until Seal is called after Files is filled.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Exuvia
{
    internal sealed class Wanted
    {
        internal readonly Dictionary<string, SpriteFile> Files =
            new Dictionary<string, SpriteFile>();
        internal string Signature = "";
        internal string Collection;

        internal void Seal()
        {
            var keys = new List<string>(Files.Keys);
            keys.Sort(StringComparer.Ordinal);
            ulong h = 1469598103934665603ul;
            foreach (string k in keys)
            {
                SpriteFile f = Files[k];
                h = Mix(h, k);
                h = Mix(h, f.Path);
                // Length and ticks are folded in as whole 64-bit values, while strings are folded
                // one UTF-16 char at a time.
                h = (h ^ (ulong)f.Len) * 1099511628211ul;
                h = (h ^ (ulong)f.Ticks) * 1099511628211ul;
            }
            // The result looks like "3:" followed by the hash in lower-case hex; an empty set
            // gives "0:" plus the starting value.
            Signature = keys.Count + ":" + h.ToString("x");
        }

        private static ulong Mix(ulong h, string s)
        {
            for (int i = 0; i < s.Length; i++) h = (h ^ s[i]) * 1099511628211ul;
            return h;
        }
    }
}
