/*
 * Replaces the pictures of 2D Toolkit sprite collections with pictures chosen from enabled packs,
 * and puts the originals back when the choice changes. Each Tick re-reads the game conditions, and
 * when the choice changes Scan matches every loaded collection to a Build, which is a set of
 * packed sheets keyed by collection and signature. Start packs the files, and the sheets are
 * filled either by background page jobs that write into native texture memory or a slot at a time
 * on the main thread within a time budget. Once a Build is Ready, ApplyTo rewrites each matching
 * definition's uvs, positions and material and keeps the old values in a DefRec for Restore.
 * Builds that are no longer chosen are retired and then, once unused, moved to the spare cache or
 * destroyed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx.Logging;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.SceneManagement;

namespace Exuvia
{
    /// <summary>
    /// Подмена картинок спрайтов. Набор картинок можно менять прямо во время игры;
    /// смена набора отдаётся в фоновый поток, в нём же собирается лист, а в
    /// видеокарту он уходит отдельным действием уже в игровом потоке.
    /// </summary>
    internal static class SpriteEngine
    {
        /// <summary>
        /// Largest sheet side, passed to Packer.Pack as the page limit; pictures that do not fit
        /// are reported in TooBig and left out.
        /// </summary>
        private const int MaxPage = 4096;
        /// <summary>
        /// Gap passed to Packer.Pack as padding between packed pictures.
        /// </summary>
        private const int Pad = 2;
        /// <summary>
        /// Intervals in seconds of unscaled time: a full Scan at least every second, a condition
        /// check every half second, and sprite redraws at most every 0.3 s while sheets are still
        /// being built.
        /// </summary>
        private const float ScanEvery = 1f;
        private const float CondEvery = 0.5f;
        private const float RefreshEvery = 0.3f;

        /// <summary>
        /// Active replacements, keyed by the collection's instance ID; each holds one reference on
        /// its Build.
        /// </summary>
        private static readonly Dictionary<int, Applied> applied = new Dictionary<int, Applied>();
        /// <summary>
        /// Builds currently chosen, one per collection name, compared case-insensitively. A Build
        /// leaves this map only through Retire or by being handed back out by GetBuild.
        /// </summary>
        private static readonly Dictionary<string, Build> builds =
            new Dictionary<string, Build>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Builds no longer chosen but still referenced or still running jobs; Cleanup empties them
        /// into spare or destroys them.
        /// </summary>
        private static readonly List<Build> retired = new List<Build>();
        /// <summary>
        /// Ready builds kept for reuse, keyed by Build.Key (collection, newline, signature).
        /// </summary>
        private static readonly Dictionary<string, Build> spare = new Dictionary<string, Build>(StringComparer.OrdinalIgnoreCase);
        private static Dictionary<string, Wanted> wanted = new Dictionary<string, Wanted>(StringComparer.OrdinalIgnoreCase);
        private static string wantedState = "";
        /// <summary>
        /// Number of page jobs handed to DecodeJobs whose PageDone has not yet run, across all
        /// builds; Pump uses it to spot a stall.
        /// </summary>
        private static int jobsOut;
        /// <summary>
        /// Once set, every later Start fills its sheets on the main thread.
        /// </summary>
        private static bool backgroundBroken;
        /// <summary>
        /// Instance IDs of collections that were changed since the last RefreshSprites, whether by
        /// a new replacement or by a restore.
        /// </summary>
        private static readonly HashSet<int> touched = new HashSet<int>();
        private static float nextScan;
        private static float nextCond;
        private static float nextRefresh;
        /// <summary>
        /// True at start-up so the first Tick scans at once.
        /// </summary>
        private static bool needScan = true;
        /// <summary>
        /// One reused texture that Decode loads every file into before copying the pixels to the
        /// sheet.
        /// </summary>
        private static Texture2D scratch;
        /// <summary>
        /// Conditions already warned about, so each unknown condition is logged only once.
        /// </summary>
        private static readonly List<string> lastUnknown = new List<string>();

        /// <summary>
        /// Progress written by Work: Busy while any chosen build is unfinished, plus the decoded
        /// and total slot counts over started builds.
        /// </summary>
        internal static bool Busy;
        internal static int DoneSprites;
        internal static int TotalSprites;

        /// <summary>
        /// Last values read by ReadGameState, never null.
        /// </summary>
        internal static string Crest = "";
        internal static string Scene = "";

        /// <summary>
        /// Оригинальная картинка спрайта — до нашей подмены. Для чужой подмены:
        /// ведь def.materialInst уже наш, и она иначе примет его за игровой.
        /// </summary>
        internal static void OriginalOf(tk2dSpriteDefinition def, out Vector2[] uvs, out tk2dSpriteDefinition.FlipMode flipped, out Material material)
        {
            // The definition's current values are the default answer; they are replaced by the
            // saved ones only when some Applied record holds this exact definition object. When
            // that record has no saved MatInst, def.material is used, and when both are null the
            // current material is kept.
            uvs = def.uvs;
            flipped = def.flipped;
            material = def.material != null ? def.material : def.materialInst;
            foreach (Applied record in applied.Values)
            {
                foreach (DefRec rec in record.Recs)
                {
                    if (rec.Def != def)
                    {
                        continue;
                    }
                    uvs = rec.Uvs;
                    flipped = rec.Flipped;
                    Material original = rec.MatInst != null ? rec.MatInst : def.material;
                    if (original != null)
                    {
                        material = original;
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Rewrites every definition in the collection that has a finished slot in the build,
        /// saving the old values in a DefRec first. The record is stored, and the build reference
        /// counted, only if at least one definition was changed.
        /// </summary>
        private static void ApplyTo(tk2dSpriteCollectionData collection, int id, Build build)
        {
            Stopwatch clock = Stopwatch.StartNew();
            Applied record = new Applied();
            record.Coll = collection;
            record.Build = build;
            int skipped = 0;
            int resized = 0;
            int rotated = 0;
            // Первое слово имени материала — по одному разу на материал.
            Dictionary<int, string> wordOf = new Dictionary<int, string>();
            P2[] sourcePts = new P2[4];
            P2[] destPts = new P2[4];
            P2[] newUvs = new P2[4];
            P2[] atlasUvs = new P2[4];
            // Definitions are skipped with no count when they have no name or material, when no
            // slot matches, or when the slot was never decoded; they are counted as skipped only
            // when they lack four positions or four uvs.
            tk2dSpriteDefinition[] definitions = collection.spriteDefinitions;
            foreach (tk2dSpriteDefinition def in definitions)
            {
                if (def == null || string.IsNullOrEmpty(def.name))
                {
                    continue;
                }
                // The material that is shown now is the one copied for our version, while the word
                // is taken from the shared material when there is one.
                Material original = def.materialInst != null ? def.materialInst : def.material;
                if (original == null)
                {
                    continue;
                }
                Material spaceMat = def.material != null ? def.material : original;
                var mid = spaceMat.GetInstanceID();
                string word;
                if (!wordOf.TryGetValue(mid, out word))
                {
                    word = FirstWord(spaceMat.name).ToLowerInvariant();
                    wordOf[mid] = word;
                }
                string key = def.name.ToLowerInvariant();
                Slot slot;
                // Имя с первым словом материала важнее общего.
                if (!build.Slots.TryGetValue(word + "|" + key, out slot) && !build.ByName.TryGetValue(key, out slot))
                {
                    continue;
                }
                if (!slot.Done)
                {
                    continue;
                }
                if (def.positions == null || def.positions.Length != 4 || def.uvs == null || def.uvs.Length != 4)
                {
                    // Only quads are rewritten, because the geometry helpers below work on exactly
                    // four corners.
                    skipped++;
                    continue;
                }
                // Как картинка лежит в атласе: сейчас — по углу или как есть.
                bool flipped = def.flipped != tk2dSpriteDefinition.FlipMode.None;
                // The flip mode is encoded for SpriteGeometry.Uvs: Tk2d gives 1, TPackerCW gives
                // 2, and any other mode gives 0.
                int fmode = def.flipped == tk2dSpriteDefinition.FlipMode.Tk2d ? 1
                          : def.flipped == tk2dSpriteDefinition.FlipMode.TPackerCW ? 2 : 0;
                for (int i = 0; i < 4; i++)
                {
                    sourcePts[i] = new P2(def.positions[i].x, def.positions[i].y);
                    atlasUvs[i] = new P2(def.uvs[i].x, def.uvs[i].y);
                }
                // The picture's size in the atlas stays 0×0 when the material has no native
                // texture, and in that case the positions are never stretched.
                int asW = 0;
                int asH = 0;
                Texture atlasTex = Engine.NativeOf(original);
                if (atlasTex != null)
                {
                    int w;
                    int h;
                    SpriteGeometry.AtlasRect(atlasUvs, atlasTex.width, atlasTex.height, out w, out h);
                    // A picture rotated in the atlas has its width and height swapped, so the size
                    // is compared with the replacement picture the way it appears on screen.
                    asW = flipped ? h : w;
                    asH = flipped ? w : h;
                }
                string warn;
                // Positions are replaced only when the atlas size is known and Place returns true;
                // otherwise only the uvs and material change.
                bool stretched = asW > 0 && asH > 0
                    && SpriteGeometry.Place(sourcePts, asW, asH, slot.W, slot.H,
                        slot.File.Anchor, slot.File.PivotX, slot.File.PivotY, flipped, destPts, out warn);
                if (flipped)
                {
                    rotated++;
                }
                Texture2D page = build.Pages[slot.Page];
                // The slot rectangle is turned into page fractions. For example, X=100 and W=50 on
                // a 1024-wide page give u from 0.0977 to 0.1465.
                float uLeft = (float)slot.X / page.width;
                float uRight = (float)(slot.X + slot.W) / page.width;
                float vTop = (float)slot.Y / page.height;
                float vBottom = (float)(slot.Y + slot.H) / page.height;
                SpriteGeometry.Uvs(atlasUvs, fmode, uLeft, vTop, uRight, vBottom, newUvs);
                DefRec rec = new DefRec();
                rec.Def = def;
                // The record keeps the original array references, so the arrays given to the
                // definition afterwards must be new ones. Writing into def.uvs in place would also
                // change the saved copy that Restore puts back.
                rec.Uvs = def.uvs;
                rec.Positions = def.positions;
                rec.MatInst = def.materialInst;
                rec.Flipped = def.flipped;
                // Ours is the material Intact and Restore compare against to tell whether the
                // replacement is still in place.
                rec.Ours = MaterialFor(build, original, slot.Page, atlasTex);
                record.Recs.Add(rec);
                // На каждый спрайт по новому массиву.
                Vector2[] u = new Vector2[4];
                for (int i = 0; i < 4; i++)
                {
                    u[i] = new Vector2(newUvs[i].X, newUvs[i].Y);
                }
                def.uvs = u;
                if (stretched)
                {
                    Vector3[] p = new Vector3[4];
                    for (int i = 0; i < 4; i++)
                    {
                        p[i] = new Vector3(destPts[i].X, destPts[i].Y, def.positions[i].z);
                    }
                    def.positions = p;
                    resized++;
                }
                // The flip mode has already gone into Uvs as fmode, so the definition is marked
                // unflipped for our sheet.
                def.flipped = tk2dSpriteDefinition.FlipMode.None;
                def.materialInst = rec.Ours;
            }
            if (record.Recs.Count == 0)
            {
                return;
            }
            // One reference per applied collection; Restore and Scan's removal of destroyed
            // collections give it back through Release.
            build.Refs++;
            applied[id] = record;
            touched.Add(id);
            Plugin.Log.LogInfo("Exuvia: " + collection.name + ": подменено спрайтов " + record.Recs.Count
                + " из " + definitions.Length + (resized > 0 ? ", увеличенных " + resized : "")
                + (rotated > 0 ? ", повёрнутых в атласе " + rotated : "")
                + (skipped > 0 ? ", пропущено со сложной формой " + skipped : "")
                + ", " + clock.Elapsed.TotalMilliseconds.ToString("0.0") + " мс");
        }

        /// <summary>
        /// Свой материал — копия исходного с листом вместо атласа. Писать лист
        /// прямо в исходный материал нельзя: он общий у коллекции.
        /// По одному на исходный материал и лист.
        /// </summary>
        private static Material MaterialFor(Build build, Material original, int page, Texture template)
        {
            // The key combines the material's instance ID shifted up 8 bits with the page number.
            // For example, ID 5 on page 1 gives 1280 ^ 1 = 1281.
            long key = ((long)original.GetInstanceID() << 8) ^ (uint)page;
            Material m;
            if (build.Mats.TryGetValue(key, out m) && m != null)
            {
                return m;
            }
            // The copy starts with all of the original's shader settings; only its main texture is
            // switched to the sheet. The sheet takes over the atlas's filter and anisotropic
            // settings when an atlas texture is known.
            m = new Material(original);
            m.name = original.name;
            // The copy is neither saved nor shown in the hierarchy; it is destroyed only through
            // Dispose of its build.
            m.hideFlags = HideFlags.HideAndDontSave;
            Texture2D tex = build.Pages[page];
            if (template != null)
            {
                tex.filterMode = template.filterMode;
                tex.anisoLevel = template.anisoLevel;
            }
            m.mainTexture = tex;
            build.Mats[key] = m;
            return m;
        }

        /// <summary>
        /// Действует ли наша подмена до сих пор? Проверяем оба края, не только начало.
        /// </summary>
        private static bool Intact(Applied record)
        {
            // Only the first and last replaced definitions are checked. If either no longer shows
            // our material, Scan restores the whole collection and applies it again.
            if (record.Recs.Count == 0)
            {
                return true;
            }
            DefRec first = record.Recs[0];
            DefRec last = record.Recs[record.Recs.Count - 1];
            return first.Def.materialInst == first.Ours && last.Def.materialInst == last.Ours;
        }

        private static void Restore(Applied record, int id)
        {
            foreach (DefRec rec in record.Recs)
            {
                rec.Def.uvs = rec.Uvs;
                rec.Def.positions = rec.Positions;
                rec.Def.flipped = rec.Flipped;
                // Our saved material is put back only when the definition still shows our copy or
                // nothing, so a material set by someone else after us is left as it is. Uvs,
                // positions and flip mode are always put back.
                if (rec.Def.materialInst == rec.Ours || rec.Def.materialInst == null)
                {
                    rec.Def.materialInst = rec.MatInst;
                }
            }
            applied.Remove(id);
            // The collection is marked so RefreshSprites rebuilds its sprites with the original
            // pictures.
            touched.Add(id);
            Release(record.Build);
        }

        private static void Release(Build build)
        {
            build.Refs--;
        }

        private static void Retire(Build build)
        {
            // Retiring the same build twice is ignored, so it is never listed twice.
            if (retired.Contains(build))
            {
                return;
            }
            // An unfinished build with pending jobs is cancelled, and its queued jobs are removed
            // from both job counts. Jobs that are already running see Cancel in PageWork and still
            // pass through PageDone, which lowers the counts.
            if (!build.Ready && build.JobsOut > 0)
            {
                build.Cancel = true;
                List<DecodeJob> queued = DecodeJobs.DropQueued(build);
                build.JobsOut -= queued.Count;
                jobsOut -= queued.Count;
            }
            retired.Add(build);
        }

        /// <summary>
        /// Перерисовывает спрайты на сцене, чьи коллекции подменены или возвращены.
        /// </summary>
        private static void RefreshSprites()
        {
            int count = 0;
            Stopwatch clock = Stopwatch.StartNew();
            // touched is cleared in finally, so a failure during the search does not make the next
            // Tick try the same set again.
            try
            {
                // Inactive sprites are included so they also show the right picture when they are
                // enabled.
                tk2dBaseSprite[] sprites = UnityEngine.Object.FindObjectsByType<tk2dBaseSprite>(
                    FindObjectsInactive.Include, FindObjectsSortMode.None);
                foreach (tk2dBaseSprite sprite in sprites)
                {
                    if (sprite == null)
                    {
                        continue;
                    }
                    tk2dSpriteCollectionData collection = sprite.Collection;
                    if (collection == null || !touched.Contains(collection.GetInstanceID()))
                    {
                        continue;
                    }
                    // Sprites without a built mesh are skipped.
                    MeshFilter mesh = sprite.GetComponent<MeshFilter>();
                    if (mesh == null || mesh.sharedMesh == null)
                    {
                        continue;
                    }
                    // One failing sprite is logged and the rest are still rebuilt.
                    try
                    {
                        sprite.ForceBuild();
                        count++;
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning("Exuvia: не перерисовался спрайт " + sprite.name + ": " + ex.Message);
                    }
                }
            }
            finally
            {
                touched.Clear();
            }
            if (count > 0)
            {
                Plugin.Log.LogInfo("Exuvia: перерисовано спрайтов на сцене: " + count
                    + " за " + clock.Elapsed.TotalMilliseconds.ToString("0.0") + " мс");
            }
        }

        /// <summary>
        /// Списанные наборы, которыми больше никто не пользуется: готовые — в запас,
        /// остальные уничтожаются.
        /// </summary>
        private static void Cleanup()
        {
            bool changed = false;
            // The loop runs backwards because entries are removed while it iterates. A build waits
            // here while any collection still uses it or any of its jobs is still out.
            for (int i = retired.Count - 1; i >= 0; i--)
            {
                Build build = retired[i];
                if (build.Refs > 0 || build.JobsOut > 0)
                {
                    continue;
                }
                retired.RemoveAt(i);
                // Only a complete, never-cancelled, keyed build is kept, and only when the spare
                // budget is above zero; anything else is destroyed.
                if (build.Ready && !build.Cancel && !build.Disposed && build.Key != null && Spare.BudgetMb > 0)
                {
                    // Свежий экземпляр того же набора картинок: старый в запасе больше не нужен.
                    Build old;
                    // A newer instance with the same key replaces the one already kept, and the
                    // older one is destroyed.
                    if (spare.TryGetValue(build.Key, out old) && !ReferenceEquals(old, build))
                    {
                        Dispose(old);
                    }
                    // The stamp from Spare.Next orders spares by when they were last put aside;
                    // EvictOldestSpare removes the smallest stamp first.
                    build.Used = Spare.Next();
                    spare[build.Key] = build;
                    changed = true;
                }
                else
                {
                    Dispose(build);
                }
            }
            if (changed)
            {
                Spare.Trim();
            }
        }

        /// <summary>
        /// Four bytes per pixel, since the sheets are RGBA with 8 bits per channel; for example,
        /// one 2048×2048 sheet counts as 16 MiB.
        /// </summary>
        internal static long SpareBytes
        {
            get
            {
                long pixels = 0;
                foreach (Build build in spare.Values)
                {
                    pixels += build.Pixels;
                }
                return pixels * 4;
            }
        }

        internal static long OldestSpare
        {
            get
            {
                // Returns long.MaxValue when there are no spares.
                long oldest = long.MaxValue;
                foreach (Build build in spare.Values)
                {
                    if (build.Used < oldest)
                    {
                        oldest = build.Used;
                    }
                }
                return oldest;
            }
        }

        /// <summary>
        /// Самый давний запас — первый на вычистку.
        /// </summary>
        internal static bool EvictOldestSpare()
        {
            // Returns false when there is nothing to evict.
            Build oldest = null;
            foreach (Build build in spare.Values)
            {
                if (oldest == null || build.Used < oldest.Used)
                {
                    oldest = build;
                }
            }
            if (oldest == null)
            {
                return false;
            }
            spare.Remove(oldest.Key);
            Dispose(oldest);
            return true;
        }

        /// <summary>
        /// The Disposed flag makes a second call do nothing and lets GetBuild and Cleanup skip
        /// builds that were already destroyed.
        /// </summary>
        private static void Dispose(Build build)
        {
            if (build.Disposed)
            {
                return;
            }
            build.Disposed = true;
            foreach (Material m in build.Mats.Values)
            {
                if (m != null)
                {
                    UnityEngine.Object.Destroy(m);
                }
            }
            foreach (Texture2D tex in build.Pages)
            {
                if (tex != null)
                {
                    UnityEngine.Object.Destroy(tex);
                }
            }
            build.Mats.Clear();
            build.Pages.Clear();
        }

        private static string FirstWord(string s)
        {
            // Returns the text up to the first space. A name with no space, or one that starts
            // with a space, comes back whole; for example, "a b" gives "a" and " a" stays " a".
            if (s == null)
            {
                return "";
            }
            int space = s.IndexOf(' ');
            if (space <= 0)
            {
                return s;
            }
            return s.Substring(0, space);
        }

        internal static int AppliedSprites
        {
            get
            {
                int count = 0;
                foreach (Applied record in applied.Values)
                {
                    count += record.Recs.Count;
                }
                return count;
            }
        }

        /// <summary>
        /// Сколько памяти уже занято целиком, не только запасом: листы действующих,
        /// списанных и запасных наборов.
        /// </summary>
        internal static double Megabytes
        {
            get
            {
                // Chosen builds count only after Start has reserved their sheets, while retired
                // and spare builds always count. The result is in MiB at four bytes per pixel.
                long pixels = 0;
                foreach (Build build in builds.Values)
                {
                    if (build.Started)
                    {
                        pixels += build.Pixels;
                    }
                }
                foreach (Build build in retired)
                {
                    pixels += build.Pixels;
                }
                foreach (Build build in spare.Values)
                {
                    pixels += build.Pixels;
                }
                return pixels * 4d / (1024d * 1024d);
            }
        }

        /// <summary>
        /// The next Tick re-reads the conditions and scans, instead of waiting for the timers.
        /// </summary>
        internal static void Request()
        {
            needScan = true;
            nextCond = 0f; // проверим условия сразу, не ждя полсекунды
        }

        internal static void Tick(double budgetMs)
        {
            // With no enabled packs and nothing applied, chosen or retired, there is nothing to
            // do; spare builds stay cached.
            if (StitchStore.EnabledCount == 0 && applied.Count == 0 && builds.Count == 0 && retired.Count == 0)
            {
                Busy = false;
                return;
            }
            try
            {
                // Order matters: conditions are read before Scan so it sees the new choice, and
                // Work runs before the redraw so finished builds are counted. Cleanup runs only
                // when no redraw is pending, so a build is destroyed only after the sprites of
                // restored collections have been rebuilt.
                float now = Time.unscaledTime;
                if (now >= nextCond)
                {
                    nextCond = now + CondEvery;
                    if (RefreshWanted())
                    {
                        needScan = true;
                    }
                }
                if (needScan || now >= nextScan)
                {
                    needScan = false;
                    nextScan = now + ScanEvery;
                    Scan();
                }
                Work(budgetMs);
                // Во время сборки нового листа перерисовываем не чаще раза в RefreshEvery.
                if (touched.Count > 0 && (!Busy || budgetMs >= 1e6 || now >= nextRefresh))
                {
                    RefreshSprites();
                    nextRefresh = now + RefreshEvery;
                }
                if (touched.Count == 0)
                {
                    Cleanup();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Exuvia: ошибка при подмене спрайтов: " + e);
            }
        }

        // === Условия ========================================================

        /// <summary>
        /// Читает состояние игры для проверки условий: сцена, надетый крест,
        /// включённые паки.
        /// </summary>
        internal static CondCtx MakeCtx()
        {
            var ctx = new CondCtx();
            ReadGameState();
            ctx.Crest = Crest;
            ctx.Scene = Scene;
            // The lambda goes through StitchStore.Packs each time it is called, so it reflects the
            // enabled flags at the moment a condition is checked.
            ctx.PackActive = name =>
            {
                foreach (StitchPack p in StitchStore.Packs)
                {
                    if (p.Enabled && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                return false;
            };
            return ctx;
        }

        /// <summary>
        /// Пересчитывает выбор картинок; true — если он изменился.
        /// </summary>
        private static bool RefreshWanted()
        {
            CondCtx ctx = MakeCtx();
            // The state string is compared first, so the full selection is rebuilt only when it
            // differs from the last one.
            string state = StitchStore.State(ctx);
            if (state == wantedState)
            {
                return false;
            }
            Dictionary<string, Wanted> fresh = StitchStore.BuildWanted(ctx);
            foreach (string cond in ctx.Unknown)
            {
                if (!lastUnknown.Contains(cond))
                {
                    lastUnknown.Add(cond);
                    Plugin.Log.LogWarning("Exuvia: не умею проверять " + cond + " — считаю, что оно не выполняется.");
                }
            }
            // The new state and selection are stored together, which makes the next call with the
            // same state return false at once.
            wantedState = state;
            wanted = fresh;
            return true;
        }

        /// <summary>
        /// Сцена и крест из GameManager; если сцены там нет — имя активной сцены.
        /// </summary>
        private static void ReadGameState()
        {
            string scene = "";
            string crest = "";
            // Any failure while reading the manager leaves the scene and crest empty instead of
            // stopping the check.
            try
            {
                GameManager gm = GameManager.SilentInstance;
                if (gm != null)
                {
                    scene = gm.sceneName;
                    if (gm.playerData != null)
                    {
                        crest = gm.playerData.CurrentCrestID;
                    }
                }
            }
            catch (Exception)
            {
            }
            // An empty scene name from the manager falls back to the active Unity scene, and to ""
            // if that also fails.
            if (string.IsNullOrEmpty(scene))
            {
                try
                {
                    scene = SceneManager.GetActiveScene().name;
                }
                catch (Exception)
                {
                    scene = "";
                }
            }
            Scene = scene ?? "";
            Crest = crest ?? "";
        }

        private static void Scan()
        {
            // Records whose collection object has been destroyed are dropped first. Their build
            // reference is released, but there are no definitions left to restore.
            List<int> gone = null;
            foreach (KeyValuePair<int, Applied> pair in applied)
            {
                if (pair.Value.Coll == null)
                {
                    if (gone == null) { gone = new List<int>(); }
                    gone.Add(pair.Key);
                }
            }
            if (gone != null)
            {
                foreach (int id in gone)
                {
                    Release(applied[id].Build);
                    applied.Remove(id);
                }
            }
            // FindObjectsOfTypeAll also returns collections that are not in any open scene, so
            // replacements are made on every loaded collection.
            foreach (tk2dSpriteCollectionData collection in Resources.FindObjectsOfTypeAll<tk2dSpriteCollectionData>())
            {
                if (collection == null)
                {
                    continue;
                }
                int id = collection.GetInstanceID();
                Applied record;
                applied.TryGetValue(id, out record);
                // Нечего ни заменять, ни возвращать.
                if (wanted.Count == 0 && record == null)
                {
                    continue;
                }
                if (collection.materialInsts == null || collection.spriteDefinitions == null)
                {
                    continue;
                }
                Wanted want;
                // wanted is keyed by collection name; a collection that is no longer chosen gets
                // its original pictures back.
                wanted.TryGetValue(collection.name, out want);
                if (want == null)
                {
                    if (record != null)
                    {
                        Restore(record, id);
                    }
                    continue;
                }
                Build build = GetBuild(want);
                if (!build.Started)
                {
                    Start(build, want);
                }
                // While a new build is still filling, the previous replacement, if any, stays on
                // screen, and the collection is handled again after FinishBuild or Work sets
                // needScan.
                if (!build.Ready)
                {
                    continue;
                }
                // With the same build, nothing is redone unless something has overwritten our
                // material.
                if (record != null && ReferenceEquals(record.Build, build))
                {
                    if (!Intact(record))
                    {
                        Restore(record, id);
                        ApplyTo(collection, id, build);
                    }
                    continue;
                }
                if (record != null)
                {
                    Restore(record, id);
                }
                ApplyTo(collection, id, build);
            }
            // Наборы, которые больше никто не выбирает, — в списанные.
            List<string> dead = null;
            // Chosen builds whose collection is no longer wanted are retired after the loop,
            // because the map cannot change while it is being enumerated.
            foreach (KeyValuePair<string, Build> pair in builds)
            {
                if (!wanted.ContainsKey(pair.Key))
                {
                    if (dead == null)
                    {
                        dead = new List<string>();
                    }
                    dead.Add(pair.Key);
                }
            }
            if (dead != null)
            {
                foreach (string key in dead)
                {
                    Build build = builds[key];
                    builds.Remove(key);
                    Retire(build);
                }
            }
        }

        /// <summary>
        /// Набор для выбранных картинок: действующий, списанный, из запаса или новый.
        /// Готовый набор берётся повторно, только если в нём те же самые картинки.
        /// </summary>
        private static Build GetBuild(Wanted want)
        {
            Build live;
            // A live build with a different signature is retired first, so at most one build per
            // collection stays chosen.
            if (builds.TryGetValue(want.Collection, out live))
            {
                if (live.Signature == want.Signature)
                {
                    return live;
                }
                builds.Remove(want.Collection);
                Retire(live);
            }
            string key = want.Collection + "\n" + want.Signature;
            for (int i = 0; i < retired.Count; i++)
            {
                Build old = retired[i];
                // A retired build is taken back only if it is complete and was never cancelled or
                // destroyed, so a half-built sheet is never reused.
                if (old.Key != key || old.Cancel || old.Disposed || !old.Ready)
                {
                    continue;
                }
                retired.RemoveAt(i);
                builds[want.Collection] = old;
                return old;
            }
            Build held;
            if (spare.TryGetValue(key, out held))
            {
                spare.Remove(key);
                builds[want.Collection] = held;
                Plugin.Log.LogInfo("Exuvia: " + held.Collection + ": листы взяты из запаса (без расшифровки)");
                return held;
            }
            // A new build is only registered here; Scan calls Start on it because Started is still
            // false.
            Build fresh = new Build();
            fresh.Collection = want.Collection;
            fresh.Signature = want.Signature;
            fresh.Key = key;
            builds[want.Collection] = fresh;
            return fresh;
        }

        // === Сборка =========================================================

        private static void Start(Build build, Wanted want)
        {
            // Started is set first, so Megabytes counts the build and Scan does not start it a
            // second time.
            build.Started = true;
            List<string> names = new List<string>();
            foreach (KeyValuePair<string, SpriteFile> pair in want.Files)
            {
                if (pair.Value.Readable)
                {
                    names.Add(pair.Key);
                }
                else
                {
                    Plugin.Log.LogWarning("Exuvia: картинка не читается, пропускаю: " + pair.Value.Path);
                }
            }
            // Детерминированно: одинаковая картинка всегда садится в одно место.
            names.Sort(StringComparer.Ordinal);
            int count = names.Count;
            int[] ws = new int[count];
            int[] hs = new int[count];
            for (int i = 0; i < count; i++)
            {
                SpriteFile file = want.Files[names[i]];
                ws[i] = file.Width;
                hs[i] = file.Height;
            }
            Packer.Result packed = Packer.Pack(ws, hs, MaxPage, Pad);
            foreach (int index in packed.TooBig)
            {
                Plugin.Log.LogWarning("Exuvia: слишком большая картинка, пропускаю: " + want.Files[names[index]].Path);
            }

            // counts finds display names used by more than one file. For example, two files named
            // "idle" remove "idle" from ByName, so only the qualified Slots key can match them.
            Dictionary<string, int> counts = new Dictionary<string, int>();
            foreach (Packer.Item item in packed.Items)
            {
                SpriteFile file = want.Files[names[item.Index]];
                Slot slot = new Slot();
                slot.Page = item.Page;
                slot.X = item.X;
                slot.Y = item.Y;
                slot.W = file.Width;
                slot.H = file.Height;
                slot.File = file;
                build.Slots[names[item.Index]] = slot;
                build.Queue.Add(slot);
                // Общее имя годится, только если оно одно на весь набор.
                string word = file.Name.ToLowerInvariant();
                int seen;
                counts.TryGetValue(word, out seen);
                counts[word] = seen + 1;
                build.ByName[word] = slot;
            }
            foreach (KeyValuePair<string, int> pair in counts)
            {
                if (pair.Value > 1)
                {
                    build.ByName.Remove(pair.Key);
                }
            }
            // Очередь по листам, сверху вниз, слева направо.
            build.Queue.Sort(delegate(Slot a, Slot b)
            {
                int page = a.Page.CompareTo(b.Page);
                return page != 0 ? page : (a.Y != b.Y ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X));
            });
            build.Clock = Stopwatch.StartNew();
            // The main-thread path is used when background work is switched off, has failed
            // before, or fails to start now. Its pages are filled with zeroed, fully transparent
            // pixels and then decoded slot by slot in Work.
            if (!Engine.Background || backgroundBroken || !StartBackground(build, packed))
            {
                build.Sync = true;
                foreach (Packer.Page page in packed.Pages)
                {
                    var tex = new Texture2D(page.W, page.H, TextureFormat.RGBA32, false);
                    tex.name = "Exuvia " + build.Collection + " " + build.Pages.Count;
                    tex.hideFlags = HideFlags.HideAndDontSave;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.SetPixels32(new Color32[page.W * page.H]);
                    build.Pages.Add(tex);
                    // Pixels is added up per page, so memory figures do not depend on the pages
                    // still existing.
                    build.Pixels += (long)page.W * page.H;
                }
            }
            Plugin.Log.LogInfo("Exuvia: " + build.Collection + ": спрайтов из пака " + build.Queue.Count
                + ", листов " + build.Pages.Count + " (~" + build.Pixels * 4 / (1024 * 1024) + " МБ)");
        }

        /// <summary>
        /// Сборка листа в фоне: страницы резервируются в нативной памяти, байты
        /// ложатся туда из фонового потока, а в видеокарту их отправляет главный
        /// поток, когда все листы набора готовы.
        /// </summary>
        private static unsafe bool StartBackground(Build build, Packer.Result result)
        {
            List<Texture2D> made = new List<Texture2D>();
            List<DecodeJob> jobs = new List<DecodeJob>();
            // Jobs for the collection named Knight are marked Urgent.
            bool prioritised = string.Equals(build.Collection, "Knight", StringComparison.OrdinalIgnoreCase);
            try
            {
                for (int p = 0; p < result.Pages.Count; p++)
                {
                    Packer.Page page = result.Pages[p];
                    // Pages are created without initial pixels and without an upload; PageWork
                    // fills the raw memory, and FinishBuild's Apply sends it to the GPU.
                    var tex = new Texture2D(page.W, page.H, GraphicsFormat.R8G8B8A8_SRGB,
                        TextureCreationFlags.DontInitializePixels | TextureCreationFlags.DontUploadUponCreate);
                    made.Add(tex);
                    tex.name = "Exuvia " + build.Collection + " " + p;
                    tex.hideFlags = HideFlags.HideAndDontSave;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    // The pointer is into the texture's own CPU copy, so the background thread
                    // writes straight into the page. A shorter buffer than W×H×4 bytes is treated
                    // as failure.
                    NativeArray<byte> raw = tex.GetRawTextureData<byte>();
                    long length = (long)page.W * page.H * 4;
                    if (raw.Length < length)
                    {
                        throw new InvalidOperationException("память листа меньше ожидаемой");
                    }
                    PageJob tag = new PageJob();
                    tag.Build = build;
                    tag.Page = p;
                    tag.W = page.W;
                    tag.H = page.H;
                    tag.Ptr = (IntPtr)NativeArrayUnsafeUtility.GetUnsafePtr(raw);
                    tag.Len = length;
                    DecodeJob job = new DecodeJob();
                    job.Tag = tag;
                    job.Owner = build;
                    job.Work = PageWork;
                    job.Done = PageDone;
                    job.Urgent = prioritised;
                    jobs.Add(job);
                }
                // Каждый кусок — в задачу своего листа.
                foreach (Slot slot in build.Queue)
                {
                    ((PageJob)jobs[slot.Page].Tag).Slots.Add(slot);
                }
            }
            catch (Exception ex)
            {
                // On any failure the pages made so far are destroyed and no job has been queued
                // yet. backgroundBroken then makes later builds use the main thread.
                foreach (Texture2D tex in made)
                {
                    if (tex != null)
                    {
                        UnityEngine.Object.Destroy(tex);
                    }
                }
                backgroundBroken = true;
                Plugin.Log.LogWarning("Exuvia: сборка листов спрайтов в фоне не заработала ("
                    + ex.Message + ") — собираю по-старому, в главном потоке.");
                return false;
            }
            foreach (Texture2D tex in made)
            {
                build.Pages.Add(tex);
                build.Pixels += (long)tex.width * tex.height;
            }
            // Both counts are set before any job is added, so a job that finishes quickly cannot
            // lower them below zero.
            build.JobsOut = jobs.Count;
            jobsOut += jobs.Count;
            foreach (DecodeJob job in jobs)
            {
                DecodeJobs.Add(job);
            }
            return true;
        }

        private static unsafe void PageWork(DecodeJob job)
        {
            PageJob tag = (PageJob)job.Tag;
            Build build = tag.Build;
            // Runs on a background thread, so it touches only raw memory and Slot fields, never
            // Unity objects.
            byte* dest = (byte*)tag.Ptr;
            long pageStride = (long)tag.W * 4;
            // Png.Clear runs over the whole page before any picture is written into it.
            Png.Clear(dest, tag.Len);
            for (int i = 0; i < tag.Slots.Count; i++)
            {
                // Cancel is checked before each slot, so a retired build stops early; PageDone
                // still runs for it.
                if (build.Cancel)
                {
                    return;
                }
                Slot slot = tag.Slots[i];
                try
                {
                    int len;
                    byte[] raw = Png.ReadFile(slot.File.Path, out len);
                    PngHead head = Png.Parse(raw, len);
                    // Writing happens only for a parsed, supported image of exactly the slot size
                    // that lies fully inside the page. Anything else stays not Done for
                    // FinishBuild.
                    if (head.Problem == null && head.Supported
                        && head.Width == slot.W && head.Height == slot.H
                        && slot.X >= 0 && slot.Y >= 0 && slot.X + slot.W <= tag.W && slot.Y + slot.H <= tag.H)
                    {
                        // The byte offset of the slot's top-left pixel; for example, X=10 and Y=20
                        // on a 1024-wide page give (20·1024+10)·4 = 81960.
                        long offset = ((long)slot.Y * tag.W + slot.X) * 4;
                        if (Png.Decode(raw, head, dest + offset, pageStride, tag.Len - offset) == null)
                        {
                            slot.Done = true;
                        }
                    }
                }
                catch (Exception)
                {
                    // Не прочиталось — дочитает главный поток.
                }
                // Progress is counted per slot whether or not it decoded, because Work reads this
                // counter from the main thread.
                Interlocked.Increment(ref build.DoneCount);
            }
        }

        private static void PageDone(DecodeJob job)
        {
            PageJob tag = (PageJob)job.Tag;
            Build build = tag.Build;
            // Both job counts are lowered before the cancel check, so cancelled builds can still
            // reach JobsOut = 0 for Cleanup.
            build.JobsOut--;
            jobsOut--;
            if (build.Cancel || build.Disposed)
            {
                return;
            }
            // When a page job reports a problem, the whole page is reset to transparent and all
            // its slots are marked undone, so FinishBuild decodes them again.
            if (job.Problem != null)
            {
                Plugin.Log.LogWarning("Exuvia: " + build.Collection + ": лист " + tag.Page
                    + " в фоне не собрался (" + job.Problem + ") — собираю в главном потоке.");
                build.Pages[tag.Page].SetPixels32(new Color32[tag.W * tag.H]);
                foreach (Slot slot in tag.Slots)
                {
                    slot.Done = false;
                }
            }
            // The build finishes only when its last page job has returned.
            if (build.JobsOut == 0)
            {
                FinishBuild(build);
            }
        }

        /// <summary>
        /// Все куски разобраны: что фон не осилил, дочитываем в главном потоке,
        /// нечитаемое оставляем прозрачным, и листы уходят в видеокарту.
        /// </summary>
        private static void FinishBuild(Build build)
        {
            int failed = 0;
            // Slots the background did not finish are decoded here. A slot that still fails has
            // its rectangle set to transparent, so no stray bytes are shown.
            foreach (Slot slot in build.Queue)
            {
                if (!slot.Done)
                {
                    failed++;
                    Decode(build, slot);
                    if (!slot.Done)
                    {
                        build.Pages[slot.Page].SetPixels32(slot.X, slot.Y, slot.W, slot.H,
                            new Color32[slot.W * slot.H]);
                    }
                }
            }
            Stopwatch upload = Stopwatch.StartNew();
            foreach (Texture2D tex in build.Pages)
            {
                // Apply(false, true) uploads without mipmaps and frees the CPU copy, so these
                // pages cannot be written from the CPU afterwards.
                tex.Apply(false, true);
            }
            // Next is set to the full count so Work reports this build as finished.
            build.Next = build.Queue.Count;
            build.Ready = true;
            // A scan is requested so the new sheets are applied on the next Tick.
            needScan = true;
            Plugin.Log.LogInfo("Exuvia: " + build.Collection + ": листы готовы"
                + " за " + (build.Clock != null ? build.Clock.ElapsedMilliseconds : 0) + " мс"
                + " (в фоне; отправка в видеокарту " + upload.Elapsed.TotalMilliseconds.ToString("0.0") + " мс"
                + (failed > 0 ? "; дочитано в главном потоке: " + failed : "") + ")"
                + (build.Failed > 0 ? ", не прочитано файлов: " + build.Failed : ""));
        }

        /// <summary>
        /// Подаёт готовые фоновые задачи на игровом потоке. С ожиданием — ждёт их
        /// до 30 секунд; если фоновые потоки ничего не вернули, сборка переходит
        /// в главный поток.
        /// </summary>
        private static void Pump(bool wait)
        {
            if (jobsOut <= 0)
            {
                return;
            }
            Stopwatch guard = Stopwatch.StartNew();
            if (wait)
            {
                // In waiting mode, finished jobs are handled for up to 30 s. The loop stops early
                // when nothing is running and nothing is finished, and otherwise waits 20 ms at a
                // time.
                while (jobsOut > 0 && guard.ElapsedMilliseconds < 30000)
                {
                    if (!DecodeJobs.PumpOne())
                    {
                        if (DecodeJobs.Outstanding == 0 && !DecodeJobs.HasDone)
                        {
                            break;
                        }
                        DecodeJobs.WaitDone(20);
                    }
                }
            }
            else
            {
                // Without waiting, finished jobs are handled for at most about 4 ms per Tick.
                while (DecodeJobs.PumpOne())
                {
                    if (guard.Elapsed.TotalMilliseconds >= 4)
                    {
                        break;
                    }
                }
            }
            // Jobs that are still counted while none are running or finished will never report
            // back. Every unfinished chosen build is then reset to the main-thread path from the
            // first slot.
            if (jobsOut > 0 && DecodeJobs.Outstanding == 0 && !DecodeJobs.HasDone)
            {
                Plugin.Log.LogWarning("Exuvia: фоновые потоки не вернули листов спрайтов: " + jobsOut
                    + " — собираю в главном потоке.");
                jobsOut = 0;
                foreach (Build build in builds.Values)
                {
                    if (build.JobsOut != 0 && !build.Ready)
                    {
                        build.JobsOut = 0;
                        foreach (Texture2D tex in build.Pages)
                        {
                            tex.SetPixels32(new Color32[tex.width * tex.height]);
                        }
                        foreach (Slot slot in build.Queue)
                        {
                            slot.Done = false;
                        }
                        build.Sync = true;
                        build.Next = 0;
                    }
                }
                // Retired builds are only released here: with JobsOut at zero, Cleanup can destroy
                // them.
                foreach (Build build in retired)
                {
                    build.JobsOut = 0;
                }
            }
        }

        private static void Work(double budgetMs)
        {
            int total = 0;
            int done = 0;
            bool busy = false;
            // A budget of 1e6 ms or more waits for the background jobs before the main-thread
            // decoding below.
            Pump(budgetMs >= 1e6);
            Stopwatch clock = Stopwatch.StartNew();
            foreach (Build build in builds.Values)
            {
                if (!build.Started)
                {
                    continue;
                }
                total += build.Queue.Count;
                if (build.Ready)
                {
                    done += build.Queue.Count;
                    continue;
                }
                if (build.Sync)
                {
                    // In the main-thread mode, slots are decoded in queue order until the budget
                    // runs out; the next Tick resumes from Next.
                    while (build.Next < build.Queue.Count)
                    {
                        if (clock.Elapsed.TotalMilliseconds >= budgetMs)
                        {
                            break;
                        }
                        Decode(build, build.Queue[build.Next]);
                        build.Next++;
                    }
                    done += build.Next;
                    if (build.Next >= build.Queue.Count)
                    {
                        foreach (Texture2D tex in build.Pages)
                        {
                            tex.Apply(false, true);
                        }
                        build.Ready = true;
                        needScan = true;
                        Plugin.Log.LogInfo("Exuvia: " + build.Collection + ": листы готовы"
                            + (build.Failed > 0 ? ", не прочитано файлов: " + build.Failed : ""));
                    }
                    else
                    {
                        busy = true;
                    }
                }
                else
                {
                    // Background progress comes from DoneCount, capped at the slot count.
                    done += Math.Min(build.Queue.Count, build.DoneCount);
                    busy = true;
                }
            }
            Busy = busy;
            DoneSprites = done;
            TotalSprites = total;
        }

        /// <summary>
        /// Читает картинку в главном потоке прямо в её место на листе.
        /// </summary>
        private static void Decode(Build build, Slot slot)
        {
            try
            {
                byte[] raw = File.ReadAllBytes(slot.File.Path);
                // The scratch texture is made once and reused, because LoadImage resizes it to
                // each file.
                if (scratch == null)
                {
                    scratch = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    scratch.hideFlags = HideFlags.HideAndDontSave;
                }
                // A file that does not load or whose size differs from the slot is counted in
                // Failed and left undone.
                if (!scratch.LoadImage(raw, false) || scratch.width != slot.W || scratch.height != slot.H)
                {
                    build.Failed++;
                    Plugin.Log.LogWarning("Exuvia: не читается " + slot.File.Path);
                    return;
                }
                // LoadImage gives rows bottom first; the page holds each picture top row at Y, as
                // PageWork writes it and the uvs expect, so the rows are turned over.
                Color32[] px = scratch.GetPixels32(), rows = new Color32[px.Length];
                for (int y = 0; y < slot.H; y++) Array.Copy(px, (slot.H - 1 - y) * slot.W, rows, y * slot.W, slot.W);
                build.Pages[slot.Page].SetPixels32(slot.X, slot.Y, slot.W, slot.H, rows);
                slot.Done = true;
            }
            catch (Exception e)
            {
                build.Failed++;
                Plugin.Log.LogWarning("Exuvia: " + slot.File.Path + ": " + e.Message);
            }
        }


        // === Сборка листа =======================================================

        private sealed class Slot
        {
            /// <summary>
            /// Page index and top-left pixel of the picture on the sheet; W and H are the picture's
            /// size in pixels.
            /// </summary>
            internal int Page;
            internal int X;
            internal int Y;
            internal int W;
            internal int H;
            internal SpriteFile File;
            /// <summary>
            /// Set once the picture's pixels are on the sheet; ApplyTo uses only slots that are
            /// Done.
            /// </summary>
            internal bool Done;
        }

        /// <summary>Фоновая задача сборки — одна на лист.</summary>
        private sealed class PageJob
        {
            internal Build Build;
            internal int Page;
            internal int W;
            internal int H;
            /// <summary>
            /// Start of the page's raw bytes and their count (W×H×4), filled by PageWork.
            /// </summary>
            internal IntPtr Ptr;
            internal long Len;
            internal readonly List<Slot> Slots = new List<Slot>();
        }

        private sealed class Build
        {
            internal string Collection;
            internal string Signature;
            /// <summary>
            /// Index of the next Queue slot for main-thread decoding.
            /// </summary>
            internal int Next;
            internal bool Started;
            internal bool Ready;
            internal bool Disposed;
            /// <summary>
            /// Number of Applied records using this build; Cleanup waits for zero.
            /// </summary>
            internal int Refs;
            internal int Failed;
            internal long Pixels;
            internal string Key;
            /// <summary>
            /// Set when the sheets are filled on the main thread instead of by page jobs.
            /// </summary>
            internal bool Sync;
            internal int JobsOut;
            /// <summary>
            /// Volatile because PageWork reads it from a background thread.
            /// </summary>
            internal volatile bool Cancel;
            /// <summary>
            /// Slots handled by page jobs, raised with Interlocked from the background.
            /// </summary>
            internal int DoneCount;
            /// <summary>
            /// Stamp from Spare.Next set when the build goes to spare; smaller means older.
            /// </summary>
            internal long Used;
            internal Stopwatch Clock;
            internal readonly List<Texture2D> Pages = new List<Texture2D>();
            /// <summary>
            /// Slots by file key, ByName by lowercased display name when that name is unique in the
            /// build, and Queue in page, row, column order.
            /// </summary>
            internal readonly Dictionary<string, Slot> Slots = new Dictionary<string, Slot>();
            internal readonly Dictionary<string, Slot> ByName = new Dictionary<string, Slot>();
            internal readonly List<Slot> Queue = new List<Slot>();
            /// <summary>
            /// Copied materials keyed as in MaterialFor.
            /// </summary>
            internal readonly Dictionary<long, Material> Mats = new Dictionary<long, Material>();
        }

        // === Своя картинка на куске =================================================

        /// <summary>Что было до подмены — оригинальные uv, позиции, материал и переворот.</summary>
        private sealed class DefRec
        {
            internal tk2dSpriteDefinition Def;
            internal Vector2[] Uvs;
            internal Vector3[] Positions;
            internal Material MatInst;
            /// <summary>
            /// Our copied material set on the definition; Intact and Restore compare the
            /// definition's material with it.
            /// </summary>
            internal Material Ours;
            internal tk2dSpriteDefinition.FlipMode Flipped;
        }

        /// <summary>
        /// Подмена одной коллекции спрайтов и набор, из которого она взята.
        /// </summary>
        private sealed class Applied
        {
            /// <summary>
            /// The collection is compared with null in Scan to find ones that Unity has destroyed.
            /// </summary>
            internal tk2dSpriteCollectionData Coll;
            internal Build Build;
            internal readonly List<DefRec> Recs = new List<DefRec>();
        }
    }
}
