/*
 * Recolors scene sprite renderers, particle start colours and ambient light by SceneColors rules,
 * and puts the original colours back. Twice a second Tick checks whether the skin state or the
 * active scene changed; on a change it first restores everything under the old rules, then builds
 * new ones. Every two seconds Apply looks for matching objects not yet handled, recording each
 * one's original colour by instance ID before recoloring it. Ambient light is re-enforced on every
 * tick, and Request zeroes both timers so the next Tick runs both steps.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Exuvia
{
    // Перекраска сцены по правилам цвета: цвет спрайтов, стартовый цвет частиц и общий свет.
    // Исходные цвета запоминаются и возвращаются при смене сцены или состояния.
    internal static class RecolorEngine
    {
        private const float CondEvery = 0.50f; // how often to check for a changed scene or state
        private const float ApplyEvery = 2.0f;  // how often to look for new objects to recolor

        /// <summary>
        /// Replaced only after RestoreAll, which still needs the old Ambient rule.
        /// </summary>
        private static SceneColors rules = new SceneColors();
        /// <summary>
        /// "" never equals a built state ("off" or one containing "|"), so the first check always
        /// rebuilds.
        /// </summary>
        private static string state = "";
        internal static bool Enabled = true;

        /// <summary>
        /// Keyed by Unity instance ID; Apply skips any ID already here, so a recolored colour is
        /// never recorded as the original.
        /// </summary>
        private static readonly Dictionary<int, SrRec> appliedSr = new Dictionary<int, SrRec>();
        private static readonly Dictionary<int, PsRec> appliedPs = new Dictionary<int, PsRec>();

        // Force a state check and a recolor pass on the next tick.
        internal static void Request()
        {
            nextCond = 0;
            nextApply = 0;
        }

        /// <summary>
        /// Counts records, which may include objects destroyed since they were recolored.
        /// </summary>
        internal static int AppliedCount => appliedSr.Count + appliedPs.Count;

        // Ambient light as it was before it was overridden.
        private static bool ambientApplied;
        private static Color ambLight, ambSky, ambEquator, ambGround;

        private static float nextCond;
        private static float nextApply;

        internal static void Tick()
        {
            // unscaledTime keeps the checks running while game time is paused or slowed.
            var t0 = Time.unscaledTime;
            try
            {
                if (t0 >= nextCond)
                {
                    nextCond = t0 + CondEvery;
                    var scene = "";
                    // If reading the scene name fails, "" is used and still forms a valid state.
                    try { scene = SceneManager.GetActiveScene().name ?? ""; }
                    catch (Exception) { }
                    var ctx = SpriteEngine.MakeCtx();

                    // The state is the skin state plus the scene name; on change everything is restored and rebuilt.
                    var now = Enabled ? StitchStore.State(ctx) + "|" + scene : "off";
                    // Example: if State returns "A" in scene "Town", the state is "A|Town";
                    // turning Enabled off gives "off", which restores everything and leaves empty
                    // rules.
                    if (now != state)
                    {
                        state = now;
                        // This must run before rules is replaced, because it uses the old Ambient
                        // rule to decide whether to restore the light.
                        RestoreAll();
                        rules = Enabled ? StitchStore.BuildSceneColors(ctx, scene) : new SceneColors();
                        // Makes Apply run for the new rules on this same tick.
                        nextApply = 0;

                        if (!rules.Empty) Plugin.Log.LogInfo("Exuvia: перекраска сцены " + scene
                            + ": правил для спрайтов " + rules.Renderer.Count
                            + ", для частиц " + rules.Particle.Count
                            + (rules.Ambient != null ? ", общий свет" : ""));
                    }
                }

                // With no rules, nothing else runs, Apply included.
                if (rules.Empty) return;

                // Ambient light is checked every frame.
                if (rules.Ambient != null) EnforceAmbient();

                if (t0 >= nextApply)
                {
                    nextApply = t0 + ApplyEvery;
                    Apply();
                }
            }
            catch (Exception e) { Plugin.Log.LogError("Exuvia: ошибка при перекраске сцены: " + e); }
        }

        // Recolor scene sprite renderers and particle systems that match a rule and were not recolored yet.
        private static void Apply()
        {
            var done = 0;

            // Including inactive objects means disabled sprites are recolored too, and keep their
            // colour when later enabled.
            if (rules.Renderer.Count > 0)
                foreach (var r in UnityEngine.Object.FindObjectsByType<SpriteRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (r == null || !SceneOwned(r.gameObject)) continue;
                    var id = r.GetInstanceID();
                    if (appliedSr.ContainsKey(id)) continue;

                    var c = r.color;
                    var rule = Match(rules.Renderer, c);
                    if (rule == null) continue;
                    // The group filter applies only to sprite renderers; particle systems are
                    // matched by colour alone.
                    if (rules.Groups.Count > 0 && !InGroups(r.transform)) continue; // not this scene's object

                    // The original colour is saved before the change so that RestoreAll can put it
                    // back.
                    appliedSr[id] = new SrRec { Sr = r, Vanilla = c };
                    r.color = ToColor(rule.New);
                    done++;
                }

            if (rules.Particle.Count > 0)
                foreach (var ps in UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (ps == null || !SceneOwned(ps.gameObject)) continue;
                    var id = ps.GetInstanceID();
                    if (appliedPs.ContainsKey(id)) continue;

                    // Only a single start colour is recolored, not gradients.
                    var main = ps.main;
                    var mmg = main.startColor;
                    // Systems using gradients or random colours are skipped without a record, so
                    // every Apply checks them again.
                    if (mmg.mode != ParticleSystemGradientMode.Color) continue;

                    var c = mmg.color;
                    var rule = Match(rules.Particle, c);
                    if (rule == null) continue;

                    appliedPs[id] = new PsRec { Ps = ps, Vanilla = c };
                    main.startColor = new ParticleSystem.MinMaxGradient(ToColor(rule.New));
                    done++;
                }

            if (done > 0) Plugin.Log.LogInfo("Exuvia: перекрашено объектов сцены: " + done);
        }

        private static ColorRule Match(List<ColorRule> list, Color color)
        {
            for (int i = 0; i < list.Count; i++)
                if (list[i].Matches(color.r, color.g, color.b, color.a)) return list[i]; // first matching rule wins
            return null;
        }

        /// <summary>
        /// The array must hold at least four values, in the order r, g, b, a.
        /// </summary>
        private static Color ToColor(float[] c) => new Color(c[0], c[1], c[2], c[3]);

        // Objects moved to DontDestroyOnLoad are not part of the scene and are left alone.
        private static bool SceneOwned(GameObject obj)
        {
            return !string.Equals(obj.scene.name, "DontDestroyOnLoad", StringComparison.Ordinal);
        }

        // Whether the object's hierarchy path contains one of the rule groups.
        private static bool InGroups(Transform tr)
        {
            var name = tr.name;
            // Builds the path from the root, for example "World/Cave/Torch"; a group "cave"
            // matches it because the test is a case-insensitive substring search.
            for (var p = tr.parent; p != null; p = p.parent) name = p.name + "/" + name;
            foreach (var g in rules.Groups)
                if (name.IndexOf(g, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        // Keep the ambient light at the rule's colour; remember the previous values before overriding.
        private static void EnforceAmbient()
        {
            var target = ToColor(rules.Ambient);
            // While the light still equals the target, nothing happens; after anything else
            // changes it, the current values are captured as the new originals and the target is
            // set again.
            if (ambientApplied && RenderSettings.ambientLight == target) return;

            ambLight = RenderSettings.ambientLight;
            ambSky = RenderSettings.ambientSkyColor;
            ambEquator = RenderSettings.ambientEquatorColor;
            ambGround = RenderSettings.ambientGroundColor;
            SetAmbient(target, target, target, target);
            ambientApplied = true;
        }

        // Set the ambient colours in RenderSettings and in the global shader values.
        private static void SetAmbient(Color light, Color sky, Color equator, Color ground)
        {
            RenderSettings.ambientLight = light;
            RenderSettings.ambientSkyColor = sky;
            RenderSettings.ambientEquatorColor = equator;
            RenderSettings.ambientGroundColor = ground;
            Shader.SetGlobalColor("unity_AmbientSky", sky);
            Shader.SetGlobalColor("unity_AmbientEquator", equator);
            Shader.SetGlobalColor("unity_AmbientGround", ground);
        }

        // Restore the original colours of everything that was recolored.
        private static void RestoreAll()
        {
            // Destroyed Unity objects compare equal to null and are skipped.
            foreach (var rec in appliedSr.Values) if (rec.Sr != null) rec.Sr.color = rec.Vanilla;
            appliedSr.Clear();

            foreach (var rec in appliedPs.Values)
            {
                if (rec.Ps == null) continue;
                var main = rec.Ps.main;
                main.startColor = new ParticleSystem.MinMaxGradient(rec.Vanilla);
            }
            appliedPs.Clear();

            // Ambient light is restored only if nobody else has changed it meanwhile.
            if (ambientApplied)
            {
                ambientApplied = false;
                // If the light no longer matches the old rule's colour, the saved values are
                // dropped and the current light is left alone.
                if (rules.Ambient != null && RenderSettings.ambientLight == ToColor(rules.Ambient))
                    SetAmbient(ambLight, ambSky, ambEquator, ambGround);
            }
        }

        // Recolored object and its original colour.
        private sealed class SrRec { internal SpriteRenderer Sr; internal Color Vanilla; }
        /// <summary>
        /// Keeps only the single start colour, the one value Apply changes.
        /// </summary>
        private sealed class PsRec { internal ParticleSystem Ps; internal Color Vanilla; }
    }
}
