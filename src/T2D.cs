/*
 * Swaps menu and interface textures for skin pack PNGs. When the other mod's type named by
 * TypeName is present, it patches that type through Harmony; otherwise it patches texture and
 * sprite setters and scans loaded textures itself. Both paths build a key-to-file table with
 * Collect and keep a GPU backup of each game texture in saved before its first swap. Each swap
 * then either copies a background-decoded SkinCopy into the texture or falls back to
 * Texture2D.LoadImage on the main thread. Decoded copies are cached in copies by file path, and
 * finished copies are paired with waiting backups in transfers, which Tick drains under a time
 * budget. Reload rebuilds the table, and RestoreUnwanted puts back the original pixels of textures
 * whose key is no longer wanted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace Exuvia;

// Картинки меню и интерфейса из скинов.
static class T2D
{
    /// <summary>
    /// Full name of the other mod's type. FindType looks it up in every loaded non-dynamic
    /// assembly, and its members are then reached by reflection with the Any flags.
    /// </summary>
    const string TypeName = "CustomizerT2DOnly.CustomizerT2DOnly";

    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    /// <summary>
    /// Milliseconds Tick may spend pumping decode jobs, and separately the same again moving
    /// finished copies into game textures.
    /// </summary>
    const double TransferBudgetMs = 4d;
    /// <summary>
    /// How many deferred Transfer attempts wait for a blank PNG of the needed size before Png.Blank
    /// is called regardless. The count is shared by all queued items and reset once the queue
    /// empties.
    /// </summary>
    const int BlankWaitFrames = 600;
    /// <summary>
    /// Own mode: seconds of unscaled time between OwnScanTick steps.
    /// </summary>
    const float ScanTick = 0.5f;
    /// <summary>
    /// Own mode: time one OwnScanTick step may spend walking the snapshot.
    /// </summary>
    const double ScanBudgetMs = 0.5;
    /// <summary>
    /// Own mode: minimum seconds between two snapshots of all loaded textures.
    /// </summary>
    const float SnapshotEvery = 3f;
    /// <summary>
    /// Once either id set grows past this count, OwnTry clears both so they stay bounded. Cleared
    /// textures are simply judged again the next time they are seen.
    /// </summary>
    const int ForgetAfter = 16384;

    /// <summary>
    /// Set once the type has been found, so a failed patch is not retried. While the type is
    /// missing, Hook can be called again.
    /// </summary>
    static bool hookTried;
    /// <summary>
    /// True when the patches are in place, and also in own mode; CanRestore checks it.
    /// </summary>
    static bool hooked;

    /// <summary>
    /// Set on any failure inside SwapPrefix. From then on the patched swap runs untouched and no
    /// new backups are taken, in either mode.
    /// </summary>
    static bool backupBroken;
    /// <summary>
    /// Counts failed backups so that only the first five are logged.
    /// </summary>
    static int failedCopies;
    /// <summary>
    /// Backups keyed by game texture instance id. An entry lives until its texture is restored
    /// exactly or destroyed.
    /// </summary>
    static readonly Dictionary<int, Saved> saved = new();
    static readonly byte[] NoBytes = Array.Empty<byte>();

    static FieldInfo keysField;
    static FieldInfo mapField;
    static MethodInfo normalize;

    /// <summary>
    /// The other mod's _replacedIds and _notOurTex sets, fetched again whenever owner changes. In
    /// own mode they are plain sets created by EnableOwn.
    /// </summary>
    static HashSet<int> replacedIds;
    static HashSet<int> notOurs;
    static object owner;

    /// <summary>
    /// Set when StartCopy fails; after that the fast path is skipped for every texture and swaps go
    /// through the original or OldSwap.
    /// </summary>
    static bool fastBroken;
    /// <summary>
    /// Copies registered in copies whose decode job has not yet reached CopyDone. Tick keeps
    /// pumping jobs while this is above zero.
    /// </summary>
    static int copiesLoading;
    static int transferWarnings;

    /// <summary>
    /// Non-null while a batch of copies and transfers is in progress. The counters below are zeroed
    /// when a batch starts and reported by Tick once everything has settled.
    /// </summary>
    static Stopwatch batchClock;
    static int batchDecoded;
    static int batchMoved;
    static int batchOld;
    static int batchPlain;
    static double batchDecodeMs;
    static double batchUploadMs;
    static double batchMoveMs;
    static double batchWorstMs;
    static double batchPlainMs;

    /// <summary>
    /// True in own mode, where this class does the swapping with no other mod present.
    /// </summary>
    static bool own;
    /// <summary>
    /// Reentrancy guard: OwnTry returns at once while a call is already in progress.
    /// </summary>
    static bool inOwn;
    /// <summary>
    /// Snapshot being walked by OwnScanTick, with scanAt as the next index. Null means no walk is
    /// underway.
    /// </summary>
    static Texture2D[] scan;
    static int scanAt;
    static float nextScanTick;
    static float snapshotAt;
    static int blankWaits;
    /// <summary>
    /// Own-mode table: keys that have a skin file, and each key's PNG width and height stored as
    /// {w, h}.
    /// </summary>
    static HashSet<string> ownKeys = new(StringComparer.OrdinalIgnoreCase);
    static Dictionary<string, int[]> ownSizes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Patches the other mod once it is found: the directory list and the swap method first, then
    /// the table builder in a separate try. Every expected member is checked before any patch, so a
    /// mismatch throws while the other mod is still unchanged. Does nothing in own mode.
    /// </summary>
    internal static void Hook()
    {
        if (own || hooked || hookTried) return;
        var type = FindType();
        if (type == null) return;
        hookTried = true;
        try
        {
            keysField = type.GetField("_keys", Any);
            mapField = type.GetField("_map", Any);
            normalize = type.GetMethod("NormalizeName", Any);
            var dirs = type.GetMethod("GetTexturePackDirsToScan", Any);
            var swap = type.GetMethod("TrySwap", Any);
            if (keysField is null || mapField is null || normalize is null || dirs is null || swap is null
                || type.GetField("_replacedIds", Any) is null || type.GetField("_notOurTex", Any) is null)
                throw new Exception("нет ожидаемых полей или методов (другая версия?)");

            var h = new Harmony("elratra.exuvia.t2d");
            // The directory list becomes the enabled pack folders, so disabled packs drop out when
            // the other mod scans again.
            h.Patch(dirs, prefix: new HarmonyMethod(typeof(T2D), nameof(DirsPrefix)));
            h.Patch(swap, prefix: new HarmonyMethod(typeof(T2D), nameof(SwapPrefix)),
                          postfix: new HarmonyMethod(typeof(T2D), nameof(SwapPostfix)));
            hooked = true;
            Plugin.Log.LogInfo("Exuvia: меню и интерфейс из скинов (Texture2D) теперь выключаются без перезапуска игры.");

            // Отдельный провод: без него ничего не ломается, разве что список
            // картинок меню и интерфейса снова возьмёт сам CustomizerT2D
            try
            {
                var build = type.GetMethod("BuildOverrideMap", Any);
                if (build is null) throw new Exception("нет BuildOverrideMap");
                h.Patch(build, prefix: new HarmonyMethod(typeof(T2D), nameof(BuildPrefix)),
                               postfix: new HarmonyMethod(typeof(T2D), nameof(BuildPostfix)));
            }
            catch (Exception e)
            {
                lazyBroken = true;
                Plugin.Log.LogWarning("Exuvia: быстрое чтение картинок меню и интерфейса не включилось: " + e.Message);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Exuvia: перехват CustomizerT2D не поставился (" + e.Message + ") — меню и интерфейс скина будут выключаться только после перезапуска игры.");
        }
    }

    // Список собираем без расшифровки: таблица готова сразу, а картинку с диска
    // читают, когда она и вправду нужна.
    static bool BuildPrefix(object __instance, out Stopwatch __state)
    {
        // The stopwatch reaches BuildPostfix through __state, which Harmony passes on whether or
        // not the original ran.
        __state = Stopwatch.StartNew();
        // After one failure the original builder runs every time, and the lazy tables are cleared
        // so SwapPrefix reads nothing from them.
        if (lazyBroken) { lazyPaths = null; lazyRecs = null; return true; }
        try
        {
            // The map's value type is taken from the second generic argument and built as (bytes,
            // width, height). SwapPrefix later reads these fields as Item2 and Item3.
            var mapType = mapField.FieldType;
            var valueType = mapType.GetGenericArguments()[1];
            var map = (System.Collections.IDictionary)Activator.CreateInstance(mapType, StringComparer.OrdinalIgnoreCase);
            var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var recs = new Dictionary<string, FileRec>(StringComparer.OrdinalIgnoreCase);
            var sizes = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
            Collect(name => Normalize(__instance, name), recs, sizes);
            foreach (var r in recs)
            {
                var size = sizes[r.Key];
                // Each entry gets an empty byte array with the real size, so the map is ready
                // without reading any pixels. SwapPrefix fills in the bytes just before a swap
                // needs them.
                map[r.Key] = Activator.CreateInstance(valueType, NoBytes, size[0], size[1]);
                paths[r.Key] = r.Value.Path;
            }
            mapField.SetValue(__instance, map);
            keysField.SetValue(__instance, new HashSet<string>(paths.Keys, StringComparer.OrdinalIgnoreCase));
            lazyPaths = paths;
            lazyRecs = recs;
            // Skips the original builder, since the map and the key set are already in place.
            return false;
        }
        catch (Exception e)
        {
            lazyBroken = true;
            lazyPaths = null;
            lazyRecs = null;
            Plugin.Log.LogWarning("Exuvia: быстрое чтение картинок меню и интерфейса не сработало (" + e.Message + ") — дальше их читает сам CustomizerT2D.");
            return true;
        }
    }

    /// <summary>
    /// Fills recs and sizes with one entry per key from every enabled pack that has Texture2D
    /// folders. Packs enabled in Packs come first, sorted by folder name ignoring case; any
    /// remaining EnabledPacks follow in their own order. A file is left out when keyOf returns
    /// null, or when its size can be read neither from PngSizes nor by decoding.
    /// </summary>
    static void Collect(Func<string, string> keyOf, Dictionary<string, FileRec> recs, Dictionary<string, int[]> sizes)
    {
        var packs = new List<PackInfo>();
        foreach (var pack in PackStore.Packs)
            if (pack.Enabled && HasWhole(pack))
                packs.Add(pack);
        packs.Sort((x, y) => StringComparer.OrdinalIgnoreCase.Compare(x.Dir, y.Dir));
        foreach (var pack in PackStore.EnabledPacks)
            if (HasWhole(pack) && !packs.Contains(pack))
                packs.Add(pack);
        foreach (var pack in packs)
        {
            var dirs = new List<string>();
            if (!string.IsNullOrEmpty(pack.Texture2DDir)) dirs.Add(pack.Texture2DDir);
            dirs.AddRange(pack.ExtraTexture2DDirs);
            foreach (var dir in dirs)
                foreach (var rec in FileLister.List(dir, ".png"))
                {
                    var key = keyOf(Path.GetFileNameWithoutExtension(rec.Path));
                    if (key == null) continue;
                    // PngSizes.Get answers from the path, length and timestamp without decoding; a
                    // full decode is the fallback.
                    if (PngSizes.Get(rec.Path, rec.Len, rec.Ticks, out var w, out var h) || SizeByDecoding(rec.Path, out w, out h))
                    {
                        // When two packs hold a file with the same key, the one visited later
                        // stays, because this assignment overwrites the earlier entry.
                        recs[key] = rec;
                        sizes[key] = new[] { w, h };
                    }
                }
        }
    }

    static bool lazyBroken;
    static Dictionary<string, string> lazyPaths;

    /// <summary>
    /// A pack counts when it has a main Texture2D folder or at least one extra one.
    /// </summary>
    static bool HasWhole(PackInfo pack)
        => !string.IsNullOrEmpty(pack.Texture2DDir) || pack.ExtraTexture2DDirs.Count > 0;

    static Dictionary<string, FileRec> lazyRecs;

    /// <summary>
    /// Decodes the whole file into a throwaway 2x2 texture, which LoadImage resizes, only to read
    /// its width and height. Any failure or a zero size returns false, and Collect then skips the
    /// file.
    /// </summary>
    static bool SizeByDecoding(string path, out int w, out int h)
    {
        w = h = 0;
        Texture2D tmp = null;
        try
        {
            tmp = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(tmp, File.ReadAllBytes(path), false)) return false;
            w = tmp.width; h = tmp.height;
            return w > 0 && h > 0;
        }
        catch (Exception) { return false; }
        finally { if (tmp != null) UnityEngine.Object.Destroy(tmp); }
    }

    /// <summary>
    /// Logs only when the build took at least 30 ms or found any keys, and says whether the lazy
    /// table or the original builder made it. Errors are swallowed, so logging cannot break the
    /// build.
    /// </summary>
    static void BuildPostfix(object __instance, Stopwatch __state)
    {
        try
        {
            if (__state is null) return;
            var ms = __state.ElapsedMilliseconds;
            var keys = keysField.GetValue(__instance) as HashSet<string>;
            var n = keys is null ? 0 : keys.Count;
            if (ms >= 30 || n > 0)
                Plugin.Log.LogInfo("Exuvia: список картинок меню и интерфейса: " + n + " шт. за " + ms + " мс" + (lazyPaths is null ? " (читал сам CustomizerT2D)." : " (без расшифровки)."));
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Replaces the other mod's folder list with enabled pack folders sorted ignoring case and
    /// skips the original. On any error the original list is used.
    /// </summary>
    static bool DirsPrefix(ref List<string> __result)
    {
        try
        {
            var dirs = new List<string>();
            foreach (var pack in PackStore.Packs)
                if (pack.Enabled && !string.IsNullOrEmpty(pack.Dir))
                    dirs.Add(pack.Dir);
            dirs.Sort(StringComparer.OrdinalIgnoreCase);
            __result = dirs;
            return false;
        }
        catch (Exception) { return true; }
    }

    /// <summary>
    /// Runs before every swap attempt by the other mod. The texture must be unhandled, its
    /// normalized name must have a table entry, and its size must match that entry; otherwise the
    /// original runs unchanged. The texture is then backed up once. Next, either FastSwap finishes
    /// the swap and the original is skipped, or the file bytes are put into the map entry so the
    /// original can decode them. In the second case the key goes to SwapPostfix.
    /// </summary>
    static bool SwapPrefix(object __instance, Texture2D tex, ref bool __result, out string __state)
    {
        __state = null;
        if (backupBroken) return true;
        try
        {
            if (tex == null) return true;
            var id = tex.GetInstanceID();
            // The id sets are fetched again only when a different instance calls.
            if (owner != __instance)
            {
                owner = __instance;
                var t = __instance.GetType();
                replacedIds = t.GetField("_replacedIds", Any).GetValue(__instance) as HashSet<int>;
                notOurs = t.GetField("_notOurTex", Any).GetValue(__instance) as HashSet<int>;
            }
            if (replacedIds != null && replacedIds.Contains(id)) return true;
            if (notOurs != null && notOurs.Contains(id)) return true;
            var keys = keysField.GetValue(__instance) as HashSet<string>;
            if (keys == null || keys.Count == 0) return true;
            var name = Normalize(__instance, tex.name);
            if (name == null || !keys.Contains(name)) return true;
            var map = mapField.GetValue(__instance) as System.Collections.IDictionary;
            var pend = map != null && map.Contains(name) ? map[name] : null;
            if (pend == null) return true;
            var pendType = pend.GetType();
            int w = (int)pendType.GetField("Item2").GetValue(pend), h = (int)pendType.GetField("Item3").GetValue(pend);
            // A size mismatch is left to the original, and no backup is taken for it.
            if (tex.width != w || tex.height != h) return true;
            Saved back;
            if (!saved.TryGetValue(id, out back))
                try { Backup(tex, id, name); saved.TryGetValue(id, out back); }
                catch (Exception e)
                {
                    if (failedCopies < 5) Plugin.Log.LogWarning("Exuvia: копия родной текстуры " + tex.name + " не снялась (" + e.Message + ") — она вернётся к обычной только после перезапуска игры.");
                    failedCopies++;
                }
            // FastSwap returning true means the copy is applied or queued. The id is marked
            // replaced either way, and __result true tells the caller that the swap happened.
            if (back != null && Fast && !fastBroken && replacedIds != null
                && lazyRecs != null && lazyRecs.TryGetValue(name, out var rec) && FastSwap(back, rec))
            {
                replacedIds.Add(id);
                __result = true;
                return false;
            }
            // Timed from here through the original swap; SwapPostfix adds the time to the counters
            // only if the swap succeeded.
            swapClock = Stopwatch.StartNew();
            string path = null;
            if (lazyPaths != null && lazyPaths.TryGetValue(name, out path))
            {
                byte[] data;
                try { data = File.ReadAllBytes(path); }
                catch (Exception) { data = NoBytes; }
                map[name] = Activator.CreateInstance(pendType, data, w, h);
                // The entry holds the bytes only for this call; SwapPostfix empties it again.
                __state = name;
            }
            // The original swap paints the texture, so the backup is marked applied with no known
            // path. This keeps FastSwap's already-shown shortcut from matching later.
            if (back != null) { back.Applied = true; back.ShownPath = null; }
        }
        catch (Exception e)
        {
            backupBroken = true;
            Plugin.Log.LogWarning("Exuvia: не удалось сохранить родную текстуру перед подменой (" + e.Message + ") — меню и интерфейс скина будут выключаться только после перезапуска игры.");
        }
        return true;
    }

    /// <summary>
    /// Puts empty bytes back into the entry SwapPrefix filled, keeping its width and height, so
    /// file data is not held in the map after the swap.
    /// </summary>
    static void SwapPostfix(object __instance, string __state, bool __result)
    {
        try
        {
            if (swapClock != null)
            {
                if (__result) { SwapCount++; SwapMs += swapClock.Elapsed.TotalMilliseconds; }
                swapClock = null;
            }
            if (__state == null) return;
            var map = mapField.GetValue(__instance) as System.Collections.IDictionary;
            var cur = map != null && map.Contains(__state) ? map[__state] : null;
            if (cur == null) return;
            var curType = cur.GetType();
            map[__state] = Activator.CreateInstance(curType, NoBytes,
                curType.GetField("Item2").GetValue(cur), curType.GetField("Item3").GetValue(cur));
        }
        catch (Exception) { }
    }

    /// <summary>
    /// The result is cached once found. A miss is not cached, so later calls search again. Dynamic
    /// assemblies are skipped and per-assembly errors are ignored.
    /// </summary>
    static Type FindType()
    {
        if (cached != null) return cached;
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            try
            {
                if (asm.IsDynamic) continue;
                var t = asm.GetType(TypeName, false);
                if (t != null) { cached = t; return t; }
            }
            catch (Exception) { }
        }
        return null;
    }

    /// <summary>
    /// Calls the other mod's NormalizeName, with no target when it is static; a null result means
    /// the name has no key.
    /// </summary>
    static string Normalize(object instance, string name)
        => normalize.Invoke(normalize.IsStatic ? null : instance, new object[] { name }) as string;

    /// <summary>
    /// Backup of one game texture: a GPU clone of its original pixels plus a record of what it
    /// shows now. Applied with a null ShownPath means it shows a skin from an unknown source.
    /// </summary>
    sealed class Saved
    {
        public Texture2D Tex;        // Texture2D игры, которую подменяем
        public Texture2D Copy;       // та же картинка: копия пикселей
        public string Key;
        public bool WasReadable;     // игра помечала Texture2D как доступную из скриптов
        public bool Applied;
        public string ShownPath;     // что сейчас на ней нарисовано: уже правильное — не трогаем
        public long ShownLen, ShownTicks;
    }

    // Картинка скина, собранная в фоне: вместо чтения файла и Texture2D.LoadImage —
    // перенос пикселей на видеокарте. Файл и LoadImage остаются, когда такого варианта нет.
    sealed class SkinCopy
    {
        /// <summary>
        /// Path, Len and Ticks identify the file version the pixels came from; a different length
        /// or timestamp makes the copy stale.
        /// </summary>
        public string Path;
        public long Len, Ticks;
        public long Bytes;              // сколько занимает в памяти
        public Texture2D Tex;
        /// <summary>
        /// Set by CopyDone after the upload; only ready copies are moved into game textures.
        /// </summary>
        public bool Ready;
        /// <summary>
        /// Tells Apply in CopyDone whether to build a mip chain after the upload.
        /// </summary>
        public bool Mips;
        /// <summary>
        /// Marks a copy in the game texture's own format, which DxtSwap copies in directly; only
        /// the DXT paths set it.
        /// </summary>
        public bool Native;
        /// <summary>
        /// Spare.Next stamp of last use; OldestSpare and EvictOldestSpare treat the smallest stamp
        /// as least recently used.
        /// </summary>
        public long Used;
        /// <summary>
        /// Backups that receive this copy once it is ready; Flush moves them into transfers.
        /// </summary>
        public readonly List<Saved> Waiting = new();
    }

    /// <summary>
    /// Decoded copies by file path, ignoring case, one per path. A copy that is replaced or dropped
    /// while loading is destroyed when its job finishes.
    /// </summary>
    static readonly Dictionary<string, SkinCopy> copies = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Copy and backup pairs waiting for Tick to move pixels into the game texture. A pair may be
    /// put back while a blank PNG is pending.
    /// </summary>
    static readonly Queue<KeyValuePair<SkinCopy, Saved>> transfers = new();
    /// <summary>
    /// Owner tag on every decode job this class starts.
    /// </summary>
    static readonly object jobOwner = new();
    /// <summary>
    /// When false, swaps skip the GPU path and use LoadImage on the main thread.
    /// </summary>
    internal static bool Fast = true;
    internal static int SwapCount;
    internal static double SwapMs;
    static Stopwatch swapClock;

    /// <summary>
    /// Set when StartDxtCopy fails; DXT textures then use OldSwap followed by a GPU clone.
    /// </summary>
    static bool dxtBroken;

    /// <summary>
    /// Keys already warned about for a size mismatch, so each is logged only once.
    /// </summary>
    static readonly HashSet<string> sizeWarned = new(StringComparer.OrdinalIgnoreCase);

    static Type cached;

    internal static bool Own => own;

    internal static bool Available() => own || FindType() != null;

    /// <summary>
    /// Restoring needs the patches in place and working backups.
    /// </summary>
    internal static bool CanRestore => hooked && !backupBroken;

    /// <summary>
    /// Returns true when the swap is done or queued, and false when the caller must swap another
    /// way. A backup already showing the same path, length and timestamp needs nothing, and DXT
    /// targets go to DxtSwap. Otherwise a stale copy is replaced by a new one, and the backup joins
    /// the copy's waiters. If the copy is already ready, the waiters are flushed to transfers at
    /// once.
    /// </summary>
    static bool FastSwap(Saved backup, FileRec rec)
    {
        if (backup.Applied && backup.ShownPath != null && string.Equals(backup.ShownPath, rec.Path, StringComparison.OrdinalIgnoreCase)
            && backup.ShownLen == rec.Len && backup.ShownTicks == rec.Ticks)
            return true;
        if (IsDxt(backup.Tex)) return DxtSwap(backup, rec);
        // Only a ready copy whose file changed is dropped; a copy still loading is kept, and the
        // backup joins its waiters.
        if (copies.TryGetValue(rec.Path, out var copy) && copy.Ready && (copy.Len != rec.Len || copy.Ticks != rec.Ticks))
        {
            DropCopy(copy);
            copy = null;
        }
        if (copy == null)
        {
            copy = StartCopy(backup, rec);
            if (copy == null) return false;
        }
        if (!copy.Waiting.Contains(backup)) copy.Waiting.Add(backup);
        if (copy.Ready)
        {
            var tex = backup.Tex;
            // A compressed target of a different kind must first become uncompressed by loading a
            // blank PNG. This job builds that blank early so Transfer need not wait for it.
            if (NeedsBlank(tex, copy.Tex) && !Png.HasBlank(tex.width, tex.height))
                DecodeJobs.Add(new DecodeJob { NeedBlank = true, W = tex.width, H = tex.height, Owner = jobOwner });
            Flush(copy);
        }
        return true;
    }

    /// <summary>
    /// Plain and crunched DXT1 and DXT5 go to DxtSwap; every other format takes the RGBA route.
    /// </summary>
    static bool IsDxt(Texture2D tex)
    {
        var format = tex.format;
        return format == TextureFormat.DXT1 || format == TextureFormat.DXT5
            || format == TextureFormat.DXT1Crunched || format == TextureFormat.DXT5Crunched;
    }

    /// <summary>
    /// Keeps the game texture's own compressed format, so the final step is a plain GPU
    /// CopyTexture. A ready native copy of the same file version and kind is copied at once, and a
    /// matching copy still loading just gains a waiter. A loading copy that does not match returns
    /// false. Otherwise a background encode is started. If that is unavailable, the file is loaded
    /// with LoadImage and the result is cloned into a ready copy for next time.
    /// </summary>
    static bool DxtSwap(Saved backup, FileRec rec)
    {
        var tex = backup.Tex;
        if (copies.TryGetValue(rec.Path, out var copy))
        {
            if (copy.Ready && copy.Native && copy.Tex != null && copy.Len == rec.Len && copy.Ticks == rec.Ticks && SameKind(tex, copy.Tex))
            {
                var sw = Stopwatch.StartNew();
                Graphics.CopyTexture(copy.Tex, tex);
                backup.Applied = true;
                backup.ShownPath = copy.Path;
                backup.ShownLen = copy.Len;
                backup.ShownTicks = copy.Ticks;
                copy.Used = Spare.Next();
                SwapCount++;
                SwapMs += sw.Elapsed.TotalMilliseconds;
                return true;
            }
            if (!copy.Ready)
            {
                if (copy.Native && copy.Len == rec.Len && copy.Ticks == rec.Ticks && copy.Tex != null && SameKind(tex, copy.Tex))
                {
                    if (!copy.Waiting.Contains(backup)) copy.Waiting.Add(backup);
                    return true;
                }
                // False lets the caller fall back, because this loading copy cannot serve the
                // texture.
                return false;
            }
            DropCopy(copy);
        }
        if (!dxtBroken)
        {
            var started = StartDxtCopy(backup, rec);
            if (started != null)
            {
                started.Waiting.Add(backup);
                return true;
            }
        }
        // Fallback: decode on the main thread, then clone the texture as it now stands.
        OldSwap(backup, rec.Path, rec.Len, rec.Ticks);
        if (!backup.Applied || backup.ShownPath == null) return true;
        try
        {
            var clone = CloneGpu(tex, "Exuvia skin " + tex.name, false);
            // Registered as ready and native. Bytes counts one byte per pixel, or 4/3 of that with
            // mips: 256x256 with mips gives 256*256*4/3 = 87381.
            copies[rec.Path] = new SkinCopy
            {
                Path = rec.Path,
                Len = rec.Len,
                Ticks = rec.Ticks,
                Tex = clone,
                Ready = true,
                Native = true,
                Mips = clone.mipmapCount > 1,
                Bytes = (long)clone.width * clone.height * (clone.mipmapCount > 1 ? 4 : 3) / 3,
                Used = Spare.Next(),
            };
        }
        catch (Exception e)
        {
            // The warning counter is shared with Transfer and OwnTry, so at most five of these
            // messages appear in all.
            if (transferWarnings++ < 5)
                Plugin.Log.LogInfo("Exuvia: копия подменённой текстуры " + tex.name + " не снялась (" + e.Message + ") — она будет подменяться по-старому.");
        }
        return true;
    }

    /// <summary>
    /// Makes an uninitialized, not yet uploaded texture with the game texture's exact graphics
    /// format and mip count. A background job gets a pointer to its raw memory, reads and decodes
    /// the PNG to RGBA, and block-encodes every mip level straight into that memory. The job
    /// rejects unsupported files and any size other than the game texture's; CopyDone then uploads
    /// the result. Returns null and sets dxtBroken on any setup failure.
    /// </summary>
    static unsafe SkinCopy StartDxtCopy(Saved backup, FileRec rec)
    {
        Texture2D skin = null;
        try
        {
            var tex = backup.Tex;
            var format = tex.graphicsFormat;
            bool bc3 = tex.format == TextureFormat.DXT5 || tex.format == TextureFormat.DXT5Crunched;
            int levels = Math.Max(1, tex.mipmapCount);
            var flags = TextureCreationFlags.DontInitializePixels | TextureCreationFlags.DontUploadUponCreate;
            if (levels > 1) flags |= TextureCreationFlags.MipChain;
            skin = new Texture2D(tex.width, tex.height, format, levels, flags);
            skin.hideFlags = HideFlags.HideAndDontSave;
            skin.name = "Exuvia skin " + tex.name;
            if (!SameKind(tex, skin))
                throw new Exception("копия получилась другого вида: " + skin.graphicsFormat + "/" + skin.mipmapCount
                    + " вместо " + tex.graphicsFormat + "/" + tex.mipmapCount);
            var raw = skin.GetRawTextureData<byte>();
            // Blocks are 16 bytes for DXT5 and 8 for DXT1, and the raw buffer must hold every
            // level.
            long need = Dxt.Size(tex.width, tex.height, levels, bc3 ? 16 : 8);
            if (raw.Length < need)
                throw new InvalidOperationException("память текстуры меньше ожидаемой (" + raw.Length + " < " + need + ")");
            // Mips stays false because the encoder writes every level itself, so the upload must
            // not rebuild them.
            var copy = new SkinCopy
            {
                Path = rec.Path,
                Len = rec.Len,
                Ticks = rec.Ticks,
                Tex = skin,
                Mips = false,
                Native = true,
                Bytes = need,
            };
            var job = new DecodeJob
            {
                Path = rec.Path,
                Dst = (IntPtr)NativeArrayUnsafeUtility.GetUnsafePtr(raw),
                DstLen = raw.Length,
                W = tex.width,
                H = tex.height,
                Tag = copy,
                Owner = jobOwner,
                Urgent = true,
                Done = CopyDone,
            };
            // Width and height are captured for the background lambda, which checks the PNG header
            // against them.
            int w = tex.width, h = tex.height;
            job.Work = j =>
            {
                var data = Png.ReadFile(j.Path, out var len);
                var head = Png.Parse(data, len);
                if (head.Problem != null) { j.Problem = head.Problem; return; }
                if (!head.Supported) { j.Problem = "необычный PNG"; return; }
                if (head.Width != w || head.Height != h) { j.Problem = "размер картинки не тот, что ожидался"; return; }
                // Example: a 256x128 image needs 256*128*4 = 131072 bytes of RGBA before encoding.
                var pixels = new byte[(long)w * h * 4];
                fixed (byte* p = pixels)
                    j.Problem = Png.Decode(data, head, p, (long)pixels.Length);
                if (j.Problem != null) return;
                j.Problem = Dxt.Encode(pixels, w, h, levels, bc3, (byte*)j.Dst, j.DstLen);
            };
            // The first job of a batch starts the clock and zeroes the counters; Tick reports them
            // when the batch settles.
            if (batchClock == null)
            {
                batchClock = Stopwatch.StartNew();
                batchPlain = batchOld = batchMoved = batchDecoded = 0;
                batchPlainMs = batchWorstMs = batchMoveMs = batchUploadMs = batchDecodeMs = 0;
            }
            // Registered before the job is queued, so CopyDone finds this same copy in copies.
            copies[rec.Path] = copy;
            copiesLoading++;
            DecodeJobs.Add(job);
            return copy;
        }
        catch (Exception e)
        {
            if (skin != null) UnityEngine.Object.Destroy(skin);
            dxtBroken = true;
            Plugin.Log.LogWarning("Exuvia: сжатие частиц в фоне не заработало (" + e.Message + ") — подменяю их по-старому.");
            return null;
        }
    }

    /// <summary>
    /// True when the target is compressed and differs from the copy in size, format or mips, so it
    /// cannot take a direct CopyTexture.
    /// </summary>
    static bool NeedsBlank(Texture2D tex, Texture2D like)
        => !SameKind(tex, like) && GraphicsFormatUtility.IsCompressedFormat(tex.graphicsFormat);

    /// <summary>
    /// Same scheme as StartDxtCopy for other textures. An RGBA8 texture, sRGB or linear like the
    /// game texture, receives pixels from a background job. It gets a mip chain when the backup
    /// clone has one. Returns null and sets fastBroken on any setup failure.
    /// </summary>
    static unsafe SkinCopy StartCopy(Saved backup, FileRec rec)
    {
        Texture2D skin = null;
        try
        {
            var tex = backup.Tex;
            bool mips = backup.Copy != null && backup.Copy.mipmapCount > 1;
            var flags = TextureCreationFlags.DontInitializePixels | TextureCreationFlags.DontUploadUponCreate;
            if (mips) flags |= TextureCreationFlags.MipChain;
            skin = new Texture2D(tex.width, tex.height,
                tex.isDataSRGB ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm, flags);
            skin.hideFlags = HideFlags.HideAndDontSave;
            skin.name = "Exuvia skin " + tex.name;
            var raw = skin.GetRawTextureData<byte>();
            // Example: 512x256 needs 524288 bytes; with mips Bytes records 524288*4/3 = 699050
            // after integer division.
            long need = (long)tex.width * tex.height * 4;
            if (raw.Length < need)
                throw new InvalidOperationException("память текстуры меньше ожидаемой");
            var copy = new SkinCopy
            {
                Path = rec.Path,
                Len = rec.Len,
                Ticks = rec.Ticks,
                Tex = skin,
                Mips = mips,
                Bytes = mips ? need * 4 / 3 : need,
            };
            // NeedBlank asks the job to also prepare a blank PNG when the target is compressed and
            // cannot take a direct copy.
            var job = new DecodeJob
            {
                Path = rec.Path,
                Dst = (IntPtr)NativeArrayUnsafeUtility.GetUnsafePtr(raw),
                DstLen = need,
                W = tex.width,
                H = tex.height,
                Tag = copy,
                Owner = jobOwner,
                Done = CopyDone,
                NeedBlank = NeedsBlank(tex, skin),
            };
            if (batchClock == null)
            {
                batchClock = Stopwatch.StartNew();
                batchPlain = batchOld = batchMoved = batchDecoded = 0;
                batchPlainMs = batchWorstMs = batchMoveMs = batchUploadMs = batchDecodeMs = 0;
            }
            copies[rec.Path] = copy;
            copiesLoading++;
            DecodeJobs.Add(job);
            return copy;
        }
        catch (Exception e)
        {
            if (skin != null) UnityEngine.Object.Destroy(skin);
            fastBroken = true;
            Plugin.Log.LogWarning("Exuvia: быстрая подмена меню и интерфейса не заработала (" + e.Message + ") — подменяю по-старому.");
            return null;
        }
    }

    /// <summary>
    /// Finishes a decode job. A copy no longer registered under its path was dropped or replaced
    /// meanwhile, so only its texture is destroyed. If the job reports a problem or the upload
    /// fails, the copy is removed. Each waiting backup whose key still maps to that file then gets
    /// OldSwap. On success the copy becomes ready and its waiters are flushed to transfers.
    /// </summary>
    static void CopyDone(DecodeJob job)
    {
        var copy = job.Tag as SkinCopy;
        if (copy == null) return;
        // Floored at zero because Tick may already have reset the count after a stall.
        copiesLoading = Math.Max(0, copiesLoading - 1);
        if (!copies.TryGetValue(copy.Path, out var current) || current != copy)
        {
            if (copy.Tex != null) UnityEngine.Object.Destroy(copy.Tex);
            return;
        }
        if (job.Problem != null)
        {
            copies.Remove(copy.Path);
            if (copy.Tex != null) UnityEngine.Object.Destroy(copy.Tex);
            Plugin.Log.LogInfo("Exuvia: " + Path.GetFileName(copy.Path) + ": в фоне не вышло (" + job.Problem + "), подменяю в главном потоке.");
            foreach (var backup in copy.Waiting)
                if (Wanted(backup, copy.Path))
                    OldSwap(backup, copy.Path, copy.Len, copy.Ticks);
            copy.Waiting.Clear();
            return;
        }
        var sw = Stopwatch.StartNew();
        try
        {
            // The second argument makes the texture non-readable, freeing its CPU copy after the
            // upload; Mips decides whether Apply builds mip levels.
            copy.Tex.Apply(copy.Mips, true);
        }
        catch (Exception e)
        {
            copies.Remove(copy.Path);
            UnityEngine.Object.Destroy(copy.Tex);
            Plugin.Log.LogWarning("Exuvia: " + Path.GetFileName(copy.Path) + ": картинка не отправилась в видеокарту (" + e.Message + "), подменяю по-старому.");
            foreach (var backup in copy.Waiting)
                if (Wanted(backup, copy.Path))
                    OldSwap(backup, copy.Path, copy.Len, copy.Ticks);
            copy.Waiting.Clear();
            return;
        }
        copy.Ready = true;
        copy.Used = Spare.Next();
        batchDecoded++;
        batchDecodeMs += job.Ms;
        var ms = sw.Elapsed.TotalMilliseconds;
        batchUploadMs += ms;
        if (ms > batchWorstMs) batchWorstMs = ms;
        Flush(copy);
    }

    /// <summary>
    /// Queues each waiter for Transfer and empties the list, so no backup is queued twice.
    /// </summary>
    static void Flush(SkinCopy copy)
    {
        foreach (var backup in copy.Waiting)
            transfers.Enqueue(new KeyValuePair<SkinCopy, Saved>(copy, backup));
        copy.Waiting.Clear();
    }

    /// <summary>
    /// True only when the texture still exists and the current table maps its key to this very
    /// path. After a reload moves or drops the key, older copies are not applied.
    /// </summary>
    static bool Wanted(Saved backup, string path)
        => backup.Tex != null && lazyPaths != null && lazyPaths.TryGetValue(backup.Key, out var current)
            && string.Equals(current, path, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Equal size, graphics format and mip count: the condition under which Graphics.CopyTexture is
    /// used here.
    /// </summary>
    static bool SameKind(Texture2D a, Texture2D b)
        => a.width == b.width && a.height == b.height && a.graphicsFormat == b.graphicsFormat && a.mipmapCount == b.mipmapCount;

    /// <summary>
    /// Moves a ready copy into a game texture. Returns false only to ask Tick to retry later, and
    /// true once the pair is done or no longer wanted. A compressed target of another kind first
    /// loads a blank PNG of its size, waiting up to BlankWaitFrames attempts for it; a readable
    /// uncompressed target is instead reinitialized to the copy's format. Matching kinds then get
    /// CopyTexture, and same-size mismatches get ConvertTexture. Any failure falls back to OldSwap.
    /// </summary>
    static bool Transfer(SkinCopy copy, Saved backup)
    {
        if (copy.Tex == null || !Wanted(backup, copy.Path)) return true;
        var tex = backup.Tex;
        var sw = Stopwatch.StartNew();
        try
        {
            if (!SameKind(tex, copy.Tex))
            {
                if (GraphicsFormatUtility.IsCompressedFormat(tex.graphicsFormat))
                {
                    if (!Png.HasBlank(tex.width, tex.height) && blankWaits < BlankWaitFrames)
                    {
                        blankWaits++;
                        return false;
                    }
                    if (!ImageConversion.LoadImage(tex, Png.Blank(tex.width, tex.height), false))
                        throw new Exception("текстура не приняла пустую картинку");
                    batchPlain++;
                    batchPlainMs += sw.Elapsed.TotalMilliseconds;
                }
                else if (tex.isReadable && tex.Reinitialize(copy.Tex.width, copy.Tex.height, copy.Tex.graphicsFormat, copy.Tex.mipmapCount > 1))
                {
                    // Uploads the reinitialized texture so the GPU has storage in the new format
                    // before the copy.
                    tex.Apply(false, false);
                }
            }
            if (SameKind(tex, copy.Tex))
                Graphics.CopyTexture(copy.Tex, tex);
            else if (tex.width != copy.Tex.width || tex.height != copy.Tex.height || !Graphics.ConvertTexture(copy.Tex, tex))
                throw new Exception("видеокарта не смогла скопировать (текстура " + tex.width + "x" + tex.height + " " + tex.graphicsFormat + ")");
            backup.Applied = true;
            backup.ShownPath = copy.Path;
            backup.ShownLen = copy.Len;
            backup.ShownTicks = copy.Ticks;
            copy.Used = Spare.Next();
            var ms = sw.Elapsed.TotalMilliseconds;
            SwapCount++;
            SwapMs += ms;
            batchMoved++;
            batchMoveMs += ms;
            if (ms > batchWorstMs) batchWorstMs = ms;
        }
        catch (Exception e)
        {
            if (transferWarnings++ < 5)
                Plugin.Log.LogWarning("Exuvia: быстрая подмена текстуры " + tex.name + " не вышла (" + e.Message + ") — подменяю по-старому.");
            OldSwap(backup, copy.Path, copy.Len, copy.Ticks);
        }
        return true;
    }

    /// <summary>
    /// Main-thread fallback that decodes the file into the game texture with LoadImage and records
    /// the version now shown. A failure is logged and leaves the backup record unchanged.
    /// </summary>
    static void OldSwap(Saved backup, string path, long len, long ticks)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            if (backup.Tex == null) return;
            if (!ImageConversion.LoadImage(backup.Tex, File.ReadAllBytes(path), false))
                throw new Exception("Unity не смог прочитать картинку");
            backup.Applied = true;
            backup.ShownPath = path;
            backup.ShownLen = len;
            backup.ShownTicks = ticks;
            SwapCount++;
            SwapMs += sw.Elapsed.TotalMilliseconds;
            batchOld++;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Exuvia: текстура " + (backup.Tex != null ? backup.Tex.name : "?") + " не подменилась: " + e.Message);
        }
    }

    /// <summary>
    /// Removes the entry only while it is still this copy, so a newer copy under the same path
    /// stays. The texture is destroyed either way.
    /// </summary>
    static void DropCopy(SkinCopy copy)
    {
        if (copies.TryGetValue(copy.Path, out var current) && current == copy)
            copies.Remove(copy.Path);
        if (copy.Tex != null) UnityEngine.Object.Destroy(copy.Tex);
    }

    /// <summary>
    /// Advances own-mode scanning, decode jobs and transfers on each call. Decode jobs are pumped
    /// for at most TransferBudgetMs. If copies are still loading but no job is outstanding and none
    /// has finished, those copies are written off. Transfers then run for at most TransferBudgetMs.
    /// Once nothing is loading or queued, the batch is logged and TrimCopies runs.
    /// </summary>
    internal static void Tick()
    {
        if (own && ownKeys.Count > 0)
        {
            try { OwnScanTick(); }
            catch (Exception) { scan = null; }
        }
        // Nothing to pump, move or report.
        if (copiesLoading == 0 && transfers.Count == 0 && batchClock == null) return;
        if (copiesLoading > 0 || transfers.Count > 0)
        {
            var sw = Stopwatch.StartNew();
            while (DecodeJobs.PumpOne())
                if (sw.Elapsed.TotalMilliseconds >= TransferBudgetMs) break;
            if (copiesLoading > 0 && DecodeJobs.Outstanding == 0 && !DecodeJobs.HasDone)
            {
                Plugin.Log.LogWarning("Exuvia: фоновые потоки не вернули картинок меню и интерфейса: " + copiesLoading + ".");
                // Iterates over a copy of the values because entries are removed along the way.
                foreach (var copy in new List<SkinCopy>(copies.Values))
                    if (!copy.Ready) copies.Remove(copy.Path);
                copiesLoading = 0;
            }
        }
        if (transfers.Count > 0)
        {
            var sw = Stopwatch.StartNew();
            // Bounded by the count at the start, so a pair that Transfer puts back is not retried
            // in the same call.
            int left = transfers.Count;
            while (left-- > 0 && transfers.Count > 0)
            {
                var item = transfers.Dequeue();
                if (!Transfer(item.Key, item.Value)) transfers.Enqueue(item);
                if (sw.Elapsed.TotalMilliseconds >= TransferBudgetMs) break;
            }
            // The shared blank wait budget starts over once the queue is empty.
            if (transfers.Count == 0) blankWaits = 0;
        }
        if (batchClock != null && copiesLoading == 0 && transfers.Count == 0)
        {
            if (batchDecoded + batchMoved + batchOld > 0)
                Plugin.Log.LogInfo("Exuvia: меню и интерфейс: в текстуры игры перенесено картинок: " + batchMoved + " за " + batchClock.ElapsedMilliseconds
                    + " мс (расшифровано в фоне: " + batchDecoded + ", суммарно " + batchDecodeMs.ToString("0") + " мс; отправка в видеокарту "
                    + batchUploadMs.ToString("0") + " мс, перенос " + batchMoveMs.ToString("0") + " мс, из него превращение сжатых текстур игры в несжатые: "
                    + batchPlain + " шт., " + batchPlainMs.ToString("0") + " мс; самая долгая заминка " + batchWorstMs.ToString("0.0") + " мс"
                    + (batchOld > 0 ? "; по-старому подменено: " + batchOld : "") + "); готовых картинок в памяти: " + copies.Count
                    + " (~" + (CopiesBytes() / 1048576) + " МБ)");
            batchClock = null;
            TrimCopies();
        }
    }

    /// <summary>
    /// Sum of the estimated Bytes of every cached copy, ready or not.
    /// </summary>
    static long CopiesBytes()
    {
        long total = 0;
        foreach (var c in copies.Values) total += c.Bytes;
        return total;
    }

    //////////////// своя подмена (CustomizerT2D не установлен): то же, что он делает сам

    internal static void EnableOwn()
    {
        // Own mode starts only once and only when the other mod's type is absent. hooked is set so
        // that CanRestore holds, and the id sets are local ones. Each setter patch is applied on
        // its own, so one failure leaves the rest. The table is then built and every loaded
        // texture checked.
        if (own || FindType() != null) return;
        own = true;
        hooked = true;
        replacedIds = new HashSet<int>();
        notOurs = new HashSet<int>();
        try
        {
            var h = new Harmony("elratra.exuvia.t2d.own");
            // Postfixes on texture and sprite setters catch textures as they are assigned; the
            // periodic scan in Tick covers all other loaded textures.
            PatchOwn(h, typeof(Material).GetProperty("mainTexture").GetSetMethod(),
                typeof(T2D).GetMethod(nameof(OwnTexture), BindingFlags.NonPublic | BindingFlags.Static), "Material.mainTexture");
            PatchOwn(h, typeof(Material).GetMethod("SetTexture", new[] { typeof(string), typeof(Texture) }),
                typeof(T2D).GetMethod(nameof(OwnTexture), BindingFlags.NonPublic | BindingFlags.Static), "Material.SetTexture");
            PatchOwn(h, typeof(SpriteRenderer).GetProperty("sprite").GetSetMethod(),
                typeof(T2D).GetMethod(nameof(OwnSprite), BindingFlags.NonPublic | BindingFlags.Static), "SpriteRenderer.sprite");
            PatchOwn(h, typeof(UnityEngine.UI.Image).GetProperty("sprite").GetSetMethod(),
                typeof(T2D).GetMethod(nameof(OwnSprite), BindingFlags.NonPublic | BindingFlags.Static), "Image.sprite");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Exuvia: перехваты для меню и интерфейса не поставились (" + e.Message + ") — текстуры будут находиться только обходом.");
        }
        BuildOwn();
        Plugin.Log.LogInfo("Exuvia: CustomizerT2D не найден — меню и интерфейс скинов (папки Texture2D) подменяю сам; картинок во включённых скинах: " + ownKeys.Count + ".");
        if (ownKeys.Count > 0) ScanAll();
    }

    /// <summary>
    /// Patches one setter with a postfix, logging instead of throwing when the member is missing or
    /// the patch fails.
    /// </summary>
    static void PatchOwn(Harmony harmony, MethodBase target, MethodInfo postfix, string what)
    {
        try
        {
            if (target == null || postfix == null) throw new Exception("не найден");
            harmony.Patch(target, postfix: new HarmonyMethod(postfix));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Exuvia: перехват " + what + " не поставился (" + e.Message + ").");
        }
    }

    /// <summary>
    /// Postfix for texture setters. Harmony binds the argument named value; anything that is not a
    /// Texture2D is ignored.
    /// </summary>
    static void OwnTexture(Texture value)
    {
        if (ownKeys.Count == 0) return;
        var tex = value as Texture2D;
        if (tex != null) OwnTry(tex);
    }

    /// <summary>
    /// Postfix for sprite setters that hands the sprite's texture to OwnTry; errors reading the
    /// texture are ignored.
    /// </summary>
    static void OwnSprite(Sprite value)
    {
        if (ownKeys.Count == 0 || value == null) return;
        try
        {
            var tex = value.texture;
            if (tex != null) OwnTry(tex);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Own-mode counterpart of BuildPrefix: builds the table with PackStore.TextureKey and replaces
    /// lazyPaths, lazyRecs, ownSizes and ownKeys together. If Collect throws partway, whatever it
    /// gathered is still used.
    /// </summary>
    static void BuildOwn()
    {
        var sw = Stopwatch.StartNew();
        var recs = new Dictionary<string, FileRec>(StringComparer.OrdinalIgnoreCase);
        var sizes = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
        try
        {
            Collect(PackStore.TextureKey, recs, sizes);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Exuvia: список картинок меню и интерфейса не составился: " + e.Message);
        }
        var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in recs) paths[r.Key] = r.Value.Path;
        lazyPaths = paths;
        lazyRecs = recs;
        ownSizes = sizes;
        ownKeys = new HashSet<string>(paths.Keys, StringComparer.OrdinalIgnoreCase);
        if (sw.ElapsedMilliseconds >= 30 || ownKeys.Count > 0)
            Plugin.Log.LogInfo("Exuvia: список картинок меню и интерфейса: " + ownKeys.Count + " шт. за " + sw.ElapsedMilliseconds + " мс (без расшифровки).");
    }

    /// <summary>
    /// Decides and performs the swap for one texture in own mode. A texture is swapped only when
    /// its key has a file and the PNG is exactly its size. Otherwise its id goes to notOurs and is
    /// skipped until the sets are cleared. With a backup it goes through FastSwap or OldSwap and
    /// can be restored later. Without one, the file is loaded directly and the texture cannot be
    /// restored.
    /// </summary>
    static void OwnTry(Texture2D tex)
    {
        if (inOwn) return;
        inOwn = true;
        try
        {
            var id = tex.GetInstanceID();
            if (replacedIds.Contains(id) || notOurs.Contains(id)) return;
            if (replacedIds.Count > ForgetAfter || notOurs.Count > ForgetAfter)
            {
                replacedIds.Clear();
                notOurs.Clear();
            }
            var key = PackStore.TextureKey(tex.name);
            FileRec rec;
            int[] size = null;
            // size stays null unless the key was found in both tables, so the warning fires only
            // for a real size mismatch.
            if (key == null || !lazyRecs.TryGetValue(key, out rec) || !ownSizes.TryGetValue(key, out size)
                || tex.width != size[0] || tex.height != size[1])
            {
                if (key != null && size != null && sizeWarned.Add(key))
                    Plugin.Log.LogWarning("Exuvia: картинка скина для текстуры " + tex.name + " другого размера (" + size[0] + "x" + size[1]
                        + " вместо " + tex.width + "x" + tex.height + ") — не подменяю.");
                notOurs.Add(id);
                return;
            }
            if (!saved.TryGetValue(id, out var back) && !backupBroken)
            {
                try { Backup(tex, id, key); saved.TryGetValue(id, out back); }
                catch (Exception e)
                {
                    if (failedCopies < 5) Plugin.Log.LogWarning("Exuvia: копия родной текстуры " + tex.name + " не снялась (" + e.Message + ") — она вернётся к обычной только после перезапуска игры.");
                    failedCopies++;
                }
            }
            if (back != null)
            {
                if (!Fast || fastBroken || !FastSwap(back, rec))
                    OldSwap(back, rec.Path, rec.Len, rec.Ticks);
                // Marked replaced even while a fast swap is still pending, so later sightings do
                // not queue it again.
                replacedIds.Add(id);
            }
            else
            {
                // No backup: a direct LoadImage, and a failure marks the texture as not ours.
                bool ok = false;
                try { ok = ImageConversion.LoadImage(tex, File.ReadAllBytes(rec.Path), false); }
                catch (Exception) { }
                if (ok)
                {
                    replacedIds.Add(id);
                    SwapCount++;
                }
                else notOurs.Add(id);
            }
        }
        catch (Exception e)
        {
            if (transferWarnings++ < 5)
                Plugin.Log.LogWarning("Exuvia: подмена текстуры меню и интерфейса не вышла: " + e.Message);
        }
        finally
        {
            inOwn = false;
        }
    }

    /// <summary>
    /// Checks every loaded Texture2D at once, including ones not in a scene, and cancels any
    /// incremental walk.
    /// </summary>
    static void ScanAll()
    {
        var all = Resources.FindObjectsOfTypeAll<Texture2D>();
        for (int i = 0; i < all.Length; i++)
            if (all[i] != null) OwnTry(all[i]);
        scan = null;
    }

    internal static void Rescan()
    {
        if (!own || ownKeys.Count == 0) return;
        try { ScanAll(); }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Exuvia: обход текстур меню и интерфейса не удался: " + e.Message);
        }
    }

    /// <summary>
    /// Spreads the check of loaded textures over time. Every 0.5 s of unscaled time it continues
    /// the current snapshot for up to 0.5 ms. A new snapshot is taken only after the previous walk
    /// ends and at least 3 s after the last snapshot. Example: a snapshot at 0 s that needs four
    /// steps finishes at 1.5 s, and the next snapshot is taken at 3 s.
    /// </summary>
    static void OwnScanTick()
    {
        float now = Time.unscaledTime;
        if (now < nextScanTick) return;
        nextScanTick = now + ScanTick;
        if (scan == null)
        {
            if (now - snapshotAt < SnapshotEvery) return;
            scan = Resources.FindObjectsOfTypeAll<Texture2D>();
            scanAt = 0;
            snapshotAt = now;
        }
        var sw = Stopwatch.StartNew();
        while (scanAt < scan.Length)
        {
            var tex = scan[scanAt++];
            if (tex != null) OwnTry(tex);
            if (sw.Elapsed.TotalMilliseconds >= ScanBudgetMs) break;
        }
        if (scanAt >= scan.Length) scan = null;
    }

    /// <summary>
    /// Clears both id sets so every texture is judged again against the rebuilt table, and scans
    /// all textures. It then restores backups whose key left the table. Returns null, which Reload
    /// passes on as success.
    /// </summary>
    static string ReloadOwn()
    {
        var sw = Stopwatch.StartNew();
        var before = SwapCount;
        replacedIds.Clear();
        notOurs.Clear();
        BuildOwn();
        if (ownKeys.Count > 0) ScanAll();
        var built = sw.ElapsedMilliseconds;
        RestoreUnwanted(ownKeys);
        Plugin.Log.LogInfo("Exuvia: меню и интерфейс перечитаны за " + sw.ElapsedMilliseconds
            + " мс (подменено сразу: " + (SwapCount - before) + ", ждут переноса: " + transfers.Count
            + ", расшифровываются в фоне: " + copiesLoading + ", возврат родных: " + (sw.ElapsedMilliseconds - built) + " мс).");
        return null;
    }

    static void TrimCopies()
    {
        Spare.Trim();
    }

    /// <summary>
    /// A copy may be evicted only when it is ready, has no waiters, and no transfer at all is
    /// queued, since queued pairs hold copies.
    /// </summary>
    static bool Evictable(SkinCopy copy)
        => copy.Ready && copy.Waiting.Count == 0 && transfers.Count == 0;

    internal static long SpareBytes => CopiesBytes();

    /// <summary>
    /// Used stamp of the least recently used evictable copy, or long.MaxValue when none can be
    /// evicted.
    /// </summary>
    internal static long OldestSpare
    {
        get
        {
            long oldest = long.MaxValue;
            foreach (var c in copies.Values)
                if (Evictable(c) && c.Used < oldest) oldest = c.Used;
            return oldest;
        }
    }

    /// <summary>
    /// Drops the least recently used evictable copy; returns false when none qualifies.
    /// </summary>
    internal static bool EvictOldestSpare()
    {
        SkinCopy oldest = null;
        foreach (var c in copies.Values)
            if (Evictable(c) && (oldest == null || c.Used < oldest.Used))
                oldest = c;
        if (oldest == null) return false;
        DropCopy(oldest);
        return true;
    }

    /// <summary>
    /// Rereads skin images and returns null on success or a message for the player. In hooked mode
    /// it patches first if needed, then calls ForceReloadAllTextures on the other mod's static
    /// Instance. Afterwards it restores every backup whose key is missing from the other mod's key
    /// set. Reflection wraps exceptions thrown inside the call, so the inner one is reported.
    /// </summary>
    internal static string Reload()
    {
        try
        {
            if (own) return ReloadOwn();
            var type = FindType();
            if (type == null) return L.T("CustomizerT2D не найден", "CustomizerT2D not found");
            Hook();
            var instanceProp = type.GetProperty("Instance", Any);
            var force = type.GetMethod("ForceReloadAllTextures", Any);
            if (instanceProp == null || force == null)
                return L.T("В CustomizerT2D нет нужных методов (другая версия?)", "CustomizerT2D has no expected methods (other version?)");
            var instance = instanceProp.GetValue(null, null);
            var unityObject = instance as UnityEngine.Object;
            if (instance == null || unityObject == null)
                return L.T("CustomizerT2D ещё не запущен", "CustomizerT2D is not running yet");
            var sw = Stopwatch.StartNew();
            var before = SwapCount;
            force.Invoke(instance, null);
            var reloaded = sw.ElapsedMilliseconds;
            // Restoring comes after the forced reload and uses the key set as it stands at that
            // point.
            if (hooked) RestoreUnwanted(keysField.GetValue(instance) as HashSet<string>);
            Plugin.Log.LogInfo("Exuvia: меню и интерфейс перечитаны за " + sw.ElapsedMilliseconds
                + " мс (подменено сразу: " + (SwapCount - before) + ", ждут переноса: " + transfers.Count
                + ", расшифровываются в фоне: " + copiesLoading + ", возврат родных: " + (sw.ElapsedMilliseconds - reloaded) + " мс).");
            return null;
        }
        catch (Exception e)
        {
            var inner = e.InnerException ?? e;
            Plugin.Log.LogWarning("Exuvia: не удалось перечитать картинки меню и интерфейса: " + inner);
            return inner.Message;
        }
    }

    /// <summary>
    /// Forgets backups whose game texture Unity has destroyed and frees their clones; the list is
    /// copied so entries can be removed while iterating.
    /// </summary>
    internal static void Prune()
    {
        if (saved.Count == 0) return;
        foreach (var pair in new List<KeyValuePair<int, Saved>>(saved))
        {
            if (pair.Value.Tex != null) continue;
            if (pair.Value.Copy != null) UnityEngine.Object.Destroy(pair.Value.Copy);
            saved.Remove(pair.Key);
        }
    }

    /// <summary>
    /// Puts original pixels back on every applied texture whose key is not in keys; null keys
    /// restores all applied ones. Backups of destroyed textures are dropped. An exact restore
    /// removes the backup, and a converted one keeps it with Applied cleared. A failed one stays
    /// applied for a later attempt.
    /// </summary>
    static void RestoreUnwanted(HashSet<string> keys)
    {
        int restored = 0, converted = 0, failed = 0, gone = 0;
        foreach (var pair in new List<KeyValuePair<int, Saved>>(saved))
        {
            var backup = pair.Value;
            if (backup.Tex == null)
            {
                gone++;
                if (backup.Copy != null) UnityEngine.Object.Destroy(backup.Copy);
                saved.Remove(pair.Key);
                continue;
            }
            if (!backup.Applied || (keys != null && keys.Contains(backup.Key))) continue;
            bool exact = false;
            try
            {
                // The copy the texture showed is stamped as recently used, so it is evicted last
                // if the skin is turned back on.
                if (backup.ShownPath != null && copies.TryGetValue(backup.ShownPath, out var shown))
                    shown.Used = Spare.Next();
                exact = RestoreOne(backup);
                if (exact) restored++;
                else converted++;
                backup.Applied = false;
                backup.ShownPath = null;
            }
            catch (Exception e)
            {
                failed++;
                Plugin.Log.LogWarning("Exuvia: текстура " + backup.Tex.name + " не вернулась к родной: " + e.Message);
            }
            if (exact)
            {
                if (backup.Copy != null) UnityEngine.Object.Destroy(backup.Copy);
                saved.Remove(pair.Key);
            }
        }
        if (restored + converted + failed > 0)
            Plugin.Log.LogInfo("Exuvia: родной вид возвращён текстурам: " + (restored + converted)
                + (converted > 0 ? " (из них в несжатом виде: " + converted + ")" : "")
                + (failed > 0 ? ", не вышло: " + failed : "")
                + (gone > 0 ? "; уже выгружено игрой: " + gone : "")
                + "; копий в памяти: " + saved.Count);
    }

    /// <summary>
    /// Returns true for an exact restore. If the texture changed kind, a readable one not showing a
    /// fast-path copy is reinitialized to the clone's format. It is made non-readable again if the
    /// original was, and then receives a CopyTexture. Otherwise ConvertTexture writes the clone
    /// into the texture's current format and false is returned; if that fails it throws.
    /// </summary>
    static bool RestoreOne(Saved backup)
    {
        var tex = backup.Tex;
        var copy = backup.Copy;
        if (copy == null) throw new Exception("копия пропала");
        bool same = tex.width == copy.width && tex.height == copy.height
            && tex.graphicsFormat == copy.graphicsFormat && tex.mipmapCount == copy.mipmapCount;
        bool fastSwap = Fast && !fastBroken && backup.ShownPath != null;
        if (!same && tex.isReadable && !fastSwap
            && tex.Reinitialize(copy.width, copy.height, copy.graphicsFormat, copy.mipmapCount > 1))
        {
            tex.Apply(false, !backup.WasReadable);
            same = tex.graphicsFormat == copy.graphicsFormat && tex.mipmapCount == copy.mipmapCount;
        }
        if (same)
        {
            Graphics.CopyTexture(copy, tex);
            return true;
        }
        if (!Graphics.ConvertTexture(copy, tex))
            throw new Exception("видеокарта не смогла скопировать");
        return false;
    }

    /// <summary>
    /// Stores a GPU clone of the texture's current pixels under its id, kept readable only if the
    /// texture itself is.
    /// </summary>
    static void Backup(Texture2D tex, int id, string key)
    {
        bool readable = tex.isReadable;
        var clone = CloneGpu(tex, "Exuvia backup " + tex.name, readable);
        saved[id] = new Saved { Tex = tex, Copy = clone, Key = key, WasReadable = readable, Applied = false };
    }

    /// <summary>
    /// Makes a hidden texture of identical size, format and mips and copies the source into it on
    /// the GPU. Crunched formats map to their plain block formats, and the clone must match the
    /// source's graphicsFormat and mip count or this throws. Apply runs before the copy so the
    /// clone has GPU storage; with keepReadable false it also drops the CPU side. On failure the
    /// clone is destroyed and the error rethrown.
    /// </summary>
    static Texture2D CloneGpu(Texture2D tex, string name, bool keepReadable)
    {
        int levels = Math.Max(1, tex.mipmapCount);
        var format = tex.format switch
        {
            TextureFormat.DXT1Crunched => TextureFormat.DXT1,
            TextureFormat.DXT5Crunched => TextureFormat.DXT5,
            TextureFormat.ETC_RGB4Crunched => TextureFormat.ETC_RGB4,
            TextureFormat.ETC2_RGBA8Crunched => TextureFormat.ETC2_RGBA8,
            _ => tex.format,
        };
        // linear is the opposite of isDataSRGB, so the clone gets the same color space as the
        // source.
        var clone = new Texture2D(tex.width, tex.height, format, levels, !tex.isDataSRGB);
        if (clone == null) throw new Exception("видеокарта не создала текстуру вида " + format);
        try
        {
            if (clone.graphicsFormat != tex.graphicsFormat || clone.mipmapCount != tex.mipmapCount)
                throw new Exception("копия получилась другого вида: " + clone.graphicsFormat + "/" + clone.mipmapCount
                    + " вместо " + tex.graphicsFormat + "/" + tex.mipmapCount);
            clone.name = name;
            clone.hideFlags = HideFlags.HideAndDontSave;
            clone.Apply(false, !keepReadable);
            Graphics.CopyTexture(tex, clone);
        }
        catch (Exception)
        {
            UnityEngine.Object.Destroy(clone);
            throw;
        }
        return clone;
    }
}
