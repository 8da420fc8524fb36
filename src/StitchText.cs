/*
 * Reads text replacement sheets made of "key: value" lines into a dictionary, using Unquote to
 * turn optionally quoted values into plain strings. A missing file gives an empty map, and a later
 * duplicate key overwrites the earlier one.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Exuvia
{
    internal static class StitchText
    {
        internal static Dictionary<string, string> ParseSheet(string path)
        {
            var map = new Dictionary<string, string>();
            if (!File.Exists(path)) return map;
            foreach (string raw in File.ReadAllLines(path))
            {
                // A line counts as a comment only when '#' is its very first character; blank
                // lines are skipped.
                if (raw.StartsWith("#") || raw.Trim().Length == 0) continue;
                // Splitting at the first colon lets values contain colons: 'menu.title: "A: B"'
                // gives key "menu.title" and value "A: B".
                int c = raw.IndexOf(':');
                if (c < 0) continue;
                string key = raw.Substring(0, c).Trim().TrimStart('\uFEFF');
                if (key.Length > 0) map[key] = Unquote(raw.Substring(c + 1));
            }
            return map;
        }

        internal static string Unquote(string raw)
        {
            string v = raw.Trim();
            int close = v.LastIndexOf('"');
            // A value without proper surrounding quotes loses any quotes at its ends and has \"
            // turned into ".
            if (v.Length == 0 || v[0] != '"' || close <= 0)
                return v.Trim('"').Replace("\\\"", "\"");
            var sb = new System.Text.StringBuilder(close);
            // Between the first and last quote, \\ and \" each collapse to one character, other
            // backslashes are kept, and text after the last quote is dropped: "say \"hi\"" becomes
            // say "hi".
            for (int i = 1; i < close; i++)
            {
                char ch = v[i];
                if (ch == '\\' && i + 1 < close && (v[i + 1] == '\\' || v[i + 1] == '"'))
                    ch = v[++i];
                sb.Append(ch);
            }
            return sb.ToString();
        }
    }
}
