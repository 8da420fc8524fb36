/*
 * Swaps the main texture of 2D Toolkit sprite-collection materials for the PNG that PackStore
 * resolves from the collection and the original texture name, and puts the game's texture back
 * when no PNG resolves. Tick runs each step as needed: Kick creates empty textures for queued
 * loads, DecodeJobs decodes pixels straight into their memory on other threads, Drain hands
 * finished jobs to Finish for upload, and Apply walks all materials. Decoded textures live in a
 * cache keyed by file path and checked against file length and write time. Materials that asked
 * for a texture still loading are stored as waiters and get it in Finish. Replaced textures are
 * destroyed later through a graveyard, while Trim and RefreshIdle keep the cache within
 * MaxCacheMb.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace Exuvia
{
    // Применяет текстуры скинов поверх текстур игры.
    //
    // PNG расшифровывается в фоновом потоке прямо в память заранее созданной
    // текстуры, в потоке игры остаётся только отправка в видеокарту. Если фоновая
    // расшифровка не работает, картинка читается по-старому, в главном потоке.

    internal static class Engine
    {
        /// <summary>
        /// Keyed by material instance ID, this holds each material this class has changed, with the
        /// game texture it had before, so a disabled skin can be undone. Records whose material was
        /// destroyed are dropped by PurgeDead.
        /// </summary>
        private static readonly Dictionary<int, Rec> recs = new Dictionary<int, Rec>();
        /// <summary>
        /// Decoded skin textures by file path, compared case-insensitively. An entry is valid only
        /// while the file's length and last write time match Len and Ticks. A Failed entry stops
        /// retries until the file changes.
        /// </summary>
        private static readonly Dictionary<string, Cached> cache =
            new Dictionary<string, Cached>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Textures replaced by a newer decode of the same file wait here and are destroyed in
        /// FlushGraveyard at the end of the next Apply, rather than at the moment they are
        /// replaced.
        /// </summary>
        private static readonly List<Texture2D> graveyard = new List<Texture2D>();

        // Расшифровка, которая ещё идёт в фоновом потоке; на неё могут ссылаться материалы.
        private static readonly Dictionary<string, Loading> loading =
            new Dictionary<string, Loading>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Loads whose textures are not created yet, taken in order by Kick. A queued item counts
        /// only while it is still the entry in loading for its path; otherwise it is skipped.
        /// </summary>
        private static readonly Queue<Loading> toStart = new Queue<Loading>();

        // По этой метке пул отличает свои задания от чужих, когда снимает очередь.
        private static readonly object jobOwner = new object();

        /// <summary>
        /// Path is the skin file currently set on Mat, and Trim and RefreshIdle treat that path as
        /// in use.
        /// </summary>
        private sealed class Rec
        {
            internal Material Mat;
            internal Texture Original;
            internal string OrigName;
            internal string Path;
        }

        /// <summary>
        /// Used is a Spare.Next() stamp that is refreshed on each cache hit, and Trim evicts the
        /// lowest first. Bytes is the SizeOf estimate. Idle marks entries that no enabled skin and
        /// no material needs.
        /// </summary>
        private sealed class Cached
        {
            internal Texture2D Tex;
            internal long Len;
            internal long Ticks;
            internal bool Failed;
            internal long Used;
            internal long Bytes;
            internal bool Idle;
        }

        /// <summary>
        /// One requested decode. Begin creates Tex and the job writes into it. Template is the game
        /// texture whose settings and mip presence the result copies. Started is set once the job
        /// is submitted.
        /// </summary>
        private sealed class Loading
        {
            internal string Path, OrigName;
            internal long Len, Ticks;
            internal Texture2D Tex;
            internal Texture Template;
            internal bool Mips;
            internal int W, H;   // размер картинки, проверенный до создания текстуры
            internal bool Started;
            internal readonly List<Waiter> Waiters = new List<Waiter>();
        }

        /// <summary>
        /// A material that asked for a path still decoding. Collection and Orig let Finish resolve
        /// the path again before applying it.
        /// </summary>
        private sealed class Waiter
        {
            internal Material Mat;
            internal int Id;
            internal string Collection, Orig;
        }

        /// <summary>
        /// State of one Apply call: Budget in milliseconds measured by Sw, OutOfBudget once a
        /// main-thread decode passes that budget, Pending when any material still waits, and counts
        /// for the log line.
        /// </summary>
        private sealed class Ctx
        {
            internal Stopwatch Sw;
            internal double Budget;
            internal bool OutOfBudget, Pending;
            internal int Applied, Restored, Decoded;
        }

        // --- фоновая расшифровка ---

        // Размер картинки берётся из заголовка PNG, и заявка ставится в очередь:
        // пустая текстура создаётся позже в Kick, расшифровка идёт в фоновом потоке.
        // false — заказать загрузку не вышло (заголовок не читается, картинка
        // слишком большая), и картинка читается по-старому.
        private static bool StartLoad(string path, long len, long ticks,
                                      string origName, Texture template)
        {
            int w, h;
            // Width and height come from PngSizes.Get without a full decode. A size above the
            // device limit is refused here, so that file goes to the main-thread path.
            if (!PngSizes.Get(path, len, ticks, out w, out h)) return false;
            if (w > SystemInfo.maxTextureSize || h > SystemInfo.maxTextureSize) return false;

            Loading load = new Loading();
            load.Path = path;
            load.OrigName = origName;
            load.Len = len;
            load.Ticks = ticks;
            load.Template = template;
            load.W = w;
            load.H = h;
            // Mip levels are generated when the game texture had them, or when there is no game
            // texture to copy. For example, a template with mipmapCount 1 gives a texture without
            // a mip chain.
            load.Mips = (template == null || template.mipmapCount > 1);

            // The first load after an idle period starts a new batch, so the clock and counters
            // reported by BatchEnd are reset here and not while a batch is still running.
            if (loading.Count == 0 && batchClock == null)
            {
                batchClock = Stopwatch.StartNew();
                batchCount = batchFallbacks = 0;
                batchDecodeMs = batchUploadMs = batchWorstUploadMs = 0;
                batchCreateMs = batchWorstCreateMs = 0;
            }
            // Registering in loading before the texture exists makes GetTexture answer later for
            // this path, so the same file is not requested twice.
            loading[path] = load;
            toStart.Enqueue(load);
            return true;
        }

        // Создаёт текстуру и заказывает расшифровку в фоновом потоке.
        // false — не вышло создать, разбирать по-старому.
        private static unsafe bool Begin(Loading load)
        {
            Texture2D tex = null;
            try
            {
                // Pixels are neither cleared nor uploaded at creation, because the job fills the
                // memory and Finish uploads it once. The format stores 4 bytes per pixel, matching
                // the W*H*4 bytes given to the job.
                TextureCreationFlags flags =
                    TextureCreationFlags.DontInitializePixels |
                    TextureCreationFlags.DontUploadUponCreate;
                if (load.Mips)
                    flags |= TextureCreationFlags.MipChain;
                tex = new Texture2D(load.W, load.H, GraphicsFormat.R8G8B8A8_SRGB, flags);
                tex.hideFlags = HideFlags.HideAndDontSave;

                NativeArray<byte> raw = tex.GetRawTextureData<byte>();
                // Only the top level must fit. With a mip chain the raw array is longer, but the
                // job gets exactly W*H*4 bytes; for example, 512x256 gives 524288.
                long need = (long)load.W * load.H * 4;
                if (raw.Length < need)
                    throw new InvalidOperationException("память текстуры меньше ожидаемой");

                DecodeJob job = new DecodeJob();
                job.Path = load.Path;
                // The job writes through this raw pointer, so the texture must outlive the job. It
                // is destroyed only in Finish, or in CancelQueued for jobs that no thread had
                // taken.
                job.Dst = (IntPtr)NativeArrayUnsafeUtility.GetUnsafePtr(raw);
                job.DstLen = need;
                job.W = load.W;
                job.H = load.H;
                job.Tag = load;
                job.Owner = jobOwner;
                // Finish is the completion callback. Tag carries the Loading back so Finish can
                // check that it is still the current request.
                job.Done = Finish;

                load.Tex = tex;
                load.Started = true;
                DecodeJobs.Add(job);
                return true;
            }
            catch (Exception e)
            {
                if (tex != null) UnityEngine.Object.Destroy(tex);
                // Once this is set, GetTexture stops requesting background loads; nothing in this
                // class clears the flag.
                backgroundBroken = true;
                Plugin.Log.LogWarning("Exuvia: расшифровка в фоне не заработала (" +
                    e.Message + ") — читаю картинки по-старому, в главном потоке.");
                return false;
            }
        }

        // Вызывается в потоке Unity, когда расшифровка уже готова в памяти текстуры.
        private static void Finish(DecodeJob job)
        {
            Loading load = job.Tag as Loading;
            if (load == null) return;
            Loading current;
            if (!loading.TryGetValue(load.Path, out current) || current != load)
            {
                // За время расшифровки заявку отменили (включили другие скины,
                // сцена сменилась), текстура больше не нужна.
                if (load.Tex != null) UnityEngine.Object.Destroy(load.Tex);
                return;
            }
            // The path is removed before any of the outcomes below, so it no longer counts as
            // loading whether the upload succeeds or fails.
            loading.Remove(load.Path);
            Cached stale;
            // The previous texture for this path is kept so a failed upload can fall back to it
            // and a successful one can retire it.
            Texture2D staleTex = cache.TryGetValue(load.Path, out stale) ? stale.Tex : null;

            if (job.Problem != null)
            {
                if (load.Tex != null) UnityEngine.Object.Destroy(load.Tex);
                batchFallbacks++;
                Plugin.Log.LogInfo("Exuvia: " + ShortName(load.Path) + ": в фоне не вышло (" +
                    job.Problem + "), читаю в главном потоке.");
                // Without a Ctx this decode is not charged to any frame budget. DecodeSync writes
                // the cache entry itself, but waiters are not served on this path.
                DecodeSync(load.Path, load.Len, load.Ticks, load.OrigName, load.Template, staleTex, null);
                // fresh makes Tick run a full Apply once nothing is loading, and that pass finds
                // this texture in the cache for the waiters skipped here.
                fresh = true;
                return;
            }

            Stopwatch push = Stopwatch.StartNew();
            // With updateMipmaps, Apply builds the mip chain from the decoded top level;
            // makeNoLongerReadable true releases the CPU-side copy after the upload.
            try { load.Tex.Apply(load.Mips, true); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Exuvia: " + ShortName(load.Path) + ": текстура не отправилась в видеокарту (" + e.Message + ")");
                UnityEngine.Object.Destroy(load.Tex);
                // The stale texture stays cached under the new length and time, or the entry is
                // marked Failed. Either way, GetTexture does not retry until the file changes
                // again.
                Cached kept = new Cached();
                kept.Len = load.Len; kept.Ticks = load.Ticks;
                if (staleTex != null) { kept.Tex = staleTex; kept.Bytes = SizeOf(staleTex); }
                else kept.Failed = true;
                cache[load.Path] = kept;
                return;
            }
            double pushMs = push.Elapsed.TotalMilliseconds;
            Dress(load.Tex, load.OrigName, load.Template);

            Cached done = new Cached();
            done.Len = load.Len;
            done.Ticks = load.Ticks;
            done.Tex = load.Tex;
            done.Used = Spare.Next();
            done.Bytes = SizeOf(load.Tex);
            cache[load.Path] = done;

            if (staleTex != null && staleTex != load.Tex) graveyard.Add(staleTex);
            fresh = true;

            // Waiters get the texture at once instead of on the next pass. Each one is resolved
            // again, so a material whose skin changed during the decode is left alone.
            for (int i = 0; i < load.Waiters.Count; i++)
            {
                Waiter w = load.Waiters[i];
                if (w.Mat == null) continue;
                // Материал мог уже сменить скин: тогда ему применят своё в следующий проход.
                string p = PackStore.Resolve(w.Collection, w.Orig);
                if (p != null && string.Equals(p, load.Path, StringComparison.OrdinalIgnoreCase))
                    Put(w.Mat, w.Id, w.Orig, load.Path, load.Tex);
            }

            // Only successful loads are counted here; fallbacks are counted in batchFallbacks, and
            // failed uploads are only logged.
            batchCount++;
            batchDecodeMs += job.Ms;
            batchUploadMs += pushMs;
            if (pushMs > batchWorstUploadMs) batchWorstUploadMs = pushMs;
            Plugin.Log.LogInfo("Exuvia: " + ShortName(load.Path) + " " + load.Tex.width +
                "x" + load.Tex.height + ", в фоне " + job.Ms.ToString("0") +
                " мс, в видеокарту " + pushMs.ToString("0.0") + " мс" +
                (load.Mips ? ", с мип-уровнями" : ""));
        }

        private static Stopwatch batchClock;
        private static int batchCount, batchFallbacks;
        private static double batchDecodeMs, batchUploadMs, batchWorstUploadMs;
        private static double batchCreateMs, batchWorstCreateMs;   // создание пустых текстур в потоке игры

        private static bool backgroundBroken;

        private static void BatchEnd()
        {
            // The summary is logged only once nothing is loading. Clearing batchClock then lets
            // the next StartLoad open a new batch.
            if (batchClock == null || loading.Count > 0) return;
            if (batchCount > 0 || batchFallbacks > 0)
            {
                Plugin.Log.LogInfo("Exuvia: текстуры скинов загружены в фоне: " + batchCount + " шт. за " +
                    batchClock.ElapsedMilliseconds + " мс (потоков до " + DecodeJobs.MaxThreads +
                    "; расшифровка суммарно " + batchDecodeMs.ToString("0") +
                    " мс — в фоне; отправка в видеокарту суммарно " + batchUploadMs.ToString("0") +
                    " мс, самая долгая " + batchWorstUploadMs.ToString("0.0") +
                    " мс; создание пустых текстур суммарно " + batchCreateMs.ToString("0") +
                    " мс, самое долгое " + batchWorstCreateMs.ToString("0.0") +
                    " мс — это заминки игры)" +
                    (batchFallbacks > 0 ? "; по-старому прочитано: " + batchFallbacks : ""));
            }
            batchClock = null;
        }

        // Дожидается конца всех заказанных расшифровок, но не дольше WaitAllLimitMs.
        private static void WaitAll()
        {
            // Each loop creates every queued texture, handles one finished job, and then checks
            // whether anything can still finish. When no job is outstanding, no result waits to be
            // pumped and nothing is queued, the remaining loads can never complete and are
            // abandoned.
            Stopwatch wait = Stopwatch.StartNew();
            while (true)
            {
                Kick(double.MaxValue);
                if (DecodeJobs.PumpOne()) continue;
                if (loading.Count == 0) break;
                if (DecodeJobs.Outstanding == 0)
                {
                    if (DecodeJobs.HasDone) continue;
                    if (toStart.Count > 0) continue;
                    Abandon("фоновые потоки не вернули");
                    break;
                }
                if (wait.ElapsedMilliseconds > WaitAllLimitMs)
                {
                    // Лучше сцена с наполовину готовыми текстурами, чем замёрзнувшая.
                    Plugin.Log.LogWarning("Exuvia: расшифровка в фоне идёт дольше " +
                        (WaitAllLimitMs / 1000) + " с — сцена откроется, не дожидаясь; текстуры наденутся по готовности.");
                    break;
                }
                // Waits on DecodeJobs.WaitDone with 20 between checks, so the loop does not spin
                // while threads decode.
                DecodeJobs.WaitDone(20);
            }
            BatchEnd();
        }

        /// <summary>
        /// 30000 ms, which the log divides by 1000 and prints as 30 s.
        /// </summary>
        private const int WaitAllLimitMs = 30000;

        // Сколько миллисекунд за кадр можно отдавать готовые текстуры в видеокарту.
        private const double UploadBudgetMs = 6;

        // Сколько миллисекунд за кадр можно создавать пустые текстуры.
        private const double CreateBudgetMs = 4;

        // Создаёт пустые текстуры для заявок из очереди, пока не выйдет срок.
        private static void Kick(double budgetMs)
        {
            // The budget is checked only after a creation, so a call creates at least one texture
            // when a valid request is queued. For example, with CreateBudgetMs 4 and 1.5 ms per
            // texture, the third creation ends at 4.5 ms and the loop stops.
            if (toStart.Count == 0) return;
            Stopwatch sw = Stopwatch.StartNew();
            while (toStart.Count > 0)
            {
                Loading load = toStart.Dequeue();
                Loading current;
                // Skips requests that were cancelled or replaced after they were queued.
                if (!loading.TryGetValue(load.Path, out current) || current != load) continue;
                double before = sw.Elapsed.TotalMilliseconds;
                if (!Begin(load))
                {
                    // Фоновая расшифровка не работает: всё ещё не начатое читается заново по-старому.
                    // Started loads stay listed, so Drain still pumps their jobs into Finish.
                    List<string> unstarted = new List<string>();
                    foreach (KeyValuePair<string, Loading> item in loading) if (!item.Value.Started) unstarted.Add(item.Key);
                    foreach (string key in unstarted) loading.Remove(key);
                    toStart.Clear();
                    needApply = true;
                    return;
                }
                double took = sw.Elapsed.TotalMilliseconds - before;
                batchCreateMs += took;
                if (took > batchWorstCreateMs) batchWorstCreateMs = took;
                if (sw.Elapsed.TotalMilliseconds >= budgetMs) break;
            }
        }

        // Принимает готовые расшифровки, пока не выйдет срок кадра.
        private static void Drain()
        {
            Stopwatch sw = Stopwatch.StartNew();
            // As in Kick, one finished job is handled before the 6 ms limit is checked.
            while (DecodeJobs.PumpOne())
                if (sw.Elapsed.TotalMilliseconds >= UploadBudgetMs) break;
            // Loads still listed while nothing is queued, running or waiting to be pumped would
            // never finish, so Abandon clears them.
            if (loading.Count > 0 && toStart.Count == 0 && DecodeJobs.Outstanding == 0 && !DecodeJobs.HasDone)
                Abandon("фоновые потоки не вернули");
            BatchEnd();
        }

        private static void CancelQueued()
        {
            // Заказы, которые фоновые потоки ещё не взяли, устарели вместе с версией.
            List<DecodeJob> dropped = DecodeJobs.DropQueued(jobOwner);
            for (int i = 0; i < dropped.Count; i++)
            {
                Loading load = dropped[i].Tag as Loading;
                if (load == null) continue;
                Loading current;
                if (loading.TryGetValue(load.Path, out current) && current == load)
                    loading.Remove(load.Path);
                if (load.Tex != null) UnityEngine.Object.Destroy(load.Tex);
            }
            // Queued requests have no texture yet, so they are only unregistered.
            while (toStart.Count > 0)
            {
                Loading load = toStart.Dequeue();
                Loading current;
                if (loading.TryGetValue(load.Path, out current) && current == load)
                    loading.Remove(load.Path);
            }
        }

        private static void Abandon(string why)
        {
            // This only forgets the requests. With loading empty, GetTexture in a later pass finds
            // no entry and requests the files again.
            Plugin.Log.LogWarning("Exuvia: " + why + " текстур: " + loading.Count + " — попробую загрузить их заново.");
            loading.Clear();
            toStart.Clear();
        }

        internal static void Shutdown()
        {
            DecodeJobs.Shutdown(1500);
        }

        // --- применение к материалам ---

        private static void PurgeDead()
        {
            // Material == null is also true for destroyed Unity objects, so records of unloaded
            // materials are dropped. IDs are collected first because a Dictionary cannot be
            // changed while it is being enumerated.
            List<int> dead = null;
            foreach (KeyValuePair<int, Rec> item in recs)
                if (item.Value.Mat == null)
                {
                    if (dead == null) dead = new List<int>();
                    dead.Add(item.Key);
                }
            if (dead != null) foreach (int id in dead) recs.Remove(id);
        }

        // Убирает из кэша давно не нужные текстуры, когда он превысил MaxCacheMb.
        private static void Trim()
        {
            if (cache.Count == 0) return;
            // RefreshIdle and Spare.Trim run even when the size limit is off (MaxCacheMb 0 or
            // less). The limit below counts only textures not marked Idle.
            RefreshIdle();
            Spare.Trim();
            if (MaxCacheMb <= 0) return;

            HashSet<string> live = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Rec r in recs.Values) if (r.Path != null) live.Add(r.Path);

            // 1500 MB gives 1572864000 bytes. Textures a material uses count toward the total but
            // are never evicted, so the cache can stay above the limit.
            long limit = MaxCacheMb * 1024L * 1024L;
            long total = 0;
            List<KeyValuePair<string, Cached>> candidates = new List<KeyValuePair<string, Cached>>();
            foreach (KeyValuePair<string, Cached> item in cache)
            {
                if (item.Value.Tex == null || item.Value.Idle) continue;
                total += item.Value.Bytes;
                if (!live.Contains(item.Key)) candidates.Add(item);
            }
            if (total <= limit) return;

            // The lowest Used goes first. Example with a limit of 1500 MB and a total of 1600 MB:
            // evicting A (Used 3, 80 MB) leaves 1520 MB, still over; evicting B (Used 7, 50 MB)
            // leaves 1470 MB, and the loop stops.
            candidates.Sort((a, b) => a.Value.Used.CompareTo(b.Value.Used));
            int evicted = 0;
            foreach (KeyValuePair<string, Cached> item in candidates)
            {
                if (total <= limit) break;
                total -= item.Value.Bytes;
                Evict(item.Key);
                evicted++;
            }
            if (evicted > 0)
                Plugin.Log.LogInfo("Exuvia: текстуры включённых скинов превысили " + MaxCacheMb +
                    " МБ, убрано давно не нужных: " + evicted);
        }

        /// <summary>
        /// Starting at -1 makes the first Tick run Apply whenever PackStore.Version is zero or
        /// above.
        /// </summary>
        private static int seenVersion = -1;

        /// <summary>
        /// When false, GetTexture never requests background loads, and every miss is decoded by
        /// DecodeSync.
        /// </summary>
        internal static bool Background = true;

        /// <summary>
        /// Zero or less turns off Trim's size limit.
        /// </summary>
        internal static int MaxCacheMb = 1500;

        // Текстуры, которые не нужны ни включённым скинам, ни материалам, помечаются как запас.
        internal static void RefreshIdle()
        {
            if (cache.Count == 0) return;

            // A path is idle when PackStore.EnabledPaths lacks it and no record points at it. Idle
            // entries holding a texture are kept and flagged. Idle entries without one, such as
            // Failed markers, are evicted so that enabling the skin again retries the file.
            HashSet<string> enabled = PackStore.EnabledPaths();
            HashSet<string> live = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Rec r in recs.Values) if (r.Path != null) live.Add(r.Path);
            List<string> dropped = null;
            foreach (KeyValuePair<string, Cached> item in cache)
            {
                bool idle = !enabled.Contains(item.Key) && !live.Contains(item.Key);
                item.Value.Idle = idle && item.Value.Tex != null;
                if (idle && item.Value.Tex == null)
                {
                    if (dropped == null) dropped = new List<string>();
                    dropped.Add(item.Key);
                }
            }
            if (dropped != null) foreach (string key in dropped) Evict(key);
        }

        internal static long SpareBytes
        {
            // Sums Bytes over idle entries that still hold a texture, as flagged by the last
            // RefreshIdle.
            get { long s = 0; foreach (Cached e in cache.Values) if (e.Idle && e.Tex != null) s += e.Bytes; return s; }
        }

        internal static long OldestSpare
        {
            get
            {
                // Stays long.MaxValue when no idle texture exists.
                long o = long.MaxValue;
                foreach (Cached c in cache.Values)
                    if (c.Idle && c.Tex != null && c.Used < o) o = c.Used;
                return o;
            }
        }

        internal static bool EvictOldestSpare()
        {
            // Picks the idle texture with the lowest Used stamp and returns false when there is
            // none.
            string key = null;
            long oldest = long.MaxValue;
            foreach (KeyValuePair<string, Cached> item in cache)
                if (item.Value.Idle && item.Value.Tex != null && item.Value.Used < oldest)
                {
                    oldest = item.Value.Used;
                    key = item.Key;
                }
            if (key == null) return false;
            Evict(key);
            return true;
        }

        private static void Evict(string path)
        {
            Cached e;
            if (!cache.TryGetValue(path, out e)) return;
            // The texture is destroyed along with the entry, and any material still showing it
            // would lose it; this is why Trim leaves paths in use alone.
            if (e.Tex != null) UnityEngine.Object.Destroy(e.Tex);
            cache.Remove(path);
        }

        private static void FlushGraveyard()
        {
            foreach (Texture2D t in graveyard)
                if (t != null) UnityEngine.Object.Destroy(t);
            graveyard.Clear();
        }

        internal static int LoadingCount { get { return loading.Count; } }

        internal static int AppliedCount { get { return recs.Count; } }

        internal static int CachedCount
        {
            get { int n = 0; foreach (Cached c in cache.Values) if (c.Tex != null) n++; return n; }
        }

        internal static double CachedMegabytes
        {
            get
            {
                double size = 0;
                foreach (Cached c in cache.Values)
                    if (c.Tex != null) size += c.Bytes;
                // Divides by 1048576; for example, one 1024x1024 texture with mips (5592405 bytes)
                // gives about 5.33 MB.
                return size / (1024.0 * 1024.0);
            }
        }

        /// <summary>
        /// Set by Request and by a failed Begin in Kick, and cleared at the start of Apply.
        /// </summary>
        private static bool needApply;
        private static int pass;

        /// <summary>
        /// Copied from the last Apply's ctx.Pending. While it is true, Tick repeats Apply once no
        /// load remains.
        /// </summary>
        internal static bool Pending;
        /// <summary>
        /// Set when a result lands in the cache from Finish, so Tick runs a pass once loading is
        /// empty.
        /// </summary>
        private static bool fresh;

        // Проход по материалам делается в следующем Tick, а не сразу.
        internal static void Request()
        {
            needApply = true;
        }

        internal static void Tick(double budgetMs)
        {
            // Loading work runs first, so textures finished this frame are in the cache before any
            // pass.
            if (loading.Count > 0) { Kick(CreateBudgetMs); Drain(); }
            // The full pass runs on Request, on a PackStore version change, or when loading is
            // empty and either a result arrived or the last pass left materials waiting. While
            // loads are running, Finish serves waiters instead.
            if (needApply || seenVersion != PackStore.Version || (loading.Count == 0 && (fresh || Pending)))
                Apply(budgetMs);
        }

        internal static void Apply(double budgetMs)
        {
            needApply = false;
            fresh = false;
            bool versionChanged = seenVersion != PackStore.Version;
            seenVersion = PackStore.Version;
            pass++;

            // Requests that no thread has taken belong to the old set of skins and are dropped.
            // This pass requests again whatever it still needs.
            if (versionChanged) CancelQueued();

            // With nothing enabled and nothing to undo, cache or wait on, the scan of every
            // collection is skipped.
            if (PackStore.EnabledCount == 0 && recs.Count == 0 && cache.Count == 0 && loading.Count == 0)
            {
                Pending = false;
                return;
            }

            Ctx ctx = new Ctx();
            ctx.Sw = Stopwatch.StartNew();
            ctx.Budget = budgetMs;
            try
            {
                Pass(ctx);
                // A budget of 1e6 ms or more means a blocking apply. It waits for background
                // decodes, then runs a second pass with Pending cleared, which picks up the
                // results and reports only what still waits.
                if (budgetMs >= 1e6 && loading.Count > 0)
                {
                    WaitAll();
                    ctx.Pending = false;
                    Pass(ctx);
                }
                PurgeDead();
                // Trim runs only when no material waits. FlushGraveyard comes last, so old
                // textures are destroyed after this pass has repointed materials.
                if (!ctx.Pending) Trim();
                FlushGraveyard();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Exuvia: ошибка при применении скинов: " + e);
            }
            // This is assigned even after an exception, so Pending reflects how far a failed pass
            // got.
            Pending = ctx.Pending;

            if (ctx.Applied > 0 || ctx.Restored > 0 || ctx.Decoded > 0)
                Plugin.Log.LogInfo("Exuvia: применено " + ctx.Applied + ", возвращено " + ctx.Restored +
                    ", расшифровано PNG " + ctx.Decoded + ", ждут " + (ctx.Pending ? "да" : "нет") +
                    ", " + ctx.Sw.ElapsedMilliseconds + " мс");
        }

        private static void Pass(Ctx ctx)
        {
            // FindObjectsOfTypeAll also returns assets and inactive objects, so collections
            // outside the active scene are processed too.
            tk2dSpriteCollectionData[] all = Resources.FindObjectsOfTypeAll<tk2dSpriteCollectionData>();
            for (int i = 0; i < all.Length; i++)
            {
                tk2dSpriteCollectionData data = all[i];
                if (data == null) continue;
                string collection = data.name;
                Material[] shared = data.materials;
                Process(shared, collection, ctx);
                Material[] own = data.materialInsts;
                // materialInsts is walked separately only when it is a different array, because
                // the same reference would be walked twice.
                if (own != null && own != shared) Process(own, collection, ctx);
            }
        }

        private static void Process(Material[] mats, string collection, Ctx ctx)
        {
            if (mats == null) return;
            for (int i = 0; i < mats.Length; i++)
            {
                Material m = mats[i];
                if (m == null) continue;
                int id = m.GetInstanceID();
                Rec rec;
                bool hasRec = recs.TryGetValue(id, out rec);

                // A changed material already shows a skin texture, so its original name comes from
                // the record; a new material uses its main texture's name. Materials without a
                // name are skipped.
                string orig = hasRec ? rec.OrigName : MainTexName(m);
                if (string.IsNullOrEmpty(orig)) continue;

                string path = PackStore.Resolve(collection, orig);
                if (path == null)
                {
                    // Скин выключен — материалу возвращается родная картинка.
                    if (hasRec)
                    {
                        if (rec.Original != null) m.mainTexture = rec.Original;
                        recs.Remove(id);
                        ctx.Restored++;
                    }
                    continue;
                }
                // The game texture serves as the template: Dress copies its filter, wrap and aniso
                // settings, and StartLoad reads its mip count.
                Texture template = hasRec ? rec.Original : m.mainTexture;

                bool later;
                Texture2D replacement = GetTexture(path, orig, template, ctx, out later);
                // When later comes from the frame budget, no load exists and no waiter is added;
                // only ctx.Pending brings the material back on a later pass.
                if (later)
                {
                    ctx.Pending = true;
                    Loading load;
                    if (loading.TryGetValue(path, out load)) AddWaiter(load, m, id, collection, orig);
                }
                if (replacement == null) continue;

                if (Put(m, id, orig, path, replacement)) ctx.Applied++;
            }
        }

        // Подменяет картинку в одном материале и запоминает родную.
        // Отвечает, поменялась ли картинка.
        private static bool Put(Material material, int id, string orig, string path, Texture2D tex)
        {
            Rec rec;
            if (!recs.TryGetValue(id, out rec))
            {
                rec = new Rec();
                rec.Mat = material;
                // The original is recorded only on the first change, so later skin swaps never
                // overwrite the game texture kept for restoring.
                rec.Original = material.mainTexture;
                rec.OrigName = orig;
                recs[id] = rec;
            }
            rec.Path = path;

            // Returns false without assigning when the texture is already set, so repeated passes
            // do not count it as applied.
            if (material.mainTexture == tex) return false;
            material.mainTexture = tex;
            return true;
        }

        private static void AddWaiter(Loading load, Material material, int id, string collection, string orig)
        {
            // A material asking again on a later pass is not added twice; matching is by instance
            // ID.
            for (int i = 0; i < load.Waiters.Count; i++)
                if (load.Waiters[i].Id == id) return;
            Waiter w = new Waiter();
            w.Mat = material;
            w.Id = id;
            w.Collection = collection;
            w.Orig = orig;
            load.Waiters.Add(w);
        }

        // Родная картинка игры для материала.
        internal static Texture NativeOf(Material material)
        {
            if (material == null) return null;
            Rec rec;
            if (recs.TryGetValue(material.GetInstanceID(), out rec) && rec.Original != null)
                return rec.Original;
            // Falls back to the current main texture for a material that was never changed, and
            // returns null when it has no _MainTex property.
            if (!material.HasProperty("_MainTex")) return null;
            return material.mainTexture;
        }

        private static string MainTexName(Material material)
        {
            if (!material.HasProperty("_MainTex")) return null;
            Texture t = material.mainTexture;
            return t != null ? t.name : null;
        }

        // Текстура скина для файла. later=true — картинка ещё расшифровывается
        // или не уложилась в срок кадра, её применят позже.
        private static Texture2D GetTexture(string path, string origName, Texture template, Ctx ctx, out bool later)
        {
            later = false;

            long len, ticks;
            try
            {
                // Length and UTC last write time identify the file version. A missing or
                // unreadable file yields null, and the material keeps whatever texture it has.
                FileInfo fi = new FileInfo(path);
                if (!fi.Exists) return null;
                len = fi.Length;
                ticks = fi.LastWriteTimeUtc.Ticks;
            }
            catch (Exception) { return null; }

            Texture2D stale = null;
            Cached cached;
            if (cache.TryGetValue(path, out cached))
            {
                // A hit needs both values to match. Any change makes the cached texture stale, and
                // it is still returned while the new version loads.
                if (cached.Len == len && cached.Ticks == ticks)
                {
                    if (cached.Failed) return null;
                    if (cached.Tex != null)
                    {
                        // Refreshes the stamp that Trim orders eviction by.
                        cached.Used = Spare.Next();
                        return cached.Tex;
                    }
                }
                else
                {
                    stale = cached.Tex;
                }
            }

            // A load for this path that is already running, or one started now, answers later; the
            // stale texture, possibly null, stands in meanwhile.
            if (loading.ContainsKey(path) || (Background && !backgroundBroken && StartLoad(path, len, ticks, origName, template)))
            {
                later = true;
                return stale;
            }

            // Once a main-thread decode has pushed this pass past its budget, the remaining misses
            // wait for a later pass.
            if (ctx.OutOfBudget)
            {
                later = true;
                return stale;
            }

            return DecodeSync(path, len, ticks, origName, template, stale, ctx);
        }

        // Читает и расшифровывает PNG в главном потоке — запасной путь, если фоновой расшифровки нет.
        private static Texture2D DecodeSync(string path, long len, long ticks, string origName,
                                            Texture template, Texture2D stale, Ctx ctx)
        {
            Stopwatch sw = Stopwatch.StartNew();
            Texture2D tex = null;
            string problem = null;
            try
            {
                byte[] data = File.ReadAllBytes(path);
                // LoadImage resizes the 2x2 placeholder to the PNG's size; passing true makes the
                // texture no longer readable after the upload.
                tex = new Texture2D(2, 2);
                if (!ImageConversion.LoadImage(tex, data, true))
                {
                    problem = "Unity не смог прочитать PNG";
                    UnityEngine.Object.Destroy(tex);
                    tex = null;
                }
            }
            catch (Exception e)
            {
                problem = e.Message;
                if (tex != null) UnityEngine.Object.Destroy(tex);
                tex = null;
            }

            Cached entry = new Cached();
            entry.Len = len;
            entry.Ticks = ticks;

            // A failed decode keeps the stale texture under the new length and time when there is
            // one; otherwise it stores a Failed marker. Either way, the file is not retried until
            // it changes.
            if (tex == null)
            {
                Plugin.Log.LogWarning("Exuvia: " + path + ": " + problem);
                if (stale != null) { entry.Tex = stale; entry.Bytes = SizeOf(stale); cache[path] = entry; return stale; }
                entry.Failed = true;
                cache[path] = entry;
                return null;
            }
            if (stale != null) graveyard.Add(stale);

            Dress(tex, origName, template);

            entry.Tex = tex;
            entry.Used = Spare.Next();
            entry.Bytes = SizeOf(tex);
            cache[path] = entry;
            Plugin.Log.LogInfo("Exuvia: " + ShortName(path) + " " + tex.width + "x" + tex.height +
                ", " + sw.ElapsedMilliseconds + " мс (в главном потоке)");

            if (ctx != null)
            {
                ctx.Decoded++;
                // The check runs after the decode, so one decode always completes even if it alone
                // exceeds the budget. For example, with a 5 ms budget, a decode ending at 7 ms
                // sets OutOfBudget and later misses wait.
                if (ctx.Sw.Elapsed.TotalMilliseconds > ctx.Budget)
                    ctx.OutOfBudget = true;
            }
            return tex;
        }

        // Текстура скина получает имя родной картинки и её режимы.
        private static void Dress(Texture2D texture, string origName, Texture template)
        {
            texture.name = origName;
            // HideAndDontSave keeps Unity from saving the texture with scenes or unloading it as
            // an unused asset. Without a template, only the name and these flags are set.
            texture.hideFlags = HideFlags.HideAndDontSave;
            if (template != null)
            {
                texture.filterMode = template.filterMode;
                texture.wrapMode = template.wrapMode;
                texture.anisoLevel = template.anisoLevel;
            }
        }

        private static long SizeOf(Texture2D texture)
        {
            // This estimates 4 bytes per pixel, and a mip chain adds about a third. 1024x1024
            // gives 4194304 bytes, or 16777216 / 3 = 5592405 with mips.
            long size = (long)texture.width * texture.height * 4;
            if (texture.mipmapCount > 1) size = size * 4 / 3;
            return size;
        }

        private static string ShortName(string path)
        {
            // Parent folder plus file name; for example, skins\pack\hero.png logs as
            // pack\hero.png.
            return Path.GetFileName(Path.GetDirectoryName(path)) + "\\" + Path.GetFileName(path);
        }
    }
}
