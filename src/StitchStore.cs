/*
 * Finds replacement packs under three roots and turns the enabled ones into per-context
 * replacement sets. The roots are the game's Packs folder, the plugins tree and the skins folder.
 * Scan runs Load on each folder it finds, gives duplicate names a numbered suffix, and marks each
 * pack enabled if its final name is in the saved set. It then swaps Packs and hands the sheet data
 * of enabled packs to PackStore. SetEnabled and DisableAll change that set, bump Version, push the
 * sheets again and write StateFile. The Build methods and State set ctx.Named to each enabled
 * pack's conditions in turn to pick its active layers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Exuvia
{
    internal static class StitchStore
    {
        /// <summary>
        /// Scan fills this sorted by Name and replaces the whole list at once, so readers never see
        /// a half-built scan.
        /// </summary>
        internal static readonly List<StitchPack> Packs = new List<StitchPack>();
        /// <summary>
        /// Incremented by Scan, SetEnabled and DisableAll, and written first in State, so any
        /// change to the pack list or to enabling changes the State string.
        /// </summary>
        internal static int Version;
        /// <summary>
        /// When GameRoot, PluginsRoot or SkinsRoot is an empty string, that source is skipped.
        /// </summary>
        internal static string GameRoot = "";
        internal static string PluginsRoot = "";
        internal static string SkinsRoot = "";
        /// <summary>
        /// Empty means the enabled set is never read or written and lives only in memory.
        /// </summary>
        internal static string StateFile = "";
        internal static Action<string> LogSink = s => { };

        /// <summary>
        /// Names of enabled packs, compared case-insensitively against a pack's Name after any
        /// duplicate suffix is added.
        /// </summary>
        private static HashSet<string> enabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set before the file is read, so a failed read is not retried and later scans keep the
        /// in-memory set.
        /// </summary>
        private static bool stateLoaded;

        /// <summary>
        /// Searched as a marker folder only under the skins root, skipped when searching plugins,
        /// and the folder name that sets StitchPack.Own.
        /// </summary>
        internal const string OwnMarker = "Exuvia";

        /// <summary>
        /// Joins the three parts and lowercases them, so Key("UI","Main","Icon") gives
        /// "ui|main|icon"; ScanLayer keys Sprites with it.
        /// </summary>
        internal static string Key(string collection, string atlas, string sprite)
        {
            return (collection + "|" + atlas + "|" + sprite).ToLowerInvariant();
        }

        internal static int EnabledCount
        {
            get
            {
                int n = 0;
                foreach (StitchPack p in Packs) if (p.Enabled) n++;
                return n;
            }
        }

        /// <summary>
        /// Returns a new list in Packs order each call.
        /// </summary>
        internal static List<StitchPack> EnabledPacks()
        {
            List<StitchPack> list = new List<StitchPack>();
            foreach (StitchPack p in Packs) if (p.Enabled) list.Add(p);
            return list;
        }

        /// <summary>
        /// Loads saved state on the first call only, collects packs from every root and ends with
        /// Packs, Version and PackStore all updated.
        /// </summary>
        internal static void Scan()
        {
            LoadState();
            List<StitchPack> found = new List<StitchPack>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // Each publisher folder under GameRoot/Packs is checked for Stitchwork and
                // Patchwork subfolders.
                if (GameRoot.Length>0)
                {
                    string packs = Path.Combine(GameRoot, "Packs");
                    if (Directory.Exists(packs))
                    {
                        foreach (string publisher in SafeDirs(packs))
                        {
                            foreach (string marker in new[]{"Stitchwork","Patchwork"})
                                TryAdd(Path.Combine(publisher,marker), found, seen);
                        }
                    }
                }

                if (PluginsRoot.Length>0 && Directory.Exists(PluginsRoot))
                    FindMarkers(PluginsRoot, 0, found, seen);

                if (SkinsRoot.Length>0 && Directory.Exists(SkinsRoot))
                    foreach (string skin in SafeDirs(SkinsRoot))
                    {
                        // Skin folders whose name starts with an underscore are ignored.
                        if (Path.GetFileName(skin).StartsWith("_")) continue;
                        foreach (string marker in new[]{OwnMarker,"Stitchwork","Patchwork"})
                            TryAdd(Path.Combine(skin,marker), found, seen);
                    }
            }
            catch (Exception e)
            {
                // SafeDirs and TryAdd catch their own errors, so this covers other failures; packs
                // found before the error are still sorted and published.
                LogSink("не удалось просмотреть папки Stitchwork-паков: " + e.Message);
            }

            // Sorting before numbering decides which equal-named pack gets a suffix; List.Sort is
            // not stable, so among equal names the order is not fixed.
            found.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

            Dictionary<string, int> nameCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (StitchPack p in found)
            {
                int prev;
                nameCount.TryGetValue(p.Name, out prev);
                nameCount[p.Name] = prev + 1;
                // Three packs named "Moss" become "Moss", "Moss (2)" and "Moss (3)", and each is
                // enabled or not by that final name.
                if (prev > 0) p.Name = p.Name + " (" + (prev + 1) + ")";
                p.Enabled = enabled.Contains(p.Name);
            }

            Packs.Clear();
            Packs.AddRange(found);
            Version++;
            PushSheets();
        }

        /// <summary>
        /// Collects path, length and timestamp of every sprite and T2D file in enabled packs for
        /// PngSizes.Warm; disabled packs are left out.
        /// </summary>
        private static void WarmSizes()
        {
            List<FileRec> recs = new List<FileRec>();
            foreach (StitchPack p in Packs)
            {
                if (!p.Enabled) continue;
                foreach (StitchLayer layer in p.Layers)
                {
                    foreach (SpriteFile f in layer.Sprites.Values)
                        recs.Add(new FileRec { Path = f.Path, Len = f.Len, Ticks = f.Ticks });
                    foreach (T2DFile f in layer.T2D.Values)
                        recs.Add(new FileRec { Path = f.Path, Len = f.Len, Ticks = f.Ticks });
                }
            }
            PngSizes.Warm(recs);
        }

        /// <summary>
        /// Runs after every change to enabling, so PackStore only ever holds sheet info from
        /// enabled packs, in Packs order.
        /// </summary>
        private static void PushSheets()
        {
            WarmSizes();
            List<PackInfo> list = new List<PackInfo>();
            foreach (StitchPack p in Packs)
                if (p.Enabled && p.Sheets != null) list.Add(p.Sheets);
            PackStore.SetLinked(list);
        }

        /// <summary>
        /// Starts at depth 0 for the children of PluginsRoot and stops past depth 4, so marker
        /// folders up to five levels down are found. It does not descend into a marker folder or
        /// into folders named by OwnMarker or Wardrobe.
        /// </summary>
        private static void FindMarkers(string dir, int depth, List<StitchPack> found, HashSet<string> seen)
        {
            if (depth > 4) return;
            foreach (string child in SafeDirs(dir))
            {
                string name = Path.GetFileName(child);
                if (string.Equals(name,OwnMarker,StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(name,"Wardrobe",StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(name,"Stitchwork",StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name,"Patchwork",StringComparison.OrdinalIgnoreCase))
                {
                    TryAdd(child, found, seen);
                    continue;
                }
                FindMarkers(child, depth + 1, found, seen);
            }
        }

        /// <summary>
        /// Any error, such as a missing or unreadable folder, gives an empty list instead of an
        /// exception.
        /// </summary>
        private static IEnumerable<string> SafeDirs(string dir)
        {
            try { return Directory.GetDirectories(dir); }
            catch (Exception) { return new string[0]; }
        }

        /// <summary>
        /// Full paths are recorded before loading, so a folder reached from two roots loads once
        /// and a failing folder is tried once; a load error is logged and the pack skipped.
        /// </summary>
        private static void TryAdd(string dir, List<StitchPack> found, HashSet<string> seen)
        {
            if (!Directory.Exists(dir)) return;
            string full = Path.GetFullPath(dir);
            if (!seen.Add(full)) return;
            try
            {
                StitchPack pack = Load(full);
                if (pack != null) found.Add(pack);
            }
            catch (Exception e)
            {
                LogSink("пак " + full + " не прочитан: " + e.Message);
            }
        }

        /// <summary>
        /// Returns null unless the folder has Sprites, Sets or Spritesheets and ends up with at
        /// least one sprite, T2D file, sheet or whole texture. A pack with only sounds, recolour or
        /// text is dropped.
        /// </summary>
        internal static StitchPack Load(string dir)
        {
            bool any = Directory.Exists(Path.Combine(dir, "Sprites"))
                || Directory.Exists(Path.Combine(dir, "Sets"))
                || Directory.Exists(Path.Combine(dir, "Spritesheets"));
            if (!any) return null;

            StitchPack pack = new StitchPack();
            pack.Dir = dir;
            pack.Own = string.Equals(Path.GetFileName(dir), OwnMarker, StringComparison.OrdinalIgnoreCase);
            // The default name is the parent folder, so ".../Packs/Moss/Stitchwork" is named
            // "Moss"; a non-empty "name" in pack.json overrides it.
            string owner = Path.GetFileName(Path.GetDirectoryName(dir));
            pack.Name = (owner != null && owner.Length>0) ? owner : Path.GetFileName(dir);

            JObject json = ReadJson(Path.Combine(dir, "pack.json"), pack);
            if (json != null)
            {
                string name = Str(json, "name");
                if (name.Length>0) pack.Name = name;
                pack.Author = Str(json, "author");
                pack.Description = Str(json, "description");
            }

            // Set entries from conditions.json in file order; each is an object with "name" and
            // optional "when", or a bare string name.
            List<KeyValuePair<string, JToken>> setNames = new List<KeyValuePair<string, JToken>>();
            JObject conds = ReadJson(Path.Combine(dir, "conditions.json"), pack);
            if (conds != null)
            {
                JObject named = conds["conditions"] as JObject;
                if (named != null)
                    foreach (JProperty p in named.Properties())
                        pack.Named[p.Name] = Cond.Parse(p.Value);

                JArray sets = conds["sets"] as JArray;
                if (sets != null)
                    foreach (JToken t in sets)
                    {
                        JObject o = t as JObject;
                        // Entries that are neither, or have an empty name, are skipped.
                        string n = o != null ? Str(o, "name") : (t.Type == JTokenType.String ? (string)t : "");
                        if (n.Length == 0) continue;
                        setNames.Add(new KeyValuePair<string, JToken>(n, o != null ? o["when"] : null));
                    }
            }

            HashSet<string> layerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string setsDir = Path.Combine(dir, "Sets");
            foreach (KeyValuePair<string, JToken> entry in setNames)
            {
                // If a set name repeats, the first entry is kept.
                if (!layerNames.Add(entry.Key)) continue;
                StitchLayer layer = NewLayer(entry.Key, Path.Combine(setsDir, entry.Key));
                // A set with no "when" is linked to a named condition of the same name if one
                // exists; otherwise its When is left unset.
                if (entry.Value == null)
                {
                    if (pack.Named.ContainsKey(entry.Key))
                    {
                        layer.When = new CondNamed { Name = entry.Key };
                        layer.WhenText = entry.Key;
                    }
                }
                else
                {
                    layer.When = Cond.Parse(entry.Value);
                    // String conditions keep their text as WhenText, other kinds get a generic
                    // label.
                    layer.WhenText = entry.Value.Type == JTokenType.String ? (string)entry.Value : "условие";
                }
                pack.Layers.Add(layer);
            }
            // Sets subfolders not listed in conditions.json are added after the listed ones in
            // sorted order. Each is tied to the named condition with its folder name, which
            // evaluates false and is logged in ctx.Unknown if no such condition exists.
            if (Directory.Exists(setsDir))
            {
                List<string> subs = new List<string>(SafeDirs(setsDir));
                subs.Sort(StringComparer.OrdinalIgnoreCase);
                foreach (string sub in subs)
                {
                    string segment = Path.GetFileName(sub);
                    if (!layerNames.Add(segment)) continue;
                    StitchLayer layer = NewLayer(segment, sub);
                    layer.When = new CondNamed { Name = segment };
                    layer.WhenText = segment;
                    pack.Layers.Add(layer);
                }
            }

            // The base layer, with an empty name and the pack root as its folder, always goes last
            // and gets no condition.
            pack.Layers.Add(NewLayer("", dir));

            for (int i = 0; i < pack.Layers.Count; i++)
            {
                StitchLayer layer = pack.Layers[i];
                // Index is the layer's position: listed sets, then unlisted sets, then the base
                // layer.
                layer.Index = i;
                ScanLayer(layer, pack);
                foreach (string c in layer.Collections) pack.Collections.Add(c);
                pack.SpriteCount += layer.Sprites.Count;
                pack.T2DFiles += layer.T2DFiles;
            }

            CountExtras(pack, dir);

            // A sheet read failure is recorded in Problems and the pack is still kept.
            try { pack.Sheets = PackStore.ReadSheets(dir, pack.Name); }
            catch (Exception e) { pack.Problems.Add("Spritesheets: " + e.Message); }
            if (pack.Sheets != null)
            {
                foreach (string c in pack.Sheets.Files.Keys) pack.Collections.Add(c);
                pack.Bytes += pack.Sheets.Bytes;
            }

            if (pack.SpriteCount==0 && pack.T2DFiles==0 && pack.SheetCount==0 && pack.WholeTextures==0)
                return null;
            return pack;
        }

        private static StitchLayer NewLayer(string name, string dir)
        {
            StitchLayer l = new StitchLayer();
            l.Name = name;
            l.Dir = dir;
            return l;
        }

        private static void ScanLayer(StitchLayer layer, StitchPack pack)
        {
            string sprites = Path.Combine(layer.Dir, "Sprites");
            if (!Directory.Exists(sprites)) return;

            foreach (string coll in SafeDirs(sprites))
            {
                string collName = Path.GetFileName(coll);
                if (string.Equals(collName, "T2D", StringComparison.OrdinalIgnoreCase))
                {
                    ScanT2D(coll, layer, pack);
                    continue;
                }
                foreach (string atlasDir in SafeDirs(coll))
                {
                    string atlas = Path.GetFileName(atlasDir);
                    foreach (FileRec fr in FileLister.List(atlasDir, ".png"))
                    {
                        SpriteFile sf = NewSprite(fr.Path, fr.Len, fr.Ticks);
                        sf.Collection = collName;
                        sf.Atlas = atlas;
                        string key = Key(collName, atlas, sf.Name);
                        layer.Sprites[key] = sf;
                        layer.Collections.Add(collName);
                        pack.Bytes += sf.Len;
                    }
                }
            }
        }

        /// <summary>
        /// Sorted subfolders are read first, each as an atlas except _standalone, which has none;
        /// loose files in the root come last. Because the first key wins, subfolder files beat root
        /// files with the same key.
        /// </summary>
        private static void ScanT2D(string root, StitchLayer layer, StitchPack pack)
        {
            List<string> subs = new List<string>(SafeDirs(root));
            subs.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (string sub in subs)
            {
                string name = Path.GetFileName(sub);
                bool standalone = string.Equals(name, "_standalone", StringComparison.OrdinalIgnoreCase);
                AddT2DFiles(sub, standalone ? null : name, layer, pack);
            }
            AddT2DFiles(root, null, layer, pack);
        }

        private static void AddT2DFiles(string dir, string atlas, StitchLayer layer, StitchPack pack)
        {
            List<FileRec> files = FileLister.List(dir, ".png");
            files.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Path, b.Path));
            foreach (FileRec fr in files)
            {
                T2DFile f = new T2DFile();
                f.Path = fr.Path;
                string stem = Path.GetFileNameWithoutExtension(fr.Path);
                f.Name = T2DNames.ParseSizeTags(stem, out f.Scale, out f.Enforced);
                // Files whose stem leaves no name after size tags are skipped.
                if (string.IsNullOrEmpty(f.Name)) continue;
                // Keys are "Atlas/Name", or just Name for _standalone and root files.
                f.Key = atlas!=null ? atlas + "/" + f.Name : f.Name;
                f.Len = fr.Len;
                f.Ticks = fr.Ticks;
                if (layer.T2D.ContainsKey(f.Key)) continue;
                layer.T2D[f.Key] = f;
                layer.T2DFiles++;
                pack.Bytes += f.Len;
            }
        }

        /// <summary>
        /// Counts matching files in all subfolders, or returns 0 on any error.
        /// </summary>
        private static int CountFiles(string dir, string pattern)
        {
            try { return Directory.GetFiles(dir, pattern, SearchOption.AllDirectories).Length; }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// For each layer, maps sound clip names to files and sets the recolour and text flags.
        /// Clips are keyed by file name without extension. Files are sorted by full path, so of two
        /// same-named clips in one layer the path that sorts first wins.
        /// </summary>
        private static void CountExtras(StitchPack pack, string dir)
        {
            foreach (StitchLayer layer in pack.Layers)
            {
                string sounds = Path.Combine(layer.Dir, "Sounds");
                if (Directory.Exists(sounds))
                {
                    string[] all;
                    try { all = Directory.GetFiles(sounds, "*.*", SearchOption.AllDirectories); }
                    catch (Exception) { all = new string[0]; }
                    Array.Sort(all, StringComparer.OrdinalIgnoreCase);
                    foreach (string file in all)
                    {
                        string ext = Path.GetExtension(file).ToLowerInvariant();
                        // Only these audio extensions are taken, in any letter case.
                        if (ext != ".wav" && ext != ".ogg" && ext != ".mp3" && ext != ".aiff" && ext != ".aif")
                            continue;
                        string clip = Path.GetFileNameWithoutExtension(file);
                        if (layer.Sounds.ContainsKey(clip)) continue;
                        layer.Sounds[clip] = file;
                        pack.SoundFiles++;
                    }
                }
                if (Directory.Exists(Path.Combine(layer.Dir, "Recolor"))
                    || Directory.Exists(Path.Combine(layer.Dir, "Recolour")))
                    pack.HasRecolor = true;
                if (Directory.Exists(Path.Combine(layer.Dir, "Text")))
                    pack.HasText = true;
            }
            // Text directly in the pack root also counts.
            if (Directory.Exists(Path.Combine(dir, "Text"))) pack.HasText = true;
        }

        internal static SpriteFile NewSprite(string path, long len, long ticks)
        {
            SpriteFile f = new SpriteFile();
            f.Path = path;
            f.Len = len;
            f.Ticks = ticks;
            ParseName(Path.GetFileNameWithoutExtension(path), f);
            return f;
        }

        /// <summary>
        /// Returns null if the file can't be stat'ed or the parsed sprite is not Readable.
        /// </summary>
        internal static SpriteFile ReadSprite(string path)
        {
            long len, ticks;
            if (!FileLister.Stat(path, out len, out ticks)) return null;
            SpriteFile f = NewSprite(path, len, ticks);
            if (!f.Readable) return null;
            return f;
        }

        /// <summary>
        /// Reads an optional tag after the last '@'. "Icon@t" gives Name "Icon" and Anchor 't'.
        /// "Icon@p12_30" gives pivot (12,30). Anything else leaves the whole stem as Name with no
        /// anchor and pivot (-1,-1).
        /// </summary>
        internal static void ParseName(string stem, SpriteFile file)
        {
            file.Name = stem;
            file.Anchor = '\0';
            file.PivotX = file.PivotY = -1;
            int at = stem.LastIndexOf('@');
            // No tag when '@' is first, last or absent, so "@t" and "Icon@" stay whole.
            if (at<=0 || at==stem.Length-1) return;
            string tag = stem.Substring(at+1);
            if (tag.Length==1 && "tblrc".IndexOf(char.ToLowerInvariant(tag[0]))>=0)
            {
                file.Name = stem.Substring(0, at);
                file.Anchor = char.ToLowerInvariant(tag[0]);
                return;
            }
            // A pivot tag needs at least "p1_2"; u>1 demands a digit before the underscore, and
            // negative numbers leave the stem whole.
            if (tag.Length>3 && (tag[0]=='p' || tag[0]=='P'))
            {
                int u = tag.IndexOf('_');
                int x, y;
                if (u>1 && int.TryParse(tag.Substring(1,u-1), out x)
                    && int.TryParse(tag.Substring(u+1), out y) && x>=0 && y>=0)
                {
                    file.Name = stem.Substring(0, at);
                    file.PivotX = x;
                    file.PivotY = y;
                }
            }
        }

        /// <summary>
        /// A missing file gives null with no problem recorded. A leading BOM is removed before
        /// parsing. Parse errors, or a top level that is not an object, are added to Problems under
        /// the file name.
        /// </summary>
        private static JObject ReadJson(string path, StitchPack pack)
        {
            if (!File.Exists(path)) return null;
            try
            {
                string text = File.ReadAllText(path);
                if (text.Length>0 && text[0]=='\uFEFF') text = text.Substring(1);
                return JObject.Parse(text);
            }
            catch (Exception e)
            {
                pack.Problems.Add(Path.GetFileName(path) + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// A missing or non-string value gives an empty string.
        /// </summary>
        private static string Str(JObject json, string key)
        {
            JToken t = json[key];
            return t != null && t.Type == JTokenType.String ? (string)t : "";
        }

        /// <summary>
        /// Reads one pack name per line, trimmed, skipping blank lines.
        /// </summary>
        private static void LoadState()
        {
            if (stateLoaded) return;
            stateLoaded = true;
            enabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (StateFile.Length==0 || !File.Exists(StateFile)) return;
                foreach (string line in File.ReadAllLines(StateFile))
                {
                    string n = line.Trim();
                    if (n.Length>0) enabled.Add(n);
                }
            }
            catch (Exception e)
            {
                LogSink("не прочитан список включённых Stitchwork-паков: " + e.Message);
            }
        }

        /// <summary>
        /// Writes the enabled names sorted, one per line, creating the folder if needed. It returns
        /// null on success or when StateFile is empty, otherwise the error message.
        /// </summary>
        private static string SaveState()
        {
            try
            {
                if (StateFile.Length==0) return null;
                string dir = Path.GetDirectoryName(StateFile);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                List<string> list = new List<string>(enabled);
                list.Sort(StringComparer.OrdinalIgnoreCase);
                File.WriteAllLines(StateFile, list.ToArray());
                return null;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Changes only the named pack and the set; if saving fails, the change stays in memory and
        /// the error text is returned.
        /// </summary>
        internal static string SetEnabled(StitchPack pack, bool on)
        {
            LoadState();
            if (on) enabled.Add(pack.Name);
            else enabled.Remove(pack.Name);
            pack.Enabled = on;
            Version++;
            PushSheets();
            return SaveState();
        }

        /// <summary>
        /// Clears every saved name, including names of packs not found by the last scan.
        /// </summary>
        internal static string DisableAll()
        {
            LoadState();
            enabled.Clear();
            foreach (StitchPack p in Packs) p.Enabled = false;
            Version++;
            PushSheets();
            return SaveState();
        }

        /// <summary>
        /// Builds "Version;Name:signature;…" over enabled packs, so two calls give equal strings
        /// only if nothing enabled or active changed. ctx.Named is left at the last enabled pack's
        /// conditions.
        /// </summary>
        internal static string State(CondCtx ctx)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Version).Append(';');
            foreach (StitchPack p in Packs)
            {
                if (!p.Enabled) continue;
                ctx.Named = p.Named;
                List<StitchLayer> active;
                sb.Append(p.Name).Append(':').Append(p.ActiveSignature(ctx, out active)).Append(';');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Groups the effective sprites of each enabled pack by collection, keyed by lowercase
        /// "atlas|name". A later pack in Packs order overwrites an earlier one's file for the same
        /// key. Seal runs once all packs are merged.
        /// </summary>
        internal static Dictionary<string, Wanted> BuildWanted(CondCtx ctx)
        {
            Dictionary<string, Wanted> wanted = new Dictionary<string, Wanted>(StringComparer.OrdinalIgnoreCase);
            foreach (StitchPack p in Packs)
            {
                if (!p.Enabled) continue;
                ctx.Named = p.Named;
                List<StitchLayer> active;
                p.ActiveSignature(ctx, out active);
                Dictionary<string, SpriteFile> eff = p.Effective(active);
                foreach (KeyValuePair<string, SpriteFile> kv in eff)
                {
                    SpriteFile f = kv.Value;
                    Wanted w;
                    if (!wanted.TryGetValue(f.Collection, out w))
                    {
                        w = new Wanted();
                        w.Collection = f.Collection;
                        wanted[f.Collection] = w;
                    }
                    w.Files[(f.Atlas + "|" + f.Name).ToLowerInvariant()] = f;
                }
            }
            foreach (Wanted w in wanted.Values) w.Seal();
            return wanted;
        }

        internal static T2DWanted BuildWantedT2D(CondCtx ctx)
        {
            T2DWanted wt = new T2DWanted();
            // Layers are added in bottom-up order; how conflicts resolve is decided by
            // T2DWanted.Add.
            foreach (StitchLayer layer in ActiveLayersBottomUp(ctx))
                foreach (T2DFile f in layer.T2D.Values)
                    wt.Add(f);
            return wt;
        }

        /// <summary>
        /// Later layers overwrite earlier ones, so a clip comes from the latest pack in Packs
        /// order, and within it from its first active layer.
        /// </summary>
        internal static Dictionary<string, string> BuildWantedSounds(CondCtx ctx)
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (StitchLayer layer in ActiveLayersBottomUp(ctx))
                foreach (KeyValuePair<string, string> kv in layer.Sounds)
                    map[kv.Key] = kv.Value;
            return map;
        }

        /// <summary>
        /// An empty scene gives an empty result; otherwise each active layer's Recolor and Recolour
        /// folders are tried for "&lt;scene&gt;.txt" in bottom-up order.
        /// </summary>
        internal static SceneColors BuildSceneColors(CondCtx ctx, string scene)
        {
            SceneColors colors = new SceneColors();
            if (string.IsNullOrEmpty(scene)) return colors;
            foreach (StitchLayer layer in ActiveLayersBottomUp(ctx))
                foreach (string recolor in new[] { "Recolor", "Recolour" })
                    StitchRecolor.LoadFile(Path.Combine(Path.Combine(layer.Dir, recolor), scene + ".txt"), colors);
            return colors;
        }

        /// <summary>
        /// Lists existing Text folders of active layers in bottom-up order.
        /// </summary>
        internal static List<string> TextDirs(CondCtx ctx)
        {
            List<string> list = new List<string>();
            foreach (StitchLayer layer in ActiveLayersBottomUp(ctx))
            {
                string txt = Path.Combine(layer.Dir, "Text");
                if (Directory.Exists(txt)) list.Add(txt);
            }
            return list;
        }

        /// <summary>
        /// Goes through enabled packs in Packs order and adds each pack's active layers
        /// reversed, so a pack's first active layer comes last for that pack.
        /// </summary>
        internal static List<StitchLayer> ActiveLayersBottomUp(CondCtx ctx)
        {
            List<StitchLayer> bottomUp = new List<StitchLayer>();
            foreach (StitchPack p in Packs)
            {
                if (!p.Enabled) continue;
                ctx.Named = p.Named;
                List<StitchLayer> active;
                p.ActiveSignature(ctx, out active);
                for (int i = active.Count - 1; i >= 0; i--) bottomUp.Add(active[i]);
            }
            return bottomUp;
        }

        /// <summary>
        /// True if the pack has any of the given collections; an empty sequence gives false.
        /// </summary>
        internal static bool Shares(StitchPack pack, IEnumerable<string> collections)
        {
            foreach (string c in collections)
                if (pack.Collections.Contains(c)) return true;
            return false;
        }
    }
}
