/*
 * Swaps sprites on SpriteRenderer and UI Image components for sprites cut from pack pictures,
 * keeping the original sprite's rect, pivot, pixels-per-unit and borders where the sizes allow.
 * Tick does the periodic work: when the pack state string changes it restores the originals and
 * rebuilds the wanted set, then it pumps background decodes, retries deferred objects and walks a
 * scene snapshot a slice at a time. Handle is the common entry point for the scan, the Harmony
 * postfixes, the sprite-change callback and the wake calls. It caches one Rep per original sprite
 * id and records each replaced object as a hot Holder. Animated objects that were not replaced
 * become cold Holders, and Check and Judge compare announced with unannounced sprite changes per
 * kind. The busy flag is set around each sprite assignment made here, so the hooks skip our own
 * writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Experimental.Rendering;
using UnityEngine.UI;

namespace Exuvia;

// Подмена вшитых в игру картинок картинками из паков.
//
// Пак подменяет само изображение на этом месте: на экран выходит его новое содержимое, нарезанное под
// родные размер и раскладку.
internal static partial class T2DEngine
{
    /// <summary>
    /// Pairs an original sprite with the sprite built to stand in for it; Ours is null in the
    /// shared NoRep and NoRepTouched markers, which are cached so Build is not rerun for sprites
    /// that get no replacement.
    /// </summary>
    private sealed class Rep
    {
        internal Sprite Vanilla;   // родной спрайт, на чьём месте стоим
        /// <summary>
        /// Built by Build over the pack texture; its instance id is a key in vanillaOfOurs.
        /// </summary>
        internal Sprite Ours;
    }

    /// <summary>
    /// One watched SpriteRenderer or Image; callers set one of Sr and Img, and IsImg keeps the kind
    /// known after the component is destroyed.
    /// </summary>
    private sealed class Holder
    {
        internal SpriteRenderer Sr;
        internal Image Img;
        internal int Id;
        /// <summary>
        /// True once the holder sits in hot; MarkHot sets it, and the cold-list cleanup drops such
        /// entries from cold.
        /// </summary>
        internal bool Hot;
        internal bool IsImg;
        internal int LastSprite;            // какой спрайт мы в последний раз выдали (или увидели)
        internal bool Polled;               // успел спросить спрайт хотя бы раз
        /// <summary>
        /// Events is raised by Noted on each hook notification; EventsAtPoll is its value at the
        /// last Check, so a sprite change seen while they differ was announced.
        /// </summary>
        internal int Events;
        internal int EventsAtPoll;
        /// <summary>
        /// Wake is set by Listen when an enabled T2DWake is on the object; Recheck clears Wake and
        /// Asleep when an object flagged asleep turns out active.
        /// </summary>
        internal bool Wake;                 // передана под будильник
        internal bool Asleep;

        /// <summary>
        /// Unity's overloaded null check makes a destroyed component compare equal to null, so Dead
        /// becomes true once the watched component is gone.
        /// </summary>
        internal bool Dead => Sr == null && Img == null;
        internal Sprite Current => Sr != null ? Sr.sprite : (Img != null ? Img.sprite : null);

        internal void Set(Sprite s)
        {
            if (Sr != null) Sr.sprite = s;
            else if (Img != null) Img.sprite = s;
        }
    }

    /// <summary>
    /// Cache entry for one pack file path; Len and Ticks must match the T2DFile for the entry to be
    /// reused, otherwise it is replaced.
    /// </summary>
    private sealed class Tex
    {
        internal Texture2D T;
        internal long Len;
        internal long Ticks;
        internal bool Failed;
        /// <summary>
        /// While set, GetTexture answers "later"; Decoded clears it.
        /// </summary>
        internal Texture2D Pending;         // разбор идет в Pump
        /// <summary>
        /// Set when the entry was dropped or replaced during its decode, so Decoded destroys the
        /// finished texture instead of keeping it.
        /// </summary>
        internal bool Dropped;              // забирать уже не нужно
    }

    /// <summary>
    /// Seconds between full rescans of the scene.
    /// </summary>
    private const float ScanEvery = 1.5f;
    /// <summary>
    /// Seconds between pack state checks; Request zeroes the next check time so it runs on the next
    /// Tick.
    /// </summary>
    private const float CondEvery = 0.5f;
    /// <summary>
    /// Objects handled per Slice in a normal frame; with an unlimited budget the whole snapshot
    /// goes at once.
    /// </summary>
    private const int SlicePerFrame = 400;
    private const float ColdPeriod = 0.1f;
    private const int TrustAfter = 150;
    private const int SafetyFrames = 60;
    private const float SafetyColdPeriod = 1f;

    /// <summary>
    /// Results of Handle: None when no pack touches the sprite's texture; Touched when one does but
    /// the sprite was not swapped, or the work was deferred; Replaced when a built sprite was
    /// assigned (even if the assignment threw) or the object already showed one of ours.
    /// </summary>
    const int None = 0, Touched = 1, Replaced = 2;

    /// <summary>
    /// False makes RefreshWanted use the "off" state and an empty wanted set, which puts the
    /// originals back on hot objects.
    /// </summary>
    internal static bool Enabled = true;
    private static T2DWanted wanted = new T2DWanted();
    private static string state = "";

    /// <summary>
    /// byVanilla maps original sprite id to Rep, sentinel markers included; vanillaOfOurs maps our
    /// sprite id to the original, and Handle uses its keys to recognize a sprite as already
    /// replaced.
    /// </summary>
    private static readonly Dictionary<int, Rep> byVanilla = new Dictionary<int, Rep>();
    private static readonly Dictionary<int, Sprite> vanillaOfOurs = new Dictionary<int, Sprite>();
    private static readonly Dictionary<string, Tex> textures = new Dictionary<string, Tex>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Background decodes whose Done callback has not run yet.
    /// </summary>
    private static int pendingDecodes;
    /// <summary>
    /// Set by the first failure to start a background decode; from then on pictures are decoded on
    /// the main thread.
    /// </summary>
    private static bool backgroundBroken;

    /// <summary>
    /// hot holds objects that show or may show our sprites; cold holds animated objects no pack
    /// touched yet, found by id in coldById.
    /// </summary>
    private static readonly Dictionary<int, Holder> hot = new Dictionary<int, Holder>();
    private static readonly List<Holder> hotList = new List<Holder>();
    /// <summary>
    /// Component ids already met by Slice since the last scene load; only first sightings are
    /// considered for Watch.
    /// </summary>
    private static readonly HashSet<int> seen = new HashSet<int>();
    /// <summary>
    /// Sprites retired by RestoreAll; they are destroyed at the next scene load rather than at
    /// once.
    /// </summary>
    private static readonly List<Sprite> retired = new List<Sprite>();
    /// <summary>
    /// Objects whose texture was still loading; RunRetry handles them again on each Tick.
    /// </summary>
    private static readonly List<Holder> retry = new List<Holder>();

    /// <summary>
    /// Shared markers stored in byVanilla: NoRep for sprites no pack touches, NoRepTouched for
    /// sprites whose texture a pack touches but which got no replacement; IsNone tells them from
    /// real reps.
    /// </summary>
    private static readonly Rep NoRep = new Rep();
    private static readonly Rep NoRepTouched = new Rep();
    const int SceneWaitMs = 10000;
    private static bool hotChanged;
    private static int coldAt;

    private static readonly List<Holder> cold = new List<Holder>();
    private static readonly Dictionary<int, Holder> coldById = new Dictionary<int, Holder>();

    internal static int SpriteCount => vanillaOfOurs.Count;

    private static bool patched;
    private static UnityAction<SpriteRenderer> onSpriteChanged;
    internal static int HookCalls;              // сколько раз был вызван перехват смены спрайта у объекта
    internal static long HookTicks;
    private static int missLogged;              // сколько случаев смены без уведомления мы уже залогировали
    private static int wakeFailures;
    private static int awakeHot;

    /// <summary>
    /// Ids already passed to Listen, so callbacks and wake components are added once; rebuilt from
    /// living holders after each scene load.
    /// </summary>
    private static readonly HashSet<int> listening = new HashSet<int>();
    private static int sets;
    /// <summary>
    /// finalSprite carries the id of the sprite left on the object out of Handle, so Check and the
    /// hot holder record the same value.
    /// </summary>
    private static int finalSprite;
    private static int coldPass;

    /// <summary>
    /// Per-kind counters, index 0 for SpriteRenderer and 1 for Image: changes with a notification,
    /// changes without one on active objects, and changes on inactive objects.
    /// </summary>
    private static readonly int[] seenChanges = new int[2];
    private static readonly int[] missedChanges = new int[2];
    private static readonly int[] quietChanges = new int[2];
    /// <summary>
    /// trusted is set by Judge after TrustAfter announced changes; refused is final, set by Judge
    /// on a missed change or by Patch when the animation hook fails.
    /// </summary>
    private static readonly bool[] trusted = new bool[2];
    private static readonly bool[] refused = new bool[2];

    /// <summary>
    /// Snapshot of all renderers and images, inactive ones included, walked from sliceAt and
    /// cleared when finished.
    /// </summary>
    private static SpriteRenderer[] sliceSr;
    private static UnityEngine.UI.Image[] sliceImg;
    private static int sliceAt;
    private static bool needScan = true;
    /// <summary>
    /// vanillaOfOurs.Count at the last summary log, so the summary is written only when it changes;
    /// -1 forces the first one.
    /// </summary>
    private static int loggedCount = -1;
    private static bool busy;

    private static bool sceneJustLoaded;
    private static float nextScan;
    private static float nextCond;
    /// <summary>
    /// clock and budget exist only during Tick; GetTexture defers main-thread decodes once the
    /// clock passes the budget, and with clock null, as in hook calls, it never defers.
    /// </summary>
    private static Stopwatch clock;
    private static double budget;
    private static int failedSets;
    private static int lastFound;

    /// <summary>
    /// Paths whose background decode reported a problem; they are decoded on the main thread from
    /// then on.
    /// </summary>
    private static readonly HashSet<string> oldWay = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    internal static void Request()
    {
        needScan = true;
        nextCond = 0f;
    }

    /// <summary>
    /// The flag makes the next Tick run CleanAfterSceneLoad before anything else.
    /// </summary>
    internal static void OnSceneLoaded()
    {
        sceneJustLoaded = true;
        Request();
    }

    /// <summary>
    /// Approximate memory of loaded pack textures at four bytes per pixel: a 1024×1024 texture
    /// counts as 4 MB; textures still pending are not counted.
    /// </summary>
    internal static double Megabytes
    {
        get
        {
            double bytes = 0;
            foreach (var t in textures.Values)
                if (t.T != null) bytes += (double)t.T.width * t.T.height;
            return bytes * 4 / (1024.0 * 1024.0);
        }
    }

    /// <summary>
    /// A budget of 1e6 ms or more is treated as unlimited: the whole snapshot is handled and
    /// pending decodes are awaited before Enforce, PollCold and Judge run.
    /// </summary>
    internal static void Tick(double budgetMs)
    {
        try
        {
            float now = UnityEngine.Time.unscaledTime;

            if (now >= nextCond)
            {
                nextCond = now + CondEvery;
                RefreshWanted();
            }

            // Nothing wanted, nothing of ours in use and nothing retired means no work this frame.
            if (wanted.Count == 0 && vanillaOfOurs.Count == 0 && retired.Count == 0) return;

            // Hooks are installed the first time any pack picture is wanted.
            if (!patched && wanted.Count > 0) Patch();

            clock = Stopwatch.StartNew();
            budget = budgetMs;

            if (sceneJustLoaded)
            {
                sceneJustLoaded = false;
                CleanAfterSceneLoad();
            }

            // Decodes are pumped before RunRetry so objects whose textures just finished get them
            // this frame.
            PumpDecodes();
            RunRetry();

            if (wanted.Count > 0 && (needScan || now >= nextScan))
            {
                needScan = false;
                nextScan = now + ScanEvery;
                sliceSr = UnityEngine.Object.FindObjectsByType<SpriteRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                sliceImg = UnityEngine.Object.FindObjectsByType<Image>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                sliceAt = 0;
            }

            // Otherwise at most SlicePerFrame objects per call: 1000 objects take three frames.
            Slice(budgetMs >= 1e6 ? int.MaxValue : SlicePerFrame);

            // Objects deferred during this slice sit in retry; waiting and rerunning it lets them
            // get their pictures before the frame ends.
            if (budgetMs >= 1e6 && pendingDecodes > 0)
            {
                WaitDecodes();
                RunRetry();
            }

            Enforce();
            PollCold();
            Judge();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Exuvia: ошибка при подмене картинок T2D: " + e);
        }
        finally
        {
            // Clearing clock turns the budget check off for GetTexture calls made by hooks between
            // ticks.
            clock = null;
        }
    }

    /// <summary>
    /// On a change of the pack state, restores originals, rebuilds wanted, and drops cached
    /// textures whose paths no wanted file uses; textures still in use stay cached.
    /// </summary>
    private static void RefreshWanted()
    {
        var ctx = SpriteEngine.MakeCtx();
        string s = Enabled ? StitchStore.State(ctx) : "off";
        if (s == state) return;
        state = s;

        RestoreAll();
        wanted = Enabled ? StitchStore.BuildWantedT2D(ctx) : new T2DWanted();

        var alive = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in wanted.ByKey.Values) alive.Add(f.Path);

        // Paths are collected first because removing from a dictionary while enumerating its keys
        // throws.
        List<string> drop = null;
        foreach (var path in textures.Keys)
            if (!alive.Contains(path))
                (drop ??= new List<string>()).Add(path);
        if (drop != null)
            foreach (var path in drop)
            {
                var tex = textures[path];
                if (tex.T != null) UnityEngine.Object.Destroy(tex.T);
                // A running decode keeps its entry object; Dropped makes Decoded destroy the
                // texture when it arrives.
                if (tex.Pending != null) tex.Dropped = true;
                textures.Remove(path);
            }

        needScan = true;
        if (wanted.Count > 0)
            Plugin.Log.LogInfo("Exuvia: картинок T2D в действующих паках: " + wanted.Count);
    }

    /// <summary>
    /// Puts originals back on hot objects that show one of ours, retires every built sprite and
    /// clears both maps and retry, so all reps are rebuilt against the new wanted set.
    /// </summary>
    private static void RestoreAll()
    {
        int back = 0;
        busy = true;
        try
        {
            foreach (var h in hot.Values)
            {
                if (h.Dead) continue;
                var cur = h.Current;
                if (cur != null && vanillaOfOurs.TryGetValue(cur.GetInstanceID(), out var vanilla)
                    && vanilla != null)
                {
                    h.Set(vanilla);
                    back++;
                }
            }
            // Clearing Polled keeps the next Check from counting the restore as a change made by
            // the game.
            foreach (var h in hot.Values) h.Polled = false;
        }
        finally { busy = false; }

        foreach (var rep in byVanilla.Values)
            if (rep.Ours != null) retired.Add(rep.Ours);
        byVanilla.Clear();
        vanillaOfOurs.Clear();
        retry.Clear();

        if (back > 0)
            Plugin.Log.LogInfo("Exuvia: T2D: возвращено родных спрайтов: " + back);
    }

    /// <summary>
    /// Destroys retired sprites, forgets seen ids so the new scene is scanned afresh, prunes dead
    /// and promoted holders, rebuilds listening, and drops reps whose original sprite was
    /// destroyed.
    /// </summary>
    private static void CleanAfterSceneLoad()
    {
        foreach (var s in retired) if (s != null) UnityEngine.Object.Destroy(s);
        retired.Clear();
        seen.Clear();

        List<int> gone = null;
        foreach (var kv in hot)
            if (kv.Value.Dead) (gone ??= new List<int>()).Add(kv.Key);
        if (gone != null)
        {
            foreach (var id in gone) hot.Remove(id);
            hotChanged = true;
        }
        // Walks backwards and swaps the last item into the hole, so no item is skipped; the order
        // of cold is not kept.
        for (int i = cold.Count - 1; i >= 0; i--)
        {
            var h = cold[i];
            if (h.Hot || h.Dead)
            {
                // Hot holders already left coldById in MarkHot; only dead ones still need removing
                // there.
                if (!h.Hot) coldById.Remove(h.Id);
                cold[i] = cold[cold.Count - 1];
                cold.RemoveAt(cold.Count - 1);
            }
        }
        coldAt = 0;
        listening.Clear();
        foreach (var h in hot.Values) if (!h.Dead) listening.Add(h.Id);
        foreach (var h in cold) if (!h.Dead) listening.Add(h.Id);

        // The sentinel reps have no Vanilla and are skipped; a real rep whose original is
        // destroyed goes from both maps together with its sprite.
        gone = null;
        foreach (var kv in byVanilla)
            if (kv.Value.Vanilla == null && !IsNone(kv.Value))
                (gone ??= new List<int>()).Add(kv.Key);
        if (gone != null)
            foreach (var id in gone)
            {
                var rep = byVanilla[id];
                if (rep.Ours != null) { vanillaOfOurs.Remove(rep.Ours.GetInstanceID()); UnityEngine.Object.Destroy(rep.Ours); }
                byVanilla.Remove(id);
            }

        // Past 60000 entries the sentinel entries are dropped and real reps kept; a dropped id is
        // rebuilt by Build when met again.
        if (byVanilla.Count > 60000)
        {
            gone = new List<int>();
            foreach (var kv in byVanilla)
                if (IsNone(kv.Value)) gone.Add(kv.Key);
            foreach (var id in gone) byVanilla.Remove(id);
        }
    }

    /// <summary>
    /// Cold holders that are neither promoted nor asleep, counted for the summary log.
    /// </summary>
    private static int AwakeCold()
    {
        int n = 0;
        for (int i = 0; i < cold.Count; i++) if (!cold[i].Hot && !cold[i].Asleep) n++;
        return n;
    }

    private static bool IsNone(Rep rep) { return rep == NoRep || rep == NoRepTouched; }

    /// <summary>
    /// Example: an object shows original sprite 100; the first call builds rep 100→200, assigns 200
    /// and marks the object hot with LastSprite 200; a later call that sees 200 finds it in
    /// vanillaOfOurs and returns Replaced at once.
    /// </summary>
    private static int Handle(SpriteRenderer renderer, Image img, Sprite cur)
    {
        if (cur == null) return None;
        int id = cur.GetInstanceID();

        if (vanillaOfOurs.ContainsKey(id))
        {
            MarkHot(renderer, img).LastSprite = id;
            return Replaced;
        }

        if (!byVanilla.TryGetValue(id, out var rep))
        {
            rep = Build(cur, out bool later);
            // Nothing is cached here, so the call from RunRetry runs Build again.
            if (later)
            {
                retry.Add(new Holder { Sr = renderer, Img = img, IsImg = renderer == null });
                return Touched;
            }
            byVanilla[id] = rep;
        }

        // NoRepTouched still reports Touched, so Slice can promote an animated object to hot.
        if (rep.Ours == null) return rep == NoRepTouched ? Touched : None;

        busy = true;
        // finalSprite becomes ours only if the assignment succeeds, so a failed set leaves the
        // original id recorded.
        finalSprite = id;
        try
        {
            if (renderer != null) renderer.sprite = rep.Ours;
            else img.sprite = rep.Ours;
            sets++;
            finalSprite = rep.Ours.GetInstanceID();
        }
        catch (Exception e)
        {
            if (failedSets++ < 5)
                Plugin.Log.LogWarning("Exuvia: T2D: не поставился спрайт " + cur.name + ": " + e.Message);
        }
        finally { busy = false; }

        MarkHot(renderer, img).LastSprite = finalSprite;
        return Replaced;
    }

    /// <summary>
    /// Picks the pack file by texture and sprite name, gets its texture and cuts a sprite from it;
    /// returns null with later set when the texture is not ready yet.
    /// </summary>
    private static Rep Build(Sprite vanilla, out bool later)
    {
        later = false;
        var tex = vanilla.texture;
        if (tex == null) return NoRep;

        var name = tex.name;
        var file = wanted.Find(name, vanilla.name);
        if (file == null)
            return wanted.Touches(name) ? NoRepTouched : NoRep;

        var ourTex = GetTexture(file, tex, out later);
        if (ourTex == null)
            return later ? null : NoRepTouched;

        try
        {
            var rect = vanilla.rect;
            var pivot = vanilla.pivot;
            float ppu = vanilla.pixelsPerUnit;

            bool hasRect = rect.width > 0f && rect.height > 0f;
            Rect nr;
            Vector2 np;

            // Enforced on a non-atlas texture scales the original rect into the pack picture:
            // original 512×256, pack 1024×512, kx = ky = 2; rect (64,32,100,50) becomes
            // (128,64,200,100) and 100 ppu becomes 200, keeping world width.
            if (file.Enforced && tex.width > 0 && tex.height > 0 && !T2DNames.IsAtlas(name))
            {
                float kx = (float)ourTex.width / tex.width;
                float ky = (float)ourTex.height / tex.height;
                nr = new Rect(rect.x * kx, rect.y * ky, rect.width * kx, rect.height * ky);
                // Keeps the scaled rect inside the pack texture.
                nr.width = Mathf.Min(nr.width, ourTex.width - nr.x);
                nr.height = Mathf.Min(nr.height, ourTex.height - nr.y);
                // Sprite.pivot is in pixels while Sprite.Create takes a normalized pivot, hence
                // the division by the original rect size.
                np = new Vector2(rect.width > 0f ? pivot.x / rect.width : 0.5f,
                                 rect.height > 0f ? pivot.y / rect.height : 0.5f);
                ppu *= kx;
            }
            else
            {
                // Otherwise the whole pack picture becomes the sprite; when Enforced, ppu is
                // scaled to keep the width: a 100-pixel original at 100 ppu with a 400-pixel
                // picture gets 400 ppu, one unit wide either way.
                nr = new Rect(0f, 0f, ourTex.width, ourTex.height);
                np = hasRect ? new Vector2(pivot.x / rect.width, pivot.y / rect.height)
                             : new Vector2(0.5f, 0.5f);
                if (file.Enforced && rect.width > 0f)
                    ppu = ppu * ourTex.width / rect.width;
            }

            // Scale above 1 lowers ppu, so the sprite draws larger: Scale 2 turns 200 ppu into
            // 100.
            if (file.Scale != 1f) ppu /= file.Scale;
            // A rect under one pixel or a non-positive ppu cannot make a sprite; the original
            // stays and the sprite counts as touched.
            if (nr.width < 1f || nr.height < 1f || ppu <= 0f) return NoRepTouched;

            // Sprite borders are in pixels, so they are copied only when the pack picture has the
            // original rect's size within half a pixel; otherwise the sprite has none.
            bool identity = hasRect
                && Mathf.Abs(ourTex.width - rect.width) < 0.5f
                && Mathf.Abs(ourTex.height - rect.height) < 0.5f;

            var sprite = Sprite.Create(ourTex, nr, np, ppu, 0,
                SpriteMeshType.FullRect, identity ? vanilla.border : Vector4.zero);
            sprite.name = vanilla.name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            var rep = new Rep { Vanilla = vanilla, Ours = sprite };
            vanillaOfOurs[sprite.GetInstanceID()] = vanilla;
            return rep;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Exuvia: T2D: " + file.Path + ": " + e.Message);
            return NoRepTouched;
        }
    }

    /// <summary>
    /// The entry is reused while Len and Ticks match; otherwise the picture is queued for
    /// background decoding, deferred when the budget is spent, or decoded here with LoadImage;
    /// later tells the caller to come back instead of giving up.
    /// </summary>
    private static Texture2D GetTexture(T2DFile file, Texture template, out bool later)
    {
        later = false;
        if (textures.TryGetValue(file.Path, out var entry) && entry.Len == file.Len && entry.Ticks == file.Ticks)
        {
            if (entry.Pending != null)
            {
                later = true;
                return null;
            }
            return entry.Failed ? null : entry.T;
        }

        if (StartBackground(file, template))
        {
            later = true;
            return null;
        }

        if (clock != null && clock.Elapsed.TotalMilliseconds > budget)
        {
            later = true;
            return null;
        }

        if (entry != null && entry.T != null) UnityEngine.Object.Destroy(entry.T);
        if (entry != null && entry.Pending != null) entry.Dropped = true;
        entry = new Tex { Len = file.Len, Ticks = file.Ticks };
        textures[file.Path] = entry;

        try
        {
            byte[] bytes = File.ReadAllBytes(file.Path);
            // LoadImage resizes this 2×2 placeholder to the picture's size; the last argument
            // makes the texture non-readable, dropping its CPU copy.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(tex, bytes, true))
            {
                UnityEngine.Object.Destroy(tex);
                // The failure stays cached until the file's Len or Ticks change.
                entry.Failed = true;
                Plugin.Log.LogWarning("Exuvia: T2D: не читается " + file.Path);
                return null;
            }
            tex.name = "Exuvia T2D " + file.Key;
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.wrapMode = TextureWrapMode.Clamp;
            if (template != null)
            {
                tex.filterMode = template.filterMode;
                tex.anisoLevel = template.anisoLevel;
            }
            entry.T = tex;
            return tex;
        }
        catch (Exception e)
        {
            entry.Failed = true;
            Plugin.Log.LogWarning("Exuvia: T2D: " + file.Path + ": " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Returns false when background decoding is off or broken, the file is on oldWay, its size is
    /// unknown or exceeds the GPU maximum; the caller then decodes on the main thread.
    /// </summary>
    private static unsafe bool StartBackground(T2DFile file, Texture template)
    {
        if (backgroundBroken || !Engine.Background || oldWay.Contains(file.Path)) return false;
        if (!PngSizes.Get(file.Path, file.Len, file.Ticks, out int w, out int h)) return false;
        if (w > SystemInfo.maxTextureSize || h > SystemInfo.maxTextureSize) return false;

        if (textures.TryGetValue(file.Path, out var old))
        {
            if (old.T != null) UnityEngine.Object.Destroy(old.T);
            if (old.Pending != null) old.Dropped = true;
        }

        Texture2D tex = null;
        try
        {
            // Four bytes per pixel and no mipmap chain, so the raw buffer holds w×h×4 bytes, e.g.
            // 131072 for 256×128; the flags skip clearing and the first upload because the job
            // fills the buffer and Decoded uploads it.
            tex = new Texture2D(w, h, GraphicsFormat.R8G8B8A8_SRGB,
                TextureCreationFlags.DontInitializePixels | TextureCreationFlags.DontUploadUponCreate);
            tex.name = "Exuvia T2D " + file.Key;
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.wrapMode = TextureWrapMode.Clamp;
            if (template != null)
            {
                tex.filterMode = template.filterMode;
                tex.anisoLevel = template.anisoLevel;
            }
            NativeArray<byte> data = tex.GetRawTextureData<byte>();
            var entry = new Tex { Len = file.Len, Ticks = file.Ticks, Pending = tex };
            // The entry is stored before the job is queued, so GetTexture sees it as pending and
            // Decoded finds it through Tag.
            textures[file.Path] = entry;

            var job = new DecodeJob
            {
                Path = file.Path,
                Dst = (IntPtr)NativeArrayUnsafeUtility.GetUnsafePtr(data),
                DstLen = data.Length,
                W = w,
                H = h,
                Tag = entry,
                Owner = textures,
                Done = Decoded
            };
            pendingDecodes++;
            DecodeJobs.Add(job);
            return true;
        }
        catch (Exception e)
        {
            if (tex != null) UnityEngine.Object.Destroy(tex);
            // One failure turns background decoding off for all later pictures.
            backgroundBroken = true;
            Plugin.Log.LogWarning("Exuvia: T2D: расшифровка в фоне не заработала (" + e.Message + ") — дальше по-старому, в главном потоке");
            return false;
        }
    }

    /// <summary>
    /// Done callback: takes the pending texture off the entry and destroys it when the entry was
    /// dropped or the job failed, otherwise uploads it and stores it as the entry's texture.
    /// </summary>
    private static void Decoded(DecodeJob job)
    {
        pendingDecodes--;
        var entry = (Tex)job.Tag;
        var tex = entry.Pending;
        entry.Pending = null;
        if (tex == null) return;

        if (entry.Dropped)
        {
            UnityEngine.Object.Destroy(tex);
            return;
        }

        if (job.Problem != null)
        {
            UnityEngine.Object.Destroy(tex);
            // The entry is found by identity, so a newer entry stored under the same path is not
            // removed.
            foreach (var kv in textures)
                if (kv.Value == entry)
                {
                    textures.Remove(kv.Key);
                    break;
                }
            if (!oldWay.Contains(job.Path)) oldWay.Add(job.Path);
            return;
        }

        try
        {
            // Uploads without mipmaps and drops the CPU copy.
            tex.Apply(false, true);
            entry.T = tex;
        }
        catch (Exception e)
        {
            UnityEngine.Object.Destroy(tex);
            entry.Failed = true;
            Plugin.Log.LogWarning("Exuvia: T2D: " + job.Path + ": " + e.Message);
        }
    }

    /// <summary>
    /// Runs finished decode callbacks for about 4 ms; the time is checked only after each callback.
    /// </summary>
    private static void PumpDecodes()
    {
        if (pendingDecodes <= 0) return;
        var sw = Stopwatch.StartNew();
        while (DecodeJobs.PumpOne())
            if (sw.Elapsed.TotalMilliseconds > 4d) break;
    }

    /// <summary>
    /// Blocks until decodes finish, DecodeJobs has nothing outstanding or finished, or SceneWaitMs
    /// passes; later pictures then arrive through PumpDecodes and RunRetry.
    /// </summary>
    private static void WaitDecodes()
    {
        var sw = Stopwatch.StartNew();
        while (pendingDecodes > 0)
        {
            if (DecodeJobs.PumpOne()) continue;
            if (DecodeJobs.Outstanding == 0 && !DecodeJobs.HasDone) break;
            if (sw.ElapsedMilliseconds > SceneWaitMs)
            {
                Plugin.Log.LogWarning("Exuvia: T2D: картинки расшифровываются дольше " + (SceneWaitMs / 1000) + " с — сцена откроется, не дожидаясь; наденутся по готовности.");
                return;
            }
            DecodeJobs.WaitDone(20);
        }
    }

    /// <summary>
    /// retry is copied and cleared first because Handle may add the same objects again while their
    /// texture is still not ready.
    /// </summary>
    private static void RunRetry()
    {
        if (retry.Count == 0) return;
        var again = new List<Holder>(retry);
        retry.Clear();
        foreach (var h in again)
            if (!h.Dead) Handle(h.Sr, h.Img, h.Current);
    }

    /// <summary>
    /// patched is set first so a failed install is not retried on each Tick; if only the animation
    /// hook fails, UI images fall back to per-frame checks.
    /// </summary>
    private static void Patch()
    {
        patched = true;
        try
        {
            var harmony = new Harmony("elratra.exuvia.t2d");
            const BindingFlags nonPublic = BindingFlags.NonPublic | BindingFlags.Static;

            harmony.Patch(AccessTools.PropertySetter(typeof(SpriteRenderer), "sprite"),
                postfix: new HarmonyMethod(typeof(T2DEngine).GetMethod(nameof(SrSet), nonPublic)));
            harmony.Patch(AccessTools.PropertySetter(typeof(Image), "sprite"),
                postfix: new HarmonyMethod(typeof(T2DEngine).GetMethod(nameof(ImgSet), nonPublic)));
            try
            {
                // Animation can change an Image without calling the sprite setter, so this method
                // gets its own postfix.
                var applied = typeof(Image).GetMethod("OnDidApplyAnimationProperties",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly)
                    ?? throw new Exception("метод не найден");
                harmony.Patch(applied,
                    postfix: new HarmonyMethod(typeof(T2DEngine).GetMethod(nameof(ImgAnimated), nonPublic)));
            }
            catch (Exception e)
            {
                refused[1] = true;
                Plugin.Log.LogWarning("Exuvia: T2D: уведомление об анимации картинок интерфейса не поставилось (" + e.Message + "), проверяю их каждый кадр.");
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Exuvia: T2D: перехват смены спрайта не поставился (" + e.Message + "), работаю обходом сцены.");
        }
    }

    /// <summary>
    /// Postfix on SpriteRenderer.sprite; busy skips our own assignments, and exceptions from Handle
    /// are swallowed so the game's setter call is not disturbed. HookCalls and HookTicks sum calls
    /// and Stopwatch ticks.
    /// </summary>
    private static void SrSet(SpriteRenderer __instance, Sprite value)
    {
        if (busy || wanted.Count == 0 || __instance == null) return;
        long t = Stopwatch.GetTimestamp();
        Noted(__instance.GetInstanceID());
        if (value != null)
            try { Handle(__instance, null, value); } catch (Exception) { }
        HookCalls++;
        HookTicks += Stopwatch.GetTimestamp() - t;
    }

    private static void ImgSet(Image __instance, Sprite value)
    {
        if (busy || wanted.Count == 0 || __instance == null) return;
        long t = Stopwatch.GetTimestamp();
        Noted(__instance.GetInstanceID());
        if (value != null)
            try { Handle(null, __instance, value); } catch (Exception) { }
        HookCalls++;
        HookTicks += Stopwatch.GetTimestamp() - t;
    }

    /// <summary>
    /// Reads the sprite from the image; Handle returns None when it is null.
    /// </summary>
    private static void ImgAnimated(Image __instance)
    {
        if (busy || wanted.Count == 0 || __instance == null) return;
        long t = Stopwatch.GetTimestamp();
        Noted(__instance.GetInstanceID());
        try { Handle(null, __instance, __instance.sprite); } catch (Exception) { }
        HookCalls++;
        HookTicks += Stopwatch.GetTimestamp() - t;
    }

    /// <summary>
    /// Replaced objects are hot already; of the rest, a first sighting under an Animator (inactive
    /// ones included) goes to Watch, and a cold object seen again as Touched is promoted to hot.
    /// </summary>
    private static void Slice(int count)
    {
        if (sliceSr == null && sliceImg == null) return;
        int nSr = sliceSr != null ? sliceSr.Length : 0;
        int nImg = sliceImg != null ? sliceImg.Length : 0;
        // long keeps count = int.MaxValue from overflowing: sliceAt 5 plus int.MaxValue would wrap
        // negative in int.
        int end = (int)Math.Min((long)sliceAt + count, (long)nSr + nImg);

        while (sliceAt < end)
        {
            if (sliceAt < nSr)
            {
                var sr = sliceSr[sliceAt];
                if (sr != null)
                {
                    int found = Handle(sr, null, sr.sprite);
                    int id = sr.GetInstanceID();
                    if (seen.Add(id))
                    {
                        if (found != Replaced && sr.GetComponentInParent<Animator>(true) != null)
                            Watch(sr, null, id, found);
                    }
                    else if (found == Touched && coldById.ContainsKey(id))
                        MarkHot(sr, null);
                    Recheck(id, sr.gameObject);
                }
            }
            else
            {
                var img = sliceImg[sliceAt - nSr];
                if (img != null)
                {
                    int found = Handle(null, img, img.sprite);
                    int id = img.GetInstanceID();
                    if (seen.Add(id))
                    {
                        if (found != Replaced && img.GetComponentInParent<Animator>(true) != null)
                            Watch(null, img, id, found);
                    }
                    else if (found == Touched && coldById.ContainsKey(id))
                        MarkHot(null, img);
                    Recheck(id, img.gameObject);
                }
            }
            sliceAt++;
        }

        // Releases the snapshot and logs a summary when the number of our sprites changed.
        if (sliceAt >= nSr + nImg)
        {
            sliceSr = null;
            sliceImg = null;
            if (vanillaOfOurs.Count != loggedCount)
            {
                loggedCount = vanillaOfOurs.Count;
                Plugin.Log.LogInfo("Exuvia: T2D: объектов на сцене " + (nSr + nImg) + ", своих спрайтов " + loggedCount
                    + ", картинок в памяти " + textures.Count + " (~" + Megabytes.ToString("0") + " МБ), следим каждый кадр за "
                    + hot.Count + " (из них включено " + awakeHot + "), по очереди за " + coldById.Count
                    + " (включено " + AwakeCold() + ")"
                    + (wakeFailures > 0 ? ", сбоев будильника " + wakeFailures : "")
                    + "; " + Mode(0, "спрайты") + ", " + Mode(1, "интерфейс"));
            }
        }
    }

    /// <summary>
    /// Returns false when the component is gone; with work false it only clears Polled, so the next
    /// real poll does not compare against a stale sprite.
    /// </summary>
    private static bool Check(Holder holder, bool work)
    {
        Sprite cur;
        if (!holder.IsImg)
        {
            if (holder.Sr == null) return false;
            cur = holder.Sr.sprite;
        }
        else
        {
            if (holder.Img == null) return false;
            cur = holder.Img.sprite;
        }

        lastFound = None;
        if (!work)
        {
            holder.Polled = false;
            return true;
        }

        int kind = holder.IsImg ? 1 : 0;
        int id = cur != null ? cur.GetInstanceID() : 0;
        // Example: LastSprite 200, now 300; Events 4 against EventsAtPoll 3 counts as seen; with
        // both at 3 on an active object it counts as missed, and on an inactive one as quiet.
        if (holder.Polled && id != holder.LastSprite)
        {
            if (holder.Events != holder.EventsAtPoll)
                seenChanges[kind]++;
            else
            {
                var go = holder.IsImg ? holder.Img.gameObject : holder.Sr.gameObject;
                if (!go.activeInHierarchy)
                    quietChanges[kind]++;
                else
                {
                    missedChanges[kind]++;
                    if (missLogged < 12)
                    {
                        missLogged++;
                        var animator = go.GetComponentInParent<Animator>(true);
                        Plugin.Log.LogInfo("Exuvia: T2D: смена без уведомления: объект " + PathOf(go.transform)
                            + (holder.IsImg ? " (интерфейс)" : " (спрайт)")
                            + ", новая картинка " + (cur != null ? cur.name : "нет")
                            + ", аниматор " + (animator == null ? "нет" : animator.isActiveAndEnabled ? "работает" : "выключен")
                            + ", группа " + (holder.Hot ? "каждый кадр" : "по очереди")
                            + (holder.IsImg
                                ? (holder.Img.enabled ? ", картинка включена" : ", картинка выключена")
                                : (holder.Sr.enabled ? ", рисовальщик включён" : ", рисовальщик выключен")
                                  + (holder.Sr.isVisible ? ", виден" : ", не виден")));
                    }
                }
            }
        }

        holder.Polled = true;
        holder.EventsAtPoll = holder.Events;
        // Handle changes finalSprite only when it assigns, so LastSprite ends as the sprite the
        // object now shows.
        finalSprite = id;
        // lastFound keeps Handle's result for the caller.
        lastFound = holder.IsImg ? Handle(null, holder.Img, cur) : Handle(holder.Sr, null, cur);
        holder.LastSprite = finalSprite;
        return true;
    }

    /// <summary>
    /// A kind with any missed change is refused for good and skipped afterwards; otherwise
    /// TrustAfter announced changes make it trusted.
    /// </summary>
    private static void Judge()
    {
        for (int kind = 0; kind < 2; kind++)
        {
            if (refused[kind]) continue;
            string what = kind == 0 ? "спрайты" : "интерфейс";
            if (missedChanges[kind] > 0)
            {
                refused[kind] = true;
                bool was = trusted[kind];
                trusted[kind] = false;
                Plugin.Log.LogInfo("Exuvia: T2D: " + what + ": смена картинки прошла без уведомления от игры (с уведомлением: "
                    + seenChanges[kind] + ") — "
                    + (was ? "возвращаюсь к проверке каждый кадр." : "остаюсь на проверке каждый кадр."));
            }
            else if (!trusted[kind] && seenChanges[kind] >= TrustAfter)
            {
                trusted[kind] = true;
                Plugin.Log.LogInfo("Exuvia: T2D: " + what + ": игра исправно сообщает о смене картинок ("
                    + seenChanges[kind] + " из " + seenChanges[kind] + ") — проверка каждый кадр заменена редкой страховочной.");
            }
        }
    }

    private static string Mode(int kind, string what)
    {
        string how = trusted[kind] ? "по уведомлениям"
            : refused[kind] ? "каждый кадр (уведомления подвели)"
            : "каждый кадр (уведомления проверяются)";
        return what + ": " + how + ", смен с уведомлением " + seenChanges[kind] + ", без " + missedChanges[kind]
            + ", у выключенных " + quietChanges[kind];
    }

    /// <summary>
    /// Name with up to three ancestors, e.g. "Canvas/Panel/Button/Icon", for log lines.
    /// </summary>
    private static string PathOf(Transform node)
    {
        string path = node.name;
        for (int i = 0; i < 3 && node.parent != null; i++)
        {
            node = node.parent;
            path = node.name + "/" + path;
        }
        return path;
    }

    /// <summary>
    /// Adds, once per id, a sprite-change callback for renderers and a T2DWake component on the
    /// object; Wake is set only when that component is there and enabled, and an exception leaves
    /// the holder without it.
    /// </summary>
    private static void Listen(Holder holder)
    {
        if (!listening.Add(holder.Id)) return;
        try
        {
            if (holder.Sr != null)
            {
                // One cached delegate is registered for all renderers.
                onSpriteChanged ??= OnSpriteChanged;
                holder.Sr.RegisterSpriteChangeCallback(onSpriteChanged);
            }
        }
        catch (Exception) { }

        try
        {
            var go = holder.Sr != null ? holder.Sr.gameObject : holder.Img.gameObject;
            var wake = go.GetComponent<T2DWake>();
            if (wake == null) wake = go.AddComponent<T2DWake>();
            if (wake != null && wake.enabled)
            {
                holder.Wake = true;
                holder.Asleep = !go.activeInHierarchy;
            }
        }
        catch (Exception)
        {
            holder.Wake = false;
            holder.Asleep = false;
        }
    }

    private static Holder Find(int id)
    {
        if (hot.TryGetValue(id, out var h) || coldById.TryGetValue(id, out h)) return h;
        return null;
    }

    internal static void Slept(int id)
    {
        var h = Find(id);
        if (h != null && h.Wake) h.Asleep = true;
    }

    /// <summary>
    /// An object flagged asleep yet active means the wake component missed it; the holder loses
    /// Wake and Asleep, and the first five cases are logged.
    /// </summary>
    private static void Recheck(int id, GameObject obj)
    {
        var h = Find(id);
        if (h == null || !h.Asleep) return;
        if (!obj.activeInHierarchy) return;
        h.Asleep = false;
        h.Wake = false;
        if (wakeFailures++ < 5)
            Plugin.Log.LogInfo("Exuvia: T2D: будильник не сработал у объекта " + PathOf(obj.transform) + " — проверяю его каждый кадр.");
    }

    /// <summary>
    /// Clears Asleep even while busy; outside our own assignments it counts a notification and
    /// handles the current sprite, as the hooks do.
    /// </summary>
    internal static void Woke(SpriteRenderer renderer, Image img)
    {
        if (renderer == null && img == null)
            return;
        Holder h = Find(renderer != null ? renderer.GetInstanceID() : img.GetInstanceID());
        if (h != null)
            h.Asleep = false;
        if (busy)
            return;
        long ticks = Stopwatch.GetTimestamp();
        if (renderer != null)
        {
            Noted(renderer.GetInstanceID());
            if (wanted.Count > 0)
                try { Handle(renderer, null, renderer.sprite); }
                catch (Exception) { }
        }
        else if (img != null)
        {
            Noted(img.GetInstanceID());
            if (wanted.Count > 0)
                try { Handle(null, img, img.sprite); }
                catch (Exception) { }
        }
        HookCalls++;
        HookTicks += Stopwatch.GetTimestamp() - ticks;
    }

    private static void OnSpriteChanged(SpriteRenderer renderer)
    {
        if (busy || renderer == null) return;
        long t = Stopwatch.GetTimestamp();
        Noted(renderer.GetInstanceID());
        if (wanted.Count > 0)
            try { Handle(renderer, null, renderer.sprite); } catch (Exception) { }
        HookCalls++;
        HookTicks += Stopwatch.GetTimestamp() - t;
    }

    private static void Noted(int id)
    {
        if (hot.TryGetValue(id, out var h) || coldById.TryGetValue(id, out h)) h.Events++;
    }

    /// <summary>
    /// Touched objects go straight to hot; untouched ones join cold once and are passed to Listen.
    /// </summary>
    private static void Watch(SpriteRenderer renderer, Image img, int id, int found)
    {
        if (found != None) { MarkHot(renderer, img); return; }
        if (hot.ContainsKey(id) || coldById.ContainsKey(id)) return;
        var h = new Holder { Sr = renderer, Img = img, Id = id, IsImg = renderer == null };
        cold.Add(h);
        coldById[id] = h;
        Listen(h);
    }

    /// <summary>
    /// A holder moved from cold stays in the cold list, marked Hot, until CleanAfterSceneLoad
    /// removes it; hotChanged records that hot was modified.
    /// </summary>
    private static Holder MarkHot(SpriteRenderer renderer, Image img)
    {
        int id = renderer != null ? renderer.GetInstanceID() : img.GetInstanceID();
        if (hot.TryGetValue(id, out var h)) return h;
        if (coldById.TryGetValue(id, out h))
            coldById.Remove(id);
        else
            h = new Holder { Sr = renderer, Img = img, Id = id, IsImg = renderer == null };
        h.Hot = true;
        hot[id] = h;
        hotChanged = true;
        Listen(h);
        return h;
    }
}
