/*
 * Replaces the game's sound clips with clips from packs at the moment Unity plays them. Tick runs
 * on a timer, rebuilds the map from vanilla clip name to pack file only when the pack state string
 * changes, and installs Harmony prefixes on Unity's play helpers the first time any sound is
 * wanted. The prefixes look up a replacement by the vanilla clip's name and load and cache it on
 * first use, and a path that fails to load is not tried again. Each loaded clip is mapped back to
 * its vanilla clip and source path, so a swapped clip can be kept or reverted when the wanted map
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace Exuvia
{
    /// <summary>
    /// Подмена звуков игры звуками из паков.
    /// Перехватываем Unity на проигрывании: AudioSource.clip и audioSource.PlayOneShot.
    /// Клип игры подменяется нашим по имени; уже подставленный наш клип возвращается к исходному,
    /// если он больше не нужен.
    /// </summary>
    static class SoundEngine
    {
        /// <summary>
        /// When false, Tick sets the state to "off" with an empty wanted map, and BeforePlay then
        /// puts the vanilla clip back on any source that still holds one of ours.
        /// </summary>
        internal static bool Enabled = true;
        const float CondEvery = 0.5f;
        static bool patched;
        /// <summary>
        /// True only while Set assigns a clip, so both prefixes return at once during that
        /// assignment.
        /// </summary>
        static bool busy;
        /// <summary>
        /// Unscaled time before which Tick does nothing; Request sets it to zero to force a check
        /// on the next call.
        /// </summary>
        static float nextCond;
        /// <summary>
        /// Vanilla clip name (case-insensitive) to pack file path; Tick replaces the whole
        /// dictionary rather than editing it.
        /// </summary>
        static Dictionary<string, string> wanted = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last pack state seen; Tick rebuilds wanted only when StitchStore.State returns something
        /// different.
        /// </summary>
        static string state = "";
        /// <summary>
        /// Keyed by file path, so several vanilla names that point at one file share one loaded
        /// clip.
        /// </summary>
        static readonly Dictionary<string, AudioClip> clips = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Nothing in this file removes entries, so a path that failed once is skipped for the rest
        /// of the session.
        /// </summary>
        static readonly HashSet<string> failed = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Наши клипы → исходные клипы игры (их ищем обратно при замене уже заменённого звука).</summary>
        static readonly Dictionary<int, AudioClip> originalOfOurs = new();
        /// <summary>
        /// The path each of our clips came from; BeforePlay compares it with the current wanted
        /// path to decide whether the clip is still valid.
        /// </summary>
        static readonly Dictionary<int, string> pathOfOurs = new();
        /// <summary>
        /// Source → the vanilla clip BeforePlay replaced on it; a shared clip of ours cannot tell
        /// which of its vanilla clips a source had.
        /// </summary>
        static readonly Dictionary<int, AudioClip> originalOfSource = new();

        internal static int WantedCount => wanted.Count;

        /// <summary>В паках сменилось: заново собрать ответ, Update проверит на следующем такте.</summary>
        internal static void Request() => nextCond = 0f;


        /// <summary>
        /// Uses unscaled time, so the 0.5 s poll keeps running while the game is paused with
        /// timeScale at zero.
        /// </summary>
        internal static void Tick()
        {
            float now = Time.unscaledTime;
            if (now < nextCond)
                return;
            // Set before the try block, so an exception still waits a full interval before the
            // next attempt.
            nextCond = now + CondEvery;
            try
            {
                var ctx = SpriteEngine.MakeCtx();
                string cur = Enabled ? StitchStore.State(ctx) : "off";
                if (cur == state)
                    return;
                state = cur;
                wanted = Enabled ? StitchStore.BuildWantedSounds(ctx) : new(StringComparer.OrdinalIgnoreCase);
                if (wanted.Count > 0)
                {
                    // Prefixes are installed only once sounds are wanted, and never removed; with
                    // an empty map they return early.
                    if (!patched)
                        Patch();
                    Plugin.Log.LogInfo("Exuvia: звуков в действующих паках: " + wanted.Count);
                }
            }
            catch (Exception ex) { Plugin.Log.LogError("Exuvia: ошибка при подготовке звуков: " + ex); }
        }

        static void Patch()
        {
            // Set first, so a failed patch is not retried on every tick.
            patched = true;
            try
            {
                var harmony = new Harmony("elratra.exuvia.sounds");
                // Looks up Unity's static helpers by exact signature; a missing one disables only
                // its own path (Play or PlayOneShot).
                var play = typeof(AudioSource).GetMethod("PlayHelper", BindingFlags.Static | BindingFlags.Public
                                                          | BindingFlags.NonPublic, null,
                    new[] { typeof(AudioSource), typeof(ulong) }, null);
                var playOneShot = typeof(AudioSource).GetMethod("PlayOneShotHelper", BindingFlags.Static | BindingFlags.Public
                                                           | BindingFlags.NonPublic, null,
                    new[] { typeof(AudioSource), typeof(AudioClip), typeof(float) }, null);
                if (play != null)
                    harmony.Patch(play, prefix: new HarmonyMethod(typeof(SoundEngine), nameof(BeforePlay)));
                if (playOneShot != null)
                    harmony.Patch(playOneShot, prefix: new HarmonyMethod(typeof(SoundEngine), nameof(BeforeOneShot)));
                if (play == null || playOneShot == null)
                    Plugin.Log.LogWarning("Exuvia: звуки: не найдены методы проигрывания Unity, часть звуков не подменится.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Exuvia: звуки: перехват не поставился (" + ex.Message + "), звуки из паков не применяются.");
            }
        }

        static void BeforePlay(AudioSource source)
        {
            if (busy || source == null)
                return;
            try
            {
                var clip = source.clip;
                if (clip == null)
                    return;
                // Уже наш: оставить, если он и сейчас желаемый; иначе вернуть исходный клип игры и искать заново.
                if (originalOfOurs.TryGetValue(clip.GetInstanceID(), out var original))
                {
                    if (originalOfSource.TryGetValue(source.GetInstanceID(), out var sourceOriginal))
                        original = sourceOriginal;
                    // Example: a source holds our clip loaded from a.wav for vanilla "hit". If
                    // wanted["hit"] is still a.wav the clip stays; if it is now b.wav, the vanilla
                    // clip is restored and Find loads b.wav.
                    if (original != null && wanted.TryGetValue(original.name, out var want) &&
                        want == pathOfOurs[clip.GetInstanceID()])
                        return;
                    // The vanilla clip has been destroyed (Unity null), so there is nothing to
                    // restore and our clip is left in place.
                    if (original == null)
                        return;
                    Set(source, original);
                    clip = original;
                }
                if (wanted.Count == 0)
                    return;
                var ours = Find(clip);
                if (ours != null)
                {
                    originalOfSource[source.GetInstanceID()] = clip;
                    Set(source, ours);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Changes only the clip argument passed to PlayOneShotHelper and never source.clip, so
        /// this path needs no revert bookkeeping.
        /// </summary>
        static void BeforeOneShot(ref AudioClip clip)
        {
            if (busy || clip == null || wanted.Count == 0)
                return;
            try
            {
                var ours = Find(clip);
                if (ours != null)
                    clip = ours;
            }
            catch (Exception) { }
        }

        static void Set(AudioSource source, AudioClip clip)
        {
            busy = true;
            try { source.clip = clip; }
            finally { busy = false; }
        }

        /// <summary>Наш клип на ванильный: по имени (в Unity играет ссылка — имя в ней ванильное). Кеш — по путям и по итогу.</summary>
        static AudioClip Find(AudioClip vanilla)
        {
            var name = vanilla.name;
            if (string.IsNullOrEmpty(name) || !wanted.TryGetValue(name, out var path))
                return null;
            // The null check also catches a cached clip that Unity has destroyed; that path is
            // then loaded again and the cache entry is overwritten.
            if (clips.TryGetValue(path, out var clip) && clip != null)
            {
                // A shared clip records only the vanilla clip that most recently resolved to it.
                originalOfOurs[clip.GetInstanceID()] = vanilla;
                return clip;
            }
            if (failed.Contains(path))
                return null;
            clip = Load(path, name);
            if (clip == null)
            {
                failed.Add(path);
                return null;
            }
            // HideAndDontSave includes DontUnloadUnusedAsset, so Resources.UnloadUnusedAssets does
            // not free cached clips.
            clip.hideFlags = HideFlags.HideAndDontSave;
            clips[path] = clip;
            originalOfOurs[clip.GetInstanceID()] = vanilla;
            pathOfOurs[clip.GetInstanceID()] = path;
            // A format mismatch is only logged; the clip plays at its own rate and channel count.
            if (clip.frequency != vanilla.frequency || clip.channels != vanilla.channels)
                Plugin.Log.LogInfo("Exuvia: звук " + name + ": в паке " + clip.frequency + " Гц, каналов " + clip.channels +
                                   "; в игре " + vanilla.frequency + " Гц, каналов " + vanilla.channels);
            return clip;
        }

        /// <summary>WAV своим разбором; ogg/mp3 и прочее — читалкой Unity (ждём её до пяти секунд).</summary>
        static AudioClip Load(string path, string name)
        {
            try
            {
                if (path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                {
                    var err = Wav.Parse(File.ReadAllBytes(path), out var samples, out int ch, out int sr);
                    // Samples are interleaved, so frames = samples / channels: 88200 samples with
                    // 2 channels give 44100 frames, one second at 44100 Hz. A parse with less than
                    // one frame falls through to Unity without a log line.
                    if (err == null && samples.Length >= ch)
                    {
                        var clip = AudioClip.Create("Exuvia " + name, samples.Length / ch, ch, sr, false);
                        clip.SetData(samples, 0);
                        return clip;
                    }
                    if (err != null)
                        Plugin.Log.LogInfo("Exuvia: звук " + path + ": " + err + " — пробую через Unity.");
                }
                return LoadWithUnity(path, name);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Exuvia: звук " + path + ": " + ex.Message);
                return null;
            }
        }

        static AudioClip LoadWithUnity(string path, string name)
        {
            // Backslashes become forward slashes and the path is escaped to form a file URI;
            // AudioType.UNKNOWN leaves the format to Unity.
            using var req = UnityWebRequestMultimedia.GetAudioClip("file:///" + Uri.EscapeUriString(path.Replace("\\", "/")), AudioType.UNKNOWN);
            var op = req.SendWebRequest();
            var sw = Stopwatch.StartNew();
            // Spins on the calling thread, blocking it until the request finishes or 5000 ms pass.
            while (!op.isDone && sw.ElapsedMilliseconds < 5000) { }
            if (!op.isDone || req.result != UnityWebRequest.Result.Success)
            {
                Plugin.Log.LogWarning("Exuvia: звук " + path + " не прочитан: " + (op.isDone ? req.error : "слишком долго"));
                return null;
            }
            var clip = DownloadHandlerAudioClip.GetContent(req);
            if (clip != null)
                clip.name = "Exuvia " + name;
            return clip;
        }
    }
}
