/*
 * Reads replacement-art packs from disk into PackInfo records and answers lookups against the ones
 * that are switched on. Scan fills the pack list, and SetLinked adds extra packs on top of it. A
 * disk pack counts as on when its folder holds the active.txt marker, which SetEnabled and
 * DisableAll write or delete. Every change ends in RebuildEnabled, which rebuilds the enabled list
 * and bumps Version, so the cached video index is rebuilt lazily on the next video query. Resolve
 * and VideoIndex both let entries later in the enabled list override earlier ones.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Exuvia
{
    /// <summary>
    /// Filled once by ReadPack or ReadSheets, then read by PackStore; only Enabled and Name change
    /// afterwards.
    /// </summary>
    internal sealed class PackInfo
    {
        /// <summary>
        /// Mirrors whether the marker file existed at read time, then tracks SetEnabled and
        /// DisableAll; it is not re-checked against the disk.
        /// </summary>
        internal bool Enabled;

        /// <summary>
        /// Only folders that yielded at least one png get an entry, so empty collections are not
        /// counted.
        /// </summary>
        internal int CollectionCount => Files.Count;
        /// <summary>
        /// Counts every listed png, including ones whose base name was overwritten in the map, so
        /// it can exceed the total of map entries.
        /// </summary>
        internal int FileCount;
        /// <summary>
        /// Sum of file lengths across collections and Texture2D files as reported by the listing;
        /// video files are not counted.
        /// </summary>
        internal long Bytes;
        internal int Texture2DCount;

        /// <summary>
        /// Имена коллекций, по алфавиту без учета регистра.
        /// </summary>
        internal List<string> CollectionNames()
        {
            List<string> names = new List<string>(Files.Keys);
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        /// <summary>Collection folder -> base name -> file path.</summary>
        internal Dictionary<string, Dictionary<string, string>> Files =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Дополнительные папки с Texture2D того же пака.</summary>
        internal readonly List<string> ExtraTexture2DDirs = new List<string>();

        /// <summary>Папки с видео пака.</summary>
        internal readonly List<string> VideoDirs = new List<string>();
        internal string Texture2DDir;
        internal string Dir;
        /// <summary>
        /// Folder name at read time; Scan may append a " (n)" counter to keep names distinct.
        /// </summary>
        internal string Name;
    }

    /// <summary>
    /// Паки мода на диске и какие включены. Включенный пак – папка
    /// в <see cref="Root"/> с файлом <c>active.txt</c> внутри.
    /// </summary>
    internal static class PackStore
    {
        /// <summary>
        /// An empty file whose mere presence marks a disk pack as on.
        /// </summary>
        internal const string ActiveFile = "active.txt";

        /// <summary>
        /// Subfolder names, matched without regard to case, that ReadPack never turns into
        /// collections.
        /// </summary>
        private static readonly string[] NotCollections = new[]
            { "Texture2D", "VideoClip", "Video", "layered_images", "Exuvia", "Stitchwork", "Patchwork" };

        /// <summary>
        /// Видео: папки <c>Video</c> и <c>VideoClip</c> в коллекции не идут, видео из них
        /// ищется по имени без расширения либо по имени с суффиксом, без учета регистра.
        /// </summary>
        private static readonly string[] VideoFolders = new[] { "Video", "VideoClip" };
        /// <summary>
        /// Order only matters for IsVideo matching, which accepts either.
        /// </summary>
        private static readonly string[] VideoExtensions = new[] { ".webm", ".mp4" };
        /// <summary>
        /// Tried in this order by VideoFor after an exact name miss.
        /// </summary>
        private static readonly string[] VideoSuffixes = new[] { "_30", "_60", "_30_fps", "_60_fps" };

        /// <summary>
        /// Empty by default, which Directory.Exists rejects, so Scan then finds no packs there.
        /// </summary>
        internal static string Root = "";

        /// <summary>
        /// Optional second root; an empty value skips it entirely.
        /// </summary>
        internal static string ExtraRoot = "";

        internal const string Texture2DFolder = "Texture2D";

        /// <summary>
        /// Disk packs from the last Scan, sorted by name.
        /// </summary>
        private static List<PackInfo> packs = new List<PackInfo>();
        /// <summary>
        /// Disk packs with Enabled set, followed by all linked packs; rebuilt, never edited in
        /// place.
        /// </summary>
        private static List<PackInfo> enabled = new List<PackInfo>();
        /// <summary>
        /// Packs supplied from outside via SetLinked; they are always part of the enabled list and
        /// are never touched by SetEnabled or DisableAll.
        /// </summary>
        private static List<PackInfo> linked = new List<PackInfo>();

        internal static List<PackInfo> Packs => packs;
        internal static List<PackInfo> EnabledPacks => enabled;

        /// <summary>
        /// A null list clears the linked packs.
        /// </summary>
        internal static void SetLinked(List<PackInfo> list)
        {
            linked = list ?? new List<PackInfo>();
            RebuildEnabled();
        }

        /// <summary>
        /// Each failing pack folder is logged and skipped without stopping the scan; a failure
        /// listing a whole root is logged and leaves the packs already found.
        /// </summary>
        internal static void Scan()
        {
            List<PackInfo> found = new List<PackInfo>();
            try
            {
                if (Directory.Exists(Root))
                {
                    string[] dirs = Directory.GetDirectories(Root);
                    Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
                    foreach (string d in dirs)
                    {
                        try { found.Add(ReadPack(d)); }
                        catch (Exception e) { Log("пак «" + Path.GetFileName(d) + "» пропущен: " + e.Message); }
                    }
                }
            }
            catch (Exception e) { Log("не удалось прочитать " + Root + ": " + e.Message); }

            try
            {
                if (ExtraRoot.Length > 0 && Directory.Exists(ExtraRoot))
                {
                    string[] dirs = Directory.GetDirectories(ExtraRoot);
                    Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
                    foreach (string d in dirs)
                    {
                        // In the extra root, folders whose names start with an underscore, or that
                        // Installer.IsCustomizerPack rejects, are skipped.
                        if (Path.GetFileName(d).StartsWith("_")) continue;
                        if (!Installer.IsCustomizerPack(d)) continue;
                        try { found.Add(ReadPack(d)); }
                        catch (Exception e) { Log("пак «" + Path.GetFileName(d) + "» пропущен: " + e.Message); }
                    }
                }
            }
            catch (Exception e) { Log("не удалось прочитать " + ExtraRoot + ": " + e.Message); }

            // List.Sort is not stable, so the original position breaks ties, keeping same-named
            // packs in discovery order (main root before extra root, then alphabetical path).
            Dictionary<PackInfo, int> order = new Dictionary<PackInfo, int>();
            for (int i = 0; i < found.Count; i++) order[found[i]] = i;
            found.Sort((a, b) =>
            {
                int c = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                return c != 0 ? c : order[a].CompareTo(order[b]);
            });
            // Same-named packs get a counter: "Blue", "blue", "BLUE" become "Blue", "blue (2)",
            // "BLUE (3)".
            Dictionary<string, int> seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (PackInfo pk in found)
            {
                seen.TryGetValue(pk.Name, out int n);
                seen[pk.Name] = n + 1;
                if (n > 0) pk.Name = pk.Name + " (" + (n + 1) + ")";
            }
            // The list is replaced wholesale, so earlier PackInfo objects and their flags are
            // dropped.
            packs = found;
            RebuildEnabled();
        }

        /// <summary>
        /// Коллекции – подпапки пака; папки из <see cref="NotCollections"/>
        /// в коллекции не идут.
        /// </summary>
        private static PackInfo ReadPack(string dir)
        {
            PackInfo pack = new PackInfo();
            pack.Dir = dir;
            pack.Name = Path.GetFileName(dir);
            // The marker is checked only here; later edits to the disk are not seen until the next
            // Scan.
            pack.Enabled = File.Exists(Path.Combine(dir, ActiveFile));
            foreach (string folder in Directory.GetDirectories(dir))
            {
                string name = Path.GetFileName(folder);
                // The Texture2D folder is counted recursively and kept apart; it never becomes a
                // collection.
                if (string.Equals(name, Texture2DFolder, StringComparison.OrdinalIgnoreCase))
                {
                    pack.Texture2DCount = CountPng(folder);
                    pack.Texture2DDir = folder;
                    continue;
                }
                // Video folders are recorded here and then fall through to IsNotCollection, which
                // also excludes them from collections.
                foreach (string v in VideoFolders)
                    if (string.Equals(name, v, StringComparison.OrdinalIgnoreCase)) pack.VideoDirs.Add(folder);
                if (IsNotCollection(name)) continue;
                var files = FileLister.List(folder, ".png");
                Dictionary<string, string> map = null;
                foreach (var f in files)
                {
                    // The map is created lazily so a folder with no png leaves no entry in Files.
                    if (map == null) map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Keys are base names without extension and ignore case, so a later file with
                    // the same base name replaces the earlier path.
                    map[Path.GetFileNameWithoutExtension(f.Path)] = f.Path;
                    pack.FileCount++;
                    pack.Bytes += f.Len;
                }
                if (map != null) pack.Files[name] = map;
            }
            // Sorted so VideoIndex visits a pack's video folders in a stable order.
            pack.VideoDirs.Sort(StringComparer.OrdinalIgnoreCase);
            return pack;
        }

        private static bool IsNotCollection(string folder)
        {
            foreach (string n in NotCollections)
                if (string.Equals(folder, n, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Пак из папки с коллекциями под <c>Spritesheets/&lt;коллекция&gt;/</c>.
        /// <c>null</c>, если в ней нет ни картинок, ни видео.
        /// </summary>
        internal static PackInfo ReadSheets(string stitchDir, string name)
        {
            // Reads a different layout from ReadPack: collections under Spritesheets, textures
            // under a T2D folder, plus a standalone texture folder and video folders at the top.
            PackInfo pack = new PackInfo();
            pack.Dir = stitchDir;
            pack.Name = name;
            // Always on; no marker file is consulted.
            pack.Enabled = true;

            string sheets = Path.Combine(stitchDir, "Spritesheets");
            if (Directory.Exists(sheets))
                foreach (string folder in Directory.GetDirectories(sheets))
                {
                    string collection = Path.GetFileName(folder);
                    // The T2D subfolder supplies textures only; its pngs add to Bytes but not to
                    // FileCount.
                    if (string.Equals(collection, "T2D", StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (var f in FileLister.List(folder, ".png"))
                        {
                            pack.Texture2DCount++;
                            pack.Bytes += f.Len;
                        }
                        // The folder is kept only when it has at least one png, matching the check
                        // in Texture2DDirs.
                        if (pack.Texture2DCount > 0) pack.Texture2DDir = folder;
                        continue;
                    }

                    Dictionary<string, string> map = null;
                    foreach (var f in FileLister.List(folder, ".png"))
                    {
                        if (map == null) map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        map[Path.GetFileNameWithoutExtension(f.Path)] = f.Path;
                        pack.FileCount++;
                        pack.Bytes += f.Len;
                    }
                    if (map != null) pack.Files[collection] = map;
                }

            // Standalone textures add to Texture2DCount and become an extra texture folder when at
            // least one png is found.
            string stand = Path.Combine(Path.Combine(Path.Combine(stitchDir, "Sprites"), "T2D"), "_standalone");
            if (Directory.Exists(stand))
            {
                int n = 0;
                foreach (var f in FileLister.List(stand, ".png"))
                {
                    n++;
                    pack.Bytes += f.Len;
                }
                if (n > 0)
                {
                    pack.Texture2DCount += n;
                    pack.ExtraTexture2DDirs.Add(stand);
                }
            }

            // A video folder is kept only if it directly holds a .webm or .mp4 file.
            foreach (string v in new[] { "Videos", "Video", "VideoClip" })
            {
                string vdir = Path.Combine(stitchDir, v);
                if (Directory.Exists(vdir) && HasVideo(vdir)) pack.VideoDirs.Add(vdir);
            }

            // Example: a folder with only empty subfolders yields FileCount 0, Texture2DCount 0
            // and no video folders, so null is returned.
            if (pack.FileCount == 0 && pack.Texture2DCount == 0 && pack.VideoDirs.Count == 0) return null;
            return pack;
        }

        /// <summary>
        /// Looks only at the folder's own files, not subfolders; any listing error counts as having
        /// no video.
        /// </summary>
        private static bool HasVideo(string dir)
        {
            try
            {
                foreach (string f in Directory.GetFiles(dir))
                    if (IsVideo(f)) return true;
            }
            catch (Exception) { }
            return false;
        }

        private static bool IsVideo(string file)
        {
            string ext = Path.GetExtension(file);
            foreach (string v in VideoExtensions)
                if (string.Equals(ext, v, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// A listing error yields zero rather than failing the pack read.
        /// </summary>
        private static int CountPng(string dir)
        {
            try { return Directory.GetFiles(dir, "*.png", SearchOption.AllDirectories).Length; }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Builds a fresh list and swaps it in, so a caller still holding the old EnabledPacks list
        /// keeps a snapshot.
        /// </summary>
        private static void RebuildEnabled()
        {
            List<PackInfo> list = new List<PackInfo>();
            foreach (PackInfo pk in packs) if (pk.Enabled) list.Add(pk);
            // Linked packs go last, so they override disk packs in Resolve and VideoIndex.
            list.AddRange(linked);
            enabled = list;
            // Invalidates the cached video index, which compares against this counter.
            Version++;
        }

        /// <summary>
        /// Имя текстуры: «|» заменяется на «_», у имен <c>sactx-</c> отрезается
        /// шестнадцатеричный хвост после последнего дефиса.
        /// </summary>
        internal static string TextureKey(string name)
        {
            // Null and empty pass through unchanged.
            if (string.IsNullOrEmpty(name)) return name;
            name = name.Replace("|", "_");
            // Example: "sactx-atlas-00ff12" loses "-00ff12" and becomes "sactx-atlas";
            // "sactx-atlas-v2" keeps its tail because it is only two characters.
            if (name.StartsWith("sactx-", StringComparison.OrdinalIgnoreCase))
            {
                int i = name.LastIndexOf('-');
                int hex = name.Length - (i + 1);
                // The tail must be 6 to 10 characters, all hexadecimal digits in either case;
                // otherwise the name is kept.
                if (i > 0 && i < name.Length - 1 && hex >= 6 && hex <= 10)
                {
                    bool ok = true;
                    for (int j = i + 1; j < name.Length; j++)
                    {
                        char c = name[j];
                        if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
                        { ok = false; break; }
                    }
                    if (ok) return name.Substring(0, i);
                }
            }
            return name;
        }

        /// <summary>
        /// Both lookups ignore case; null means no enabled pack replaces this texture.
        /// </summary>
        internal static string Resolve(string collection, string texture)
        {
            // Последний пак ломает коллизии в одну сторону: пак с именем,
            // идущим позже в алфавите, чем у конкурирующего, побеждает.
            for (int i = enabled.Count - 1; i >= 0; i--)
            {
                if (enabled[i].Files.TryGetValue(collection, out var map) && map.TryGetValue(texture, out var path))
                    return path;
            }
            return null;
        }

        /// <summary>
        /// Файл видео для клипа по имени. Если такого нет, ищется имя
        /// с суффиксом (<c>_30</c>, <c>_60</c>, ...).
        /// </summary>
        internal static string VideoFor(string clipName)
        {
            // Null or empty names, and an empty index, give null without trying suffixes.
            if (string.IsNullOrEmpty(clipName)) return null;
            var map = VideoIndex();
            if (map.Count == 0) return null;
            if (map.TryGetValue(clipName, out string path)) return path;
            // Example: "intro" misses, so "intro_30", "intro_60", "intro_30_fps" and
            // "intro_60_fps" are tried in turn and the first hit wins.
            foreach (string suffix in VideoSuffixes)
                if (map.TryGetValue(clipName + suffix, out path)) return path;
            return null;
        }

        /// <summary>
        /// Base name -&gt; full path of the winning video across all enabled packs; null until
        /// first built.
        /// </summary>
        private static Dictionary<string, string> videos;
        private static int videosVersion = -1;

        internal static int VideoCount => VideoIndex().Count;

        private static Dictionary<string, string> VideoIndex()
        {
            // Reused until RebuildEnabled changes Version; files added to disk in between are not
            // seen.
            if (videos != null && videosVersion == Version) return videos;
            Dictionary<string, string> map =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (PackInfo pk in enabled)
            {
                foreach (string dir in pk.VideoDirs)
                    try
                    {
                        if (!Directory.Exists(dir)) continue;
                        string[] names = Directory.GetFiles(dir);
                        // Sorting fixes which file wins on a shared base name: "x.mp4" sorts
                        // before "x.webm", so the webm path is written last and kept.
                        Array.Sort(names, StringComparer.OrdinalIgnoreCase);
                        foreach (string f in names)
                            if (IsVideo(f))
                                map[Path.GetFileNameWithoutExtension(f)] = Path.GetFullPath(f);
                    }
                    catch (Exception e)
                    {
                        // An unreadable folder is logged and skipped; other folders still fill the
                        // index.
                        if (LogSink != null) LogSink(dir + ": " + e.Message);
                    }
            }
            videos = map;
            videosVersion = Version;
            return map;
        }

        /// <summary>Пути всех файлов включенных паков.</summary>
        internal static HashSet<string> EnabledPaths()
        {
            // Holds only collection files; Texture2D and video files are not included.
            HashSet<string> set =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PackInfo pk in enabled)
                foreach (Dictionary<string, string> map in pk.Files.Values)
                    foreach (string path in map.Values)
                        set.Add(path);
            return set;
        }

        /// <summary>Растет при каждой перестройке списка включенных паков.</summary>
        internal static int Version;

        internal static int EnabledCount => enabled.Count;

        /// <summary>
        /// Папки Texture2D включенных паков, вместе с дополнительными.
        /// </summary>
        internal static HashSet<string> Texture2DDirs()
        {
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PackInfo pk in enabled)
            {
                // A Texture2D folder is listed only if it held pngs, while extra folders are
                // always added.
                if (pk.Texture2DCount > 0 && !string.IsNullOrEmpty(pk.Texture2DDir))
                    set.Add(pk.Texture2DDir);
                foreach (string path in pk.ExtraTexture2DDirs) set.Add(path);
            }
            return set;
        }

        /// <summary>
        /// Паки перебивают друг друга: в одной и той же коллекции
        /// у них есть файл с тем же именем.
        /// </summary>
        internal static bool Conflicts(PackInfo a, PackInfo b)
        {
            // The check tests whether any collection name appears in both packs with a base name
            // present in both; the answer is the same whichever pack is passed first.
            if (a == b) return false;
            foreach (var kv in a.Files)
                if (b.Files.TryGetValue(kv.Key, out var theirs))
                    foreach (string name in kv.Value.Keys)
                        if (theirs.ContainsKey(name)) return true;
            return false;
        }

        /// <summary>
        /// Only disk packs are checked, so linked packs are never returned even when they overlap.
        /// </summary>
        internal static List<PackInfo> WouldDisable(PackInfo pack)
        {
            List<PackInfo> disabled = new List<PackInfo>();
            foreach (PackInfo pk in packs)
                if (pk.Enabled && pk != pack && Conflicts(pk, pack)) disabled.Add(pk);
            return disabled;
        }

        /// <summary>
        /// Returns null on success or the exception message. disabledNames, when given, receives
        /// the names of packs switched off to make room.
        /// </summary>
        internal static string SetEnabled(PackInfo pack, bool on, bool exclusive, List<string> disabledNames)
        {
            try
            {
                // Conflicting packs are switched off before this pack's marker is written, so a
                // failure midway can leave some already off.
                if (on && exclusive)
                    foreach (PackInfo pk in WouldDisable(pack))
                    {
                        DeleteMarker(pk);
                        pk.Enabled = false;
                        if (disabledNames != null) disabledNames.Add(pk.Name);
                    }
                // Writing the empty marker creates or truncates the file.
                if (on) File.WriteAllText(Path.Combine(pack.Dir, ActiveFile), "");
                else DeleteMarker(pack);
                pack.Enabled = on;
            }
            catch (Exception e)
            {
                // Rebuilt even on failure so the enabled list matches whatever flags were already
                // changed.
                RebuildEnabled();
                return e.Message;
            }
            RebuildEnabled();
            return null;
        }

        /// <summary>Выключает все паки разом.</summary>
        internal static string DisableAll()
        {
            // Keeps going after a failed delete and reports only the last error message; a pack
            // whose marker could not be deleted stays on.
            string problem = null;
            foreach (PackInfo pk in packs)
                if (pk.Enabled)
                {
                    // The flag is cleared only after the delete succeeds.
                    try { DeleteMarker(pk); pk.Enabled = false; }
                    catch (Exception e) { problem = e.Message; }
                }
            RebuildEnabled();
            return problem;
        }

        /// <summary>
        /// A missing marker is not an error.
        /// </summary>
        private static void DeleteMarker(PackInfo pack)
        {
            string marker = Path.Combine(pack.Dir, ActiveFile);
            if (File.Exists(marker)) File.Delete(marker);
        }

        /// <summary>
        /// Messages are dropped while LogSink is null.
        /// </summary>
        private static void Log(string text)
        {
            if (LogSink != null) LogSink(text);
        }

        /// <summary>
        /// Set from outside; also used directly by VideoIndex.
        /// </summary>
        internal static Action<string> LogSink;
    }
}
