/*
 * Stand-in for the game's localisation (TeamCherry.Localization): the static class Language looks
 * up the text of a key in a named sheet. The texts are kept in a dictionary that a host fills with
 * Set; a key that is missing from its sheet gives "#!#" + key + "#!#", the game's marker for a
 * missing text.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TeamCherry.Localization
{
    public static class Language
    {
        /// <summary>Sheet title to key to text; sheet titles and keys are compared exactly.</summary>
        static readonly Dictionary<string, Dictionary<string, string>> sheets = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>Sets the game's own text of a key in a sheet (the host's part, not the game's API).</summary>
        public static void Set(string sheetTitle, string key, string text)
        {
            if (!sheets.TryGetValue(sheetTitle, out var keys)) sheets[sheetTitle] = keys = new Dictionary<string, string>();
            keys[key] = text;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Get(string key, string sheetTitle)
        {
            if (key != null && sheetTitle != null && sheets.TryGetValue(sheetTitle, out var keys) && keys.TryGetValue(key, out var text))
                return text;
            return "#!#" + key + "#!#";
        }
    }
}
