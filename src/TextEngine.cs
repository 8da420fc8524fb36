/*
 * Replaces the game's texts with texts from the Text folders of packs at the moment the game looks
 * them up. Tick runs on a timer and rebuilds the map from sheet and key to text only when the pack
 * state string changes; Request clears the last state, so the next Tick reads the sheets again.
 * Each sheet file "<sheet>.txt" of every active layer's Text folder is read with
 * StitchText.ParseSheet, bottom layer first, so a key in an upper layer wins over the same key
 * below it, and keys found only below are kept. A Harmony postfix on Language.Get is installed the
 * first time any text is wanted; it swaps the game's result for ours when the sheet and key are in
 * the map and leaves it alone otherwise, so with the map empty (Enabled off) the game's own texts
 * come back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using TeamCherry.Localization;
using UnityEngine;

namespace Exuvia
{
    /// <summary>
    /// Подмена текстов игры текстами из паков (папка Text).
    /// Перехватываем Language.Get: если в действующих паках есть текст для этого листа и ключа,
    /// игра получает его, иначе свой.
    /// </summary>
    static class TextEngine
    {
        /// <summary>
        /// When false, Tick sets the state to "off" with an empty map, and the postfix then leaves
        /// every text as the game gave it.
        /// </summary>
        internal static bool Enabled = true;
        const float CondEvery = 0.5f;
        static bool patched;
        /// <summary>
        /// Unscaled time before which Tick does nothing; Request sets it to zero to force a check
        /// on the next call.
        /// </summary>
        static float nextCond;
        /// <summary>
        /// Sheet title (case-insensitive, from the file name) to key to text; Tick replaces the
        /// whole dictionary rather than editing it.
        /// </summary>
        static Dictionary<string, Dictionary<string, string>> texts = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last pack state seen. "" never equals a built state ("off" or one starting with the
        /// version), so after Request the next check always rebuilds.
        /// </summary>
        static string state = "";

        /// <summary>В паках сменилось: заново прочитать тексты на следующем такте.</summary>
        internal static void Request()
        {
            nextCond = 0f;
            state = "";
        }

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
                texts = Enabled ? Build(ctx) : new(StringComparer.OrdinalIgnoreCase);
                if (texts.Count > 0)
                {
                    // The postfix is installed only once texts are wanted, and never removed; with
                    // an empty map it returns at once.
                    if (!patched)
                        Patch();
                    int n = 0;
                    foreach (var sheet in texts.Values)
                        n += sheet.Count;
                    Plugin.Log.LogInfo("Exuvia: текстов в действующих паках: " + n + " (листов " + texts.Count + ")");
                }
            }
            catch (Exception ex) { Plugin.Log.LogError("Exuvia: ошибка при подготовке текстов: " + ex); }
        }

        /// <summary>
        /// Folders come bottom-up from StitchStore.TextDirs, so a later folder overwrites an
        /// earlier one key by key. Within a folder the files are read in sorted order.
        /// </summary>
        static Dictionary<string, Dictionary<string, string>> Build(CondCtx ctx)
        {
            var map = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (string dir in StitchStore.TextDirs(ctx))
            {
                string[] files = Directory.GetFiles(dir, "*.txt");
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                foreach (string file in files)
                {
                    // Example: Text/MainMenu.txt holds keys of the sheet "MainMenu".
                    string sheet = Path.GetFileNameWithoutExtension(file);
                    try
                    {
                        var parsed = StitchText.ParseSheet(file);
                        if (parsed.Count == 0)
                            continue;
                        if (!map.TryGetValue(sheet, out var keys))
                            map[sheet] = keys = new Dictionary<string, string>();
                        foreach (var kv in parsed)
                            keys[kv.Key] = kv.Value;
                    }
                    // An unreadable file is skipped; the other sheets are still served.
                    catch (Exception ex) { Plugin.Log.LogWarning("Exuvia: текст " + file + ": " + ex.Message); }
                }
            }
            return map;
        }

        static void Patch()
        {
            // Set first, so a failed patch is not retried on every tick.
            patched = true;
            try
            {
                var harmony = new Harmony("elratra.exuvia.texts");
                var get = typeof(Language).GetMethod("Get", new[] { typeof(string), typeof(string) });
                if (get == null)
                {
                    Plugin.Log.LogWarning("Exuvia: тексты: не найден Language.Get, тексты из паков не применяются.");
                    return;
                }
                harmony.Patch(get, postfix: new HarmonyMethod(typeof(TextEngine), nameof(AfterGet)));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Exuvia: тексты: перехват не поставился (" + ex.Message + "), тексты из паков не применяются.");
            }
        }

        /// <summary>
        /// Harmony postfix: parameter names match Language.Get(key, sheetTitle). Keys are compared
        /// exactly, as ParseSheet stores them.
        /// </summary>
        static void AfterGet(string key, string sheetTitle, ref string __result)
        {
            if (texts.Count == 0 || key == null || sheetTitle == null)
                return;
            if (texts.TryGetValue(sheetTitle, out var keys) && keys.TryGetValue(key, out var text))
                __result = text;
        }
    }
}
