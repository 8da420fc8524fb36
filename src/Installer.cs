/*
 * Finds skin packs dropped into SkinsDir and installs them where the game loads them. Scan lists
 * zip, rar and 7z files and unsettled folders into Archives, and reads each zip's directory
 * through Inspect, so its packs, dlls and cover are known before anything is unpacked. ProcessAll
 * then passes each entry not marked failed to Process. Process installs a zip entry by entry
 * through Install, and a folder through InstallFolder, which moves the recognised skin folders
 * with MergeMove; the handled source then goes into _installed. A failure is remembered per path
 * with a size-and-time stamp, so an unchanged archive is not retried, and BackfillPreviews later
 * revisits _installed to add missing covers and dll lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;

namespace Exuvia
{
    internal static class Installer
    {
        /// <summary>
        /// An empty value turns EnsureDir, Scan and BackfillPreviews into no-ops; DoneDir and the
        /// _tmp work folder are both built under it.
        /// </summary>
        internal static string SkinsDir = "";
        /// <summary>
        /// Customizer packs land in CustomizerRoot/&lt;name&gt;, Stitchwork skins in
        /// StitchRoot/&lt;name&gt;/&lt;marker&gt;; when either root equals SkinsDir, InPlace treats
        /// matching folders in SkinsDir as already installed.
        /// </summary>
        internal static string CustomizerRoot = "";
        internal static string StitchRoot = "";

        /// <summary>
        /// Rebuilt from scratch by every Scan; ProcessAll and HasNew read it, and failed entries
        /// stay in it with Failed set.
        /// </summary>
        internal static readonly List<ArchiveInfo> Archives = new List<ArchiveInfo>();

        /// <summary>Older install roots of the two skin formats: skins found there get their
        /// previews and dll lists too.</summary>
        internal static string LegacyCustomizerRoot = "";
        internal static string LegacyStitchRoot = "";
        // --- install -------------------------------------------------------------------

        // Atlas sheets of a Customizer pack: atlas0.png, atlas1.png...
        private static readonly Regex AtlasPng = new Regex(@"^atlas\d+\.png$",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Matches a separator, an optional v and at least two dot-joined number groups at the end:
        /// "glia-v1.04.06" loses "-v1.04.06", "Skin 2.0" loses " 2.0", but "Skin-v1" has no dotted
        /// group and is not a tail.
        /// </summary>
        private static readonly Regex VersionTail = new Regex(@"[-_ ]v?\d+(\.\d+)+$", RegexOptions.IgnoreCase);
        internal const string PreviewFile = "preview.png";
        internal const string ExtraFile = "exuvia-extra.txt";
        internal static string TarPath = "";

        internal static void EnsureDir()
        {
            try
            {
                // With no configured folder there is nothing to create or describe.
                if (SkinsDir.Length == 0) return;
                Directory.CreateDirectory(SkinsDir);
                string readmePath = Path.Combine(SkinsDir, "README.txt");
                string ru = "Exuvia: кидай сюда скины для Silksong — zip, rar, 7z или распакованную папку.\r\n"
                    + "Подходят скины формата Customizer и Stitchwork/Patchwork.\r\n"
                    + "Мод сам разберёт их при запуске игры или когда откроешь экран «Скины».\r\n"
                    + "Скины остаются в этой папке: одна папка — один скин. Удалить скин — удалить его папку.\r\n"
                    + "Включать и выключать скины — на экране «Скины», прямо в игре.\r\n"
                    + "Разобранные архивы переезжают в папку _installed: она не нужна для работы, её можно чистить.\r\n";
                string en = "Exuvia: drop Silksong skins here — zip, rar, 7z or an unpacked folder.\r\n"
                    + "Customizer and Stitchwork/Patchwork skins are supported.\r\n"
                    + "They are unpacked when the game starts or when you open the Skins screen.\r\n"
                    + "Skins stay in this folder: one folder per skin. To remove a skin, delete its folder.\r\n"
                    + "Turn skins on and off on the Skins screen, inside the game.\r\n"
                    + "Unpacked archives are moved to the _installed folder: it is not needed, feel free to clean it.\r\n";
                string readme = ru + "\r\n" + en;
                // A null text stands for a missing readme, which is always written.
                string text = File.Exists(readmePath) ? File.ReadAllText(readmePath) : null;
                // Refresh only the readme this mod wrote itself: a foreign readme is not ours to overwrite.
                if (text == null || (text != readme && (text.StartsWith("Exuvia:", StringComparison.Ordinal)
                    || text.StartsWith("Wardrobe:", StringComparison.Ordinal)))) File.WriteAllText(readmePath, readme);
            }
            catch (Exception) { }
        }

        internal static string DoneDir
        {
            // The leading underscore keeps Scan from ever listing this folder as a new skin.
            get { return Path.Combine(SkinsDir, "_installed"); }
        }

        /// <summary>Lists the new archives in Skins and reads their headers, so the screen can
        /// show them the moment it opens. Nothing is installed until ProcessAll runs.</summary>
        internal static void Scan()
        {
            // Cleared first, so a listing failure below leaves an empty list rather than a stale
            // one.
            Archives.Clear();
            if (SkinsDir.Length == 0 || !Directory.Exists(SkinsDir)) return;
            List<string> paths = new List<string>();
            try
            {
                foreach (string file in Directory.GetFiles(SkinsDir))
                {
                    // The extension is lowercased, so "Skin.ZIP" is listed like "Skin.zip".
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    if (ext == ".zip" || ext == ".rar" || ext == ".7z") paths.Add(file);
                }
                foreach (string dir in Directory.GetDirectories(SkinsDir))
                {
                    // Settled folders are installed skins, not archives: leave them be.
                    if (!Path.GetFileName(dir).StartsWith("_") && !Settled(dir)) paths.Add(dir);
                }
            }
            catch (Exception) { return; }
            // The sort fixes the name order that ProcessAll later installs in.
            paths.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (string path in paths)
            {
                ArchiveInfo info;
                // Folders and rar/7z files carry no pack list; only zips are inspected here.
                if (Directory.Exists(path))
                {
                    info = new ArchiveInfo();
                    info.Path = path;
                    info.FileName = Path.GetFileName(path);
                    info.IsFolder = true;
                }
                else if (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    info = Inspect(path);
                }
                else
                {
                    info = new ArchiveInfo();
                    info.Path = path;
                    info.FileName = Path.GetFileName(path);
                    // For rar and 7z only the size is known before unpacking; a failed stat leaves
                    // Len at its default.
                    try { info.Len = new FileInfo(path).Length; }
                    catch (Exception) { }
                }
                // A file that already failed is not listed again until it changes.
                string stamp;
                // The mark holds only while the stored stamp still equals the current one: a new
                // size or write time lists the file as new again.
                if (failedStamp.TryGetValue(path, out stamp) && stamp == Stamp(path))
                {
                    info.Failed = true;
                    info.Error = failedWhy[path];
                }
                Archives.Add(info);
            }
        }

        internal static bool HasNew
        {
            get
            {
                // True as soon as one listed entry has not failed; an empty list gives false.
                foreach (ArchiveInfo a in Archives) if (!a.Failed) return true;
                return false;
            }
        }

        /// <summary>
        /// Both maps are keyed by path, ignoring case, and written together by ProcessAll, so a
        /// path in failedStamp always has a reason in failedWhy.
        /// </summary>
        private static readonly Dictionary<string, string> failedStamp = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> failedWhy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Clears the failure marks, so the click scan retries every archive.</summary>
        internal static void ForgetFailures()
        {
            // The list is then scanned again, so the next ProcessAll tries every entry with only
            // what Inspect reads from it now, not an old error or contents list.
            failedStamp.Clear();
            failedWhy.Clear();
            Scan();
        }

        /// <summary>Installs every archive still listed, in name order, one at a time. An error in
        /// one archive never stops the rest.</summary>
        internal static void ProcessAll(List<string> installed, List<string> errors)
        {
            // SkippedDlls is cleared here, so it only names the dlls met during this run.
            SkippedDlls.Clear();
            // Iterates a copy of the list, so the loop is independent of changes to Archives
            // during processing.
            foreach (ArchiveInfo a in new List<ArchiveInfo>(Archives))
            {
                if (a.Failed) continue;
                // The stamp is taken before Process, which may move the source away; a failed
                // source stays put, so this stamp matches the one Scan reads next time.
                string stamp = Stamp(a.Path);
                string error = Process(a, installed);
                if (error != null)
                {
                    a.Failed = true;
                    a.Error = error;
                    failedStamp[a.Path] = stamp;
                    failedWhy[a.Path] = error;
                    errors.Add(a.FileName + ": " + error);
                }
            }
        }

        /// <summary>
        /// A 2048-byte file gives "2048:&lt;ticks&gt;", a folder "d&lt;ticks&gt;" from its own
        /// write time; any failure gives "?", which equals every other "?".
        /// </summary>
        private static string Stamp(string path)
        {
            try
            {
                if (Directory.Exists(path)) return "d" + Directory.GetLastWriteTimeUtc(path).Ticks;
                FileInfo fi = new FileInfo(path);
                return fi.Length + ":" + fi.LastWriteTimeUtc.Ticks;
            }
            catch (Exception) { return "?"; }
        }

        // Returns an error message, or null on success.
        private static string Process(ArchiveInfo archive, List<string> installed)
        {
            try
            {
            // A folder holding no recognised skin fails; otherwise it is cleaned up or moved to
            // _installed.
            if (archive.IsFolder)
            {
                // An unpacked folder: installed where it is, or moved into Skins.
                if (InstallFolder(archive.Path, Path.GetFileName(archive.Path), installed) == 0)
                    return Say("в папке не найден скин (нет папок с atlasN.png, Texture2D или Stitchwork)",
                               "no skin found in the folder (no folders with atlasN.png, Texture2D or Stitchwork)");
                // The folder can be gone here: when it was itself a pack or marker, MergeMove
                // moved the whole of it.
                if (Directory.Exists(archive.Path))
                {
                    // An in-place skin folder stays where it is and only loses the subfolders its
                    // moves emptied; any other folder is filed into _installed.
                    if (InPlace(archive.Path)) RemoveEmptyDirs(archive.Path);
                    else MoveToDone(archive.Path);
                }
                return null;
            }
            if (archive.Path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                // A zip whose directory could not be read fails with the message Inspect stored.
                if (archive.Error != null) return archive.Error;
                if (archive.Packs.Count == 0)
                    return Say("в архиве не найден скин (нет папок с atlasN.png, Texture2D или Stitchwork)",
                               "no skin found in the archive (no folders with atlasN.png, Texture2D or Stitchwork)");
                int files;
                string error = Install(archive, out files);
                if (error != null) return error;
                // Pack names are reported only after the whole zip was unpacked without error.
                foreach (ArchivePack p in archive.Packs) installed.Add(p.Name);
                MoveToDone(archive.Path);
                return null;
            }

            // rar and 7z go through tar.
            string baseName = Path.GetFileNameWithoutExtension(archive.Path);
            // The work folder's leading underscore keeps Scan from listing it as a skin.
            string tmp = Path.Combine(SkinsDir, "_tmp");
            string dir = Path.Combine(tmp, CleanName(baseName));
            // Leftovers of an earlier run are deleted first so they cannot mix into this archive's
            // skins.
            DeleteTree(tmp);
            Directory.CreateDirectory(dir);
            // A non-null result is an error message; the work folder is removed before returning
            // it.
            string untarError = Untar(archive.Path, dir);
            if (untarError != null) { DeleteTree(tmp); return untarError; }
            int skinCount = InstallFolder(dir, baseName, installed);
            // The unpacked copy is deleted whether or not a skin was found; only the source
            // archive is kept.
            DeleteTree(tmp);
            if (skinCount == 0)
                return Say("в архиве не найден скин (нет папок с atlasN.png, Texture2D или Stitchwork)",
                           "no skin found in the archive (no folders with atlasN.png, Texture2D or Stitchwork)");
            MoveToDone(archive.Path);
            return null;
            }
            catch (Exception e)
            {
                // Any exception becomes the archive's error text, so one archive never stops
                // ProcessAll.
                return e.Message;
            }
        }

        /// <summary>Puts every skin folder under root where the game finds it: Stitchwork mods
        /// under Skins/Stitchwork, Customizer packs under Skins/Customizer. Each skin keeps the
        /// folder name it arrived under, or the archive name. Playing dlls inside a skin never
        /// turn into mods: their names are saved next to the skin and offered by the Skins
        /// screen. Returns the number of skins installed.</summary>
        internal static int InstallFolder(string root, string hint, List<string> installed)
        {
            // FindSkins fills two lists: Stitchwork-style marker folders and Customizer pack
            // folders.
            List<string> markers = new List<string>();
            List<string> packs = new List<string>();
            FindSkins(root, 0, markers, packs);
            int n = 0;
            List<string> skinRoots = new List<string>();
            // The file names of every dll anywhere under root.
            List<string> allDlls = new List<string>();
            // The dll names are gathered before any move, while every file is still under root; a
            // listing error leaves the list short or empty.
            try { foreach (string dll in Directory.GetFiles(root, "*.dll", SearchOption.AllDirectories)) allDlls.Add(Path.GetFileName(dll)); }
            catch (Exception) { }
            // The folder's own preview, copied only when the folder holds a single skin.
            string preview = null;
            // icon.png is checked first and the loop keeps the first hit, so here icon.png wins
            // over preview.png.
            foreach (string name in new string[] { "icon.png", PreviewFile })
            {
                if (preview == null && File.Exists(Path.Combine(root, name)))
                    preview = Path.Combine(root, name);
            }
            foreach (string marker in markers)
            {
                // A marker folder with no file anywhere below it is not a skin.
                if (!HasAnyFile(marker)) continue;
                string parent = Path.GetDirectoryName(marker);
                string parentName = Path.GetFileName(parent);
                // A skin at the very top of the folder, or right under plugins, takes its name
                // from the hint; any other skin keeps its parent folder's name.
                string name = SamePath(marker, root) || SamePath(parent, root) || parentName.Equals("plugins", StringComparison.OrdinalIgnoreCase)
                    ? HintName(hint) : CleanName(parentName);
                // Example: root Skins/Pack holding Knight/Patchwork gives the name "Knight" and
                // the target StitchRoot/Knight/Stitchwork, because TargetMarker renames Patchwork.
                MergeMove(marker, Path.Combine(Path.Combine(StitchRoot, name), TargetMarker(Path.GetFileName(marker))));
                skinRoots.Add(Path.Combine(StitchRoot, name));
                installed.Add(name);
                n++;
            }
            foreach (string pack in packs)
            {
                // A pack that is root itself is named from the hint; a nested pack keeps its own
                // folder name, cleaned.
                string name = SamePath(pack, root) ? HintName(hint) : CleanName(Path.GetFileName(pack));
                // Nobody chose this pack: put it back to sleep wherever it comes from.
                string marker = Path.Combine(pack, PackStore.ActiveFile);
                if (File.Exists(marker)) File.Delete(marker);
                // Same-named older skins are merged over, file by file, with the new files
                // winning.
                MergeMove(pack, Path.Combine(CustomizerRoot, name));
                skinRoots.Add(Path.Combine(CustomizerRoot, name));
                installed.Add(name);
                n++;
            }
            foreach (string skinRoot in skinRoots)
            {
                try
                {
                    string previewPath = Path.Combine(skinRoot, PreviewFile);
                    // The cover is copied only for a lone skin, and only if it still exists: when
                    // root itself was the skin, the cover moved along with it.
                    if (preview != null && skinRoots.Count == 1 && File.Exists(preview) && Directory.Exists(skinRoot))
                        File.Copy(preview, previewPath, true);
                }
                catch (Exception) { }
                // Every skin from this folder receives the full dll list of the folder, not just
                // the dlls under its own subfolder.
                NoteDlls(skinRoot, allDlls);
            }
            return n;
        }

        /// <summary>
        /// Depth 0 is root; folders down to depth 4 are tested, but none at depth 4 is descended
        /// into. A marker or pack folder ends the descent, so nothing inside it is found twice.
        /// </summary>
        private static void FindSkins(string dir, int depth, List<string> markers, List<string> packs)
        {
            // The marker test runs before the pack test, so a folder named Stitchwork with atlas
            // sheets counts as a marker.
            if (IsMarker(Path.GetFileName(dir))) { markers.Add(dir); return; }
            if (IsCustomizerPack(dir)) { packs.Add(dir); return; }
            if (depth >= 4) return;
            string[] children;
            try { children = Directory.GetDirectories(dir); }
            catch (Exception) { return; }
            // Children are sorted so skins are found, and named, in a fixed order.
            Array.Sort(children, StringComparer.OrdinalIgnoreCase);
            foreach (string child in children) FindSkins(child, depth + 1, markers, packs);
        }

        /// <summary>True when the folder is already where the game looks for skins.</summary>
        internal static bool InPlace(string dir)
        {
            // A Customizer folder counts only when Customizer skins live directly in SkinsDir.
            if (SameRoot(CustomizerRoot, SkinsDir) && IsCustomizerPack(dir)) return true;
            if (SameRoot(StitchRoot, SkinsDir))
            {
                // A Stitchwork-style skin counts when it holds a non-empty marker folder and
                // Stitchwork skins live directly in SkinsDir.
                foreach (string marker in new string[] { "Exuvia", "Stitchwork", "Patchwork" })
                    if (NotEmpty(Path.Combine(dir, marker))) return true;
            }
            return false;
        }

        /// <summary>An installed skin: already in place, its folder the same name the mod would
        /// give it again. Such folders are installed skins, not new archives.</summary>
        private static bool Settled(string dir)
        {
            // Example: "glia" is settled when in place, while "glia-v1.04.06" is not, since
            // HintName turns it into "glia"; the latter is treated as new and installed under the
            // shorter name.
            string name = Path.GetFileName(dir);
            return InPlace(dir) && string.Equals(HintName(name), name, StringComparison.OrdinalIgnoreCase);
        }

        private static bool SameRoot(string a, string b)
        {
            // An empty root never matches, so unconfigured roots leave InPlace false.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            try { return SamePath(a, b); }
            catch (Exception) { return false; }
        }

        private static bool NotEmpty(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) return false;
                // Returns true on the first entry without listing the rest; an unreadable folder
                // counts as empty.
                foreach (string e in Directory.EnumerateFileSystemEntries(dir)) return true;
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Works bottom-up so a chain of empty folders disappears in one pass; dir itself is kept,
        /// and errors stop the pass silently.
        /// </summary>
        private static void RemoveEmptyDirs(string dir)
        {
            try
            {
                foreach (string child in Directory.GetDirectories(dir))
                {
                    RemoveEmptyDirs(child);
                    if (!NotEmpty(child)) Directory.Delete(child);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Only direct children are looked at: a pack is a folder with a Texture2D child holding
        /// any png, or a child holding atlasN.png sheets.
        /// </summary>
        internal static bool IsCustomizerPack(string dir)
        {
            try
            {
                foreach (string child in Directory.GetDirectories(dir))
                {
                    bool isTexture2D = Path.GetFileName(child).Equals(PackStore.Texture2DFolder, StringComparison.OrdinalIgnoreCase);
                    foreach (string file in Directory.GetFiles(child, "*.png"))
                        if (isTexture2D || AtlasPng.IsMatch(Path.GetFileName(file))) return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        private static bool HasAnyFile(string dir)
        {
            // Searches the whole subtree and stops at the first file found.
            try { foreach (string f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)) return true; }
            catch (Exception) { }
            return false;
        }

        private static bool SamePath(string a, string b)
        {
            // Full paths with trailing separators trimmed are compared ignoring case, so
            // "Skins/A/" equals "skins/a"; GetFullPath can throw on a malformed path.
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'),
                                 Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }

        private static string HintName(string hint)
        {
            // ".zip" is appended so GetFileNameWithoutExtension inside NameFromZip strips nothing
            // real: "glia-v1.04.06" would otherwise lose ".06" first. Hints without a version tail
            // keep their dashes.
            return CleanName(VersionTail.IsMatch(hint) ? NameFromZip(hint + ".zip") : hint);
        }

        /// <summary>Moves one skin in place even onto itself: a skin arriving as a plain folder
        /// already sits under Skins, inside the folder it is about to become.</summary>
        private static void MergeMove(string src, string dst)
        {
            string s = Path.GetFullPath(src).TrimEnd('\\', '/');
            string d = Path.GetFullPath(dst).TrimEnd('\\', '/');
            string safe = null;
            // When dst lies inside src, as with src Skins/Stitchwork and dst
            // Skins/Stitchwork/Stitchwork when StitchRoot is SkinsDir, a folder cannot be moved
            // into itself, so it is first stashed in _tmp next to src under a unique name.
            if (d.StartsWith(s + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                safe = Path.Combine(Path.GetDirectoryName(s), "_tmp");
                string stash = Path.Combine(safe, "move-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(safe);
                Directory.Move(s, stash);
                src = stash;
            }
            try { MergeMoveCore(src, dst); }
            finally
            {
                // The stash folder goes only once nothing is left in it.
                if (safe != null && !NotEmpty(safe)) { try { Directory.Delete(safe); } catch (Exception) { } }
            }
        }

        private static void MergeMoveCore(string src, string dst)
        {
            // A missing target gets the fast path: one folder move after creating its parent. If
            // that throws, the file-by-file merge below runs instead.
            if (!Directory.Exists(dst))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                try { Directory.Move(src, dst); return; }
                catch (Exception) { }
            }
            string srcFull = Path.GetFullPath(src).TrimEnd('\\', '/');
            foreach (string file in Directory.GetFiles(srcFull, "*", SearchOption.AllDirectories))
            {
                // rel is the path below src; srcFull has no trailing separator, so the +1 skips
                // it.
                string rel = file.Substring(srcFull.Length + 1);
                string target = Path.Combine(dst, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // One source is one skin: its copy wins over an old skin of the same name.
                if (File.Exists(target)) File.Delete(target);
                File.Move(file, target);
            }
            // Only files were moved, so the emptied source tree is removed; files already in dst
            // that src lacked stay.
            DeleteTree(srcFull);
        }

        private static void MoveToDone(string path)
        {
            Directory.CreateDirectory(DoneDir);
            string fileName = Path.GetFileName(path.TrimEnd('\\', '/'));
            string name = Path.GetFileNameWithoutExtension(fileName);
            string ext = Path.GetExtension(fileName);
            bool folder = Directory.Exists(path);
            // A folder keeps its whole name as the base, since a dot in a folder name is no
            // extension.
            if (folder) { name = fileName; ext = ""; }
            string dst = Path.Combine(DoneDir, fileName);
            int i = 2;
            // Example: with "glia.zip" already in _installed the next one becomes "glia (2).zip",
            // then "glia (3).zip".
            while (File.Exists(dst) || Directory.Exists(dst))
            {
                dst = Path.Combine(DoneDir, name + " (" + i + ")" + ext);
                i++;
            }
            if (folder) Directory.Move(path, dst);
            else File.Move(path, dst);
        }

        private static void DeleteTree(string dir)
        {
            // Recursive delete; a failure leaves the tree partly or wholly in place without an
            // error.
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
            catch (Exception) { }
        }

        private static string Untar(string archive, string dest)
        {
            // Returns a message on every call, so Process reports each rar and 7z archive as
            // failed.
            return Say("эта сборка мода не распаковывает rar и 7z: распакуй архив сам и кинь папку в Skins или перепакуй его в zip.",
                       "this build does not unpack rar and 7z: unpack the archive yourself and drop the folder into Skins, or repack it as a zip.");
        }

        // --- archive headers -----------------------------------------------------------

        /// <summary>Reads a zip's directory without unpacking a single file. Fast enough to run
        /// at startup over every archive in the folder.</summary>
        internal static ArchiveInfo Inspect(string zipPath)
        {
            // On any error the info still carries path, name and whatever was read so far, with
            // Error set for Process and Install to return.
            ArchiveInfo info = new ArchiveInfo();
            info.Path = zipPath;
            info.FileName = Path.GetFileName(zipPath);
            try
            {
                info.Len = new FileInfo(zipPath).Length;
                Dictionary<string, ArchivePack> found = new Dictionary<string, ArchivePack>(StringComparer.OrdinalIgnoreCase);
                List<KeyValuePair<string, long>> files = new List<KeyValuePair<string, long>>();
                using (FileStream fs = File.OpenRead(zipPath))
                using (ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry e in zip.Entries)
                    {
                        // Backslashes are normalised so archives made on Windows split on "/" like
                        // any other.
                        string name = e.FullName.Replace('\\', '/');
                        // Entries ending in "/" are folder records, not files.
                        if (name.EndsWith("/")) continue;
                        files.Add(new KeyValuePair<string, long>(name, e.Length));
                        if (name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                        {
                            info.HasDll = true;
                            // Only the file name of each dll is kept, not its folder.
                            info.Dlls.Add(name.Substring(name.LastIndexOf('/') + 1));
                        }
                        // A cover at the archive's root: icon.png, or preview.png, which wins.
                        if (info.Icon == null && name.Equals("icon.png", StringComparison.OrdinalIgnoreCase)) info.Icon = e.FullName;
                        else if (name.Equals(PreviewFile, StringComparison.OrdinalIgnoreCase)) info.Icon = e.FullName;
                    }
                }

                // Folders known to be Stitchwork or Patchwork skins: whatever sits next to a
                // marker folder belongs to that skin too.
                foreach (KeyValuePair<string, long> f in files)
                {
                    string[] parts = f.Key.Split('/');
                    // The last part is the file name, so only folder parts are tested, from the
                    // outermost down.
                    for (int i = 0; i < parts.Length - 1; i++)
                    {
                        if (!IsMarker(parts[i])) continue;
                        // The prefix runs up to and including the first marker folder, e.g.
                        // "Knight/Stitchwork/".
                        string prefix = string.Join("/", parts, 0, i + 1) + "/";
                        // Only the outermost marker of a path counts, so a marker nested inside
                        // another skin opens no new skin.
                        if (found.ContainsKey(prefix)) break;
                        string model = i > 0 ? parts[i - 1] : "";
                        // "Knight/Stitchwork/body.png" is named "Knight"; a marker at the root or
                        // under plugins takes its name from the zip.
                        string name = model.Length == 0 || model.Equals("plugins", StringComparison.OrdinalIgnoreCase)
                            ? NameFromZip(info.FileName) : model;
                        found[prefix] = new ArchivePack { Kind = SkinKind.Stitch, Prefix = prefix, Marker = parts[i], Name = name };
                        break;
                    }
                }
                // Customizer packs: a folder with atlasN.png sheets is a pack, and so is the
                // Texture2D folder of a loose pack. Either way the prefix is the pack folder.
                foreach (KeyValuePair<string, long> f in files)
                {
                    // Files inside a Stitchwork skin never start a Customizer pack.
                    if (UnderStitch(f.Key, found)) continue;
                    string[] parts = f.Key.Split('/');
                    int count = parts.Length;
                    int pack = -1;
                    // For "Hornet/Sheets/atlas0.png" pack is 1: the pack is "Hornet/", the folder
                    // above the sheets folder. For "Texture2D/a.png" pack is 0, the whole archive.
                    if (count >= 2 && AtlasPng.IsMatch(parts[count - 1])) pack = count - 2;
                    else if (count >= 2 && parts[count - 2].Equals(PackStore.Texture2DFolder, StringComparison.OrdinalIgnoreCase)
                             && parts[count - 1].EndsWith(".png", StringComparison.OrdinalIgnoreCase)) pack = count - 2;
                    if (pack >= 0)
                    {
                        string prefix = pack == 0 ? "" : string.Join("/", parts, 0, pack) + "/";
                        // Customizer keys carry "c:" so they never collide with a Stitchwork
                        // prefix; the first file seen defines each pack.
                        if (found.ContainsKey("c:" + prefix)) continue;
                        // A root pack is named after the zip, any other after its own folder.
                        found["c:" + prefix] = new ArchivePack { Kind = SkinKind.Customizer, Prefix = prefix, Name = pack == 0 ? NameFromZip(info.FileName) : parts[pack - 1] };
                    }
                }
                foreach (ArchivePack p in found.Values)
                {
                    p.Name = CleanName(p.Name);
                    // The target is where Install writes and what HomeOf later trims back to the
                    // skin's own folder.
                    p.Target = p.Kind == SkinKind.Stitch ? Path.Combine(Path.Combine(StitchRoot, p.Name), TargetMarker(p.Marker)) : Path.Combine(CustomizerRoot, p.Name);
                    foreach (KeyValuePair<string, long> f in files)
                    {
                        // Files claimed by a nested pack or a Stitchwork skin are not counted
                        // here, so no file is counted twice.
                        if (!Belongs(f.Key, p, found)) continue;
                        p.Files++;
                        p.Bytes += f.Value;
                    }
                    p.Installed = Directory.Exists(p.Target);
                    // A pack left with no files of its own is dropped.
                    if (p.Files > 0) info.Packs.Add(p);
                }
                // Packs are listed by name, ignoring case.
                info.Packs.Sort(delegate(ArchivePack a, ArchivePack b) { return String.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); });
            }
            catch (Exception e)
            {
                info.Error = e.Message;
            }
            return info;
        }

        // --- install -------------------------------------------------------------------

        // Picks the Russian or the English text of a message; Russian until it is replaced.
        internal static Func<string, string, string> Say = delegate (string ru, string en) { return ru; };

        // Returns an error message, or null on success.
        internal static string Install(ArchiveInfo info, out int files)
        {
            files = 0;
            // A zip whose directory could not be read, or held no pack, fails before it is opened
            // again.
            if (info.Error != null) return info.Error;
            if (info.Packs.Count == 0) return Say("в архиве не найден скин", "no skin found in the archive");
            try
            {
                Dictionary<string, ArchivePack> ownRoots = new Dictionary<string, ArchivePack>(StringComparer.OrdinalIgnoreCase);
                // Keys follow Inspect: Stitchwork prefixes bare, Customizer prefixes with "c:", so
                // Belongs sees the same set.
                foreach (ArchivePack p in info.Packs) ownRoots[(p.Kind == SkinKind.Stitch ? "" : "c:") + p.Prefix] = p;
                using (FileStream fs = File.OpenRead(info.Path))
                using (ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        string name = entry.FullName.Replace('\\', '/');
                        if (name.EndsWith("/")) continue;
                        foreach (ArchivePack p in info.Packs)
                        {
                            // Packs are tried in list order and the entry goes to the first that
                            // claims it, then the loop breaks.
                            if (!Belongs(name, p, ownRoots)) continue;
                            string rel = name.Substring(p.Prefix.Length);
                            // An entry equal to the prefix itself has no file part to write.
                            if (rel.Length == 0) continue;
                            // Never carry a sleep marker into the fresh copy: nothing arrives awake.
                            if (p.Kind == SkinKind.Customizer && rel.Equals(PackStore.ActiveFile, StringComparison.OrdinalIgnoreCase)) continue;
                            string rootFull = Path.GetFullPath(p.Target);
                            string full = Path.GetFullPath(Path.Combine(rootFull, rel.Replace('/', Path.DirectorySeparatorChar)));
                            // An entry whose path climbs out of the pack's target, for example
                            // through "..", is skipped.
                            if (!full.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                            Directory.CreateDirectory(Path.GetDirectoryName(full));
                            using (Stream src = entry.Open())
                            using (FileStream dst = File.Create(full)) src.CopyTo(dst);
                            files++;
                            break;
                        }
                    }
                }
                foreach (ArchivePack p in info.Packs) p.Installed = Directory.Exists(p.Target);
                // The cover is written only for a one-pack archive, and replaces any existing
                // preview.
                if (info.Packs.Count == 1) ExtractIcon(info, HomeOf(info.Packs[0]), true);
                // Every pack of the archive gets the full dll list of the archive.
                foreach (ArchivePack p in info.Packs) NoteDlls(HomeOf(p), info.Dlls);
                return null;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        private static string HomeOf(ArchivePack pack)
        {
            // A Stitchwork target ends in its marker folder, so the skin's own folder is one level
            // up.
            return pack.Kind == SkinKind.Stitch ? Path.GetDirectoryName(pack.Target) : pack.Target;
        }

        /// <summary>Puts the skin's own preview where the Skins screen looks for it. Unless
        /// replace is set, a preview that is already on disk wins.</summary>
        private static void ExtractIcon(ArchiveInfo info, string home, bool replace)
        {
            // Nothing happens without a cover in the archive or without the skin's folder on disk.
            if (info.Icon == null || !Directory.Exists(home)) return;
            string iconFile = Path.Combine(home, PreviewFile);
            // icon.png or preview.png on disk counts as an existing cover.
            if (!replace && (File.Exists(iconFile) || File.Exists(Path.Combine(home, "icon.png")))) return;
            try
            {
                using (FileStream fs = File.OpenRead(info.Path))
                using (ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Read))
                {
                    // Opens the zip again and looks the cover up by the raw entry name Inspect
                    // stored.
                    ZipArchiveEntry e = zip.GetEntry(info.Icon);
                    if (e == null) return;
                    using (Stream src = e.Open())
                    using (FileStream dst = File.Create(iconFile)) src.CopyTo(dst);
                }
            }
            catch (Exception) { }
        }

        /// <summary>Remembers which dlls came with an installed skin, so the Skins screen can
        /// offer them.</summary>
        private static void NoteDlls(string home, List<string> dlls)
        {
            // An empty list writes no file, so an older list at home is kept.
            if (dlls == null || dlls.Count == 0 || !Directory.Exists(home)) return;
            // The list is rewritten in full, one dll name per line.
            try { File.WriteAllLines(Path.Combine(home, ExtraFile), dlls.ToArray()); }
            catch (Exception) { }
            // Contains is case-sensitive, so names differing only in case are both kept.
            foreach (string d in dlls) if (!SkippedDlls.Contains(d)) SkippedDlls.Add(d);
        }

        /// <summary>
        /// Names of dlls found with skins during the last ProcessAll; nothing in this class loads
        /// them.
        /// </summary>
        internal static readonly List<string> SkippedDlls = new List<string>();

        /// <summary>Gives a cover to skins that were installed before the cover existed: their
        /// archives are still in _installed. Runs at most once per archive.</summary>
        internal static void BackfillPreviews()
        {
            try
            {
                if (SkinsDir.Length == 0 || !Directory.Exists(DoneDir)) return;
                // The log holds one "name|stamp" line per archive already handled, so a changed
                // archive is handled again.
                string log = Path.Combine(DoneDir, "_previews.txt");
                HashSet<string> done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (File.Exists(log)) foreach (string line in File.ReadAllLines(log)) done.Add(line);
                bool changed = false;
                foreach (string zip in Directory.GetFiles(DoneDir, "*.zip"))
                {
                    string key = Path.GetFileName(zip) + "|" + Stamp(zip);
                    // The key is recorded before inspecting, so an archive that fails to read is
                    // not retried while it stays unchanged.
                    if (!done.Add(key)) continue;
                    changed = true;
                    ArchiveInfo info = Inspect(zip);
                    // Archives with more than one pack are skipped: their cover cannot be tied to
                    // a single skin.
                    if (info.Error != null || info.Packs.Count != 1) continue;
                    // Only the skins it installed itself, while they still exist.
                    List<string> homes = new List<string> { HomeOf(info.Packs[0]) };
                    string legacyRoot = info.Packs[0].Kind == SkinKind.Stitch ? LegacyStitchRoot : LegacyCustomizerRoot;
                    // The same skin name under the legacy root is served too.
                    if (legacyRoot.Length > 0) homes.Add(Path.Combine(legacyRoot, info.Packs[0].Name));
                    foreach (string home in homes)
                    {
                        if (!Directory.Exists(home)) continue;
                        // Never replaces a cover that is already on disk.
                        ExtractIcon(info, home, false);
                        // The dll list is only added where none exists, unlike NoteDlls, which
                        // rewrites it.
                        if (info.Dlls.Count > 0 && !File.Exists(Path.Combine(home, ExtraFile)))
                        {
                            try { File.WriteAllLines(Path.Combine(home, ExtraFile), info.Dlls.ToArray()); }
                            catch (Exception) { }
                        }
                    }
                }
                // The log is rewritten only when a new key was added.
                if (changed) File.WriteAllLines(log, new List<string>(done).ToArray());
            }
            catch (Exception) { }
        }

        // The folder an Exuvia, Stitchwork or Patchwork skin is recognised by.
        private static bool IsMarker(string s)
        {
            // Exact folder names, ignoring case; a path containing one of them does not count.
            return s.Equals("Exuvia", StringComparison.OrdinalIgnoreCase)
                || s.Equals("Stitchwork", StringComparison.OrdinalIgnoreCase)
                || s.Equals("Patchwork", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The marker a skin written by this mod carries.</summary>
        internal static string TargetMarker(string marker)
        {
            // An Exuvia skin is kept whole, marker and all.
            return marker.Equals("Exuvia", StringComparison.OrdinalIgnoreCase) ? "Exuvia" : "Stitchwork";
        }

        private static bool UnderStitch(string name, Dictionary<string, ArchivePack> roots)
        {
            // A file is under a Stitchwork skin when its path starts with that skin's prefix,
            // ignoring case.
            foreach (KeyValuePair<string, ArchivePack> r in roots)
                if (r.Value.Kind == SkinKind.Stitch && name.StartsWith(r.Value.Prefix, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>True when a file belongs to the pack and not to a Stitchwork skin or to a
        /// loose pack nested inside it — nothing gets installed twice.</summary>
        private static bool Belongs(string name, ArchivePack pack, Dictionary<string, ArchivePack> roots)
        {
            // Stitchwork skins take everything under their prefix.
            if (!name.StartsWith(pack.Prefix, StringComparison.OrdinalIgnoreCase)) return false;
            if (pack.Kind == SkinKind.Stitch) return true;
            // A Customizer pack never takes files inside a Stitchwork skin.
            if (UnderStitch(name, roots)) return false;
            foreach (KeyValuePair<string, ArchivePack> r in roots)
            {
                ArchivePack other = r.Value;
                if (other == pack || other.Kind != SkinKind.Customizer) continue;
                // A file inside a longer, nested Customizer prefix belongs to that nested pack,
                // not to the outer one.
                if (other.Prefix.Length > pack.Prefix.Length && name.StartsWith(other.Prefix, StringComparison.OrdinalIgnoreCase)) return false;
            }
            // A whole-archive (root) pack never swallows loose files: those are a mod's own.
            if (pack.Prefix.Length == 0 && name.IndexOf('/') < 0) return false;
            // Example: with packs "" and "Alt/", "Alt/Texture2D/a.png" belongs only to "Alt/", and
            // "readme.txt" to neither.
            return true;
        }

        internal static string NameFromZip(string fileName)
        {
            string name = Path.GetFileNameWithoutExtension(fileName);
            // Drop a version tail, then a maker prefix: "glia-v1.04.06" becomes "glia",
            // "FlowerCrown-Skin-v1.04.06" becomes "Skin".
            name = VersionTail.Replace(name, "");
            int dash = name.IndexOf('-');
            // The split happens only for a dash after the first and before the last character, so
            // "-Skin" and "Skin-" keep their dash.
            if (dash > 0 && dash < name.Length - 1) name = name.Substring(dash + 1);
            // An empty result, such as from "-v1.0.zip", falls back to "Skin".
            return name.Length > 0 ? name : "Skin";
        }

        private static string CleanName(string s)
        {
            // Invalid characters depend on the platform; '/' is invalid everywhere, so "A/B."
            // becomes "A_B".
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            s = s.Trim().TrimEnd('.');
            // Trimming can leave nothing, as with "..", which also yields "Skin".
            return s.Length > 0 ? s : "Skin";
        }
    }
}
