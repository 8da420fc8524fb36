/*
 * Makes the game's video players play videos from Customizer packs in place of their clips.
 * Enable installs a Harmony prefix on VideoPlayer.Play once; the prefix looks up the pack video for
 * the player's clip by the clip's name with PackStore.VideoFor and, when there is one, switches the
 * player to that file (source Url, url the file's full path; Unity's url takes a plain path as well
 * as a file:// URL). The clip itself is left on the player, so a player we switched goes back to
 * its clip when its pack video is gone, and is moved to another file when the winning file
 * changes. OnSceneLoaded does the same for every player of a loaded scene, inactive ones included,
 * because a player set to play on awake starts without a call to Play; one that is already playing
 * is started again on the new source. Players with no pack video keep their clip.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Video;

namespace Exuvia
{
    /// <summary>
    /// Заставки из паков: VideoPlayer с клипом, для которого в паке есть видео
    /// (по имени клипа, с суффиксами _30, _60, ...), играет файл из пака.
    /// </summary>
    static class VideoHook
    {
        static bool patched;
        /// <summary>
        /// Players we switched (by instance ID) to the url we set; a player whose url or source
        /// has since been changed by the game is no longer treated as ours.
        /// </summary>
        static readonly Dictionary<int, string> ours = new();

        internal static void Enable()
        {
            if (patched)
                return;
            // Set first, so a failed patch is not retried.
            patched = true;
            try
            {
                var harmony = new Harmony("elratra.exuvia.video");
                var play = typeof(VideoPlayer).GetMethod("Play", Type.EmptyTypes);
                if (play == null)
                {
                    Plugin.Log.LogWarning("Exuvia: заставки: не найден VideoPlayer.Play, видео из паков не применяются.");
                    return;
                }
                harmony.Patch(play, prefix: new HarmonyMethod(typeof(VideoHook), nameof(BeforePlay)));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Exuvia: заставки: перехват не поставился (" + ex.Message + "), видео из паков не применяются.");
            }
        }

        internal static void OnSceneLoaded()
        {
            try
            {
                int done = 0;
                foreach (var player in UnityEngine.Object.FindObjectsByType<VideoPlayer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (player == null || !Swap(player))
                        continue;
                    done++;
                    // Restarts a player that was already playing its clip; the prefix then finds
                    // it switched and leaves it as is.
                    if (player.isPlaying)
                        player.Play();
                }
                if (done > 0)
                    Plugin.Log.LogInfo("Exuvia: заставок из паков в сцене: " + done);
            }
            catch (Exception ex) { Plugin.Log.LogError("Exuvia: ошибка при подмене заставок: " + ex); }
        }

        static void BeforePlay(VideoPlayer __instance)
        {
            if (__instance == null)
                return;
            try { Swap(__instance); }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns true when the player's source or url was changed. Example: a player of clip
        /// "intro" with Video/intro_30.webm in an enabled pack gets source Url and url
        /// ".../Video/intro_30.webm"; a clip "credits" with no such file keeps its clip.
        /// </summary>
        static bool Swap(VideoPlayer player)
        {
            var clip = player.clip;
            if (clip == null)
                return false;
            int id = player.GetInstanceID();
            bool mine = ours.TryGetValue(id, out var was) && player.source == VideoSource.Url && player.url == was;
            // A player the game itself set to a url is left alone.
            if (player.source != VideoSource.VideoClip && !mine)
                return false;
            string path = PackStore.VideoFor(clip.name);
            if (path == null)
            {
                if (!mine)
                    return false;
                // Our video is gone (pack turned off): back to the game's clip.
                player.source = VideoSource.VideoClip;
                ours.Remove(id);
                return true;
            }
            if (mine && was == path)
                return false;
            player.source = VideoSource.Url;
            player.url = path;
            ours[id] = path;
            Plugin.Log.LogInfo("Exuvia: заставка " + clip.name + " из пака: " + path);
            return true;
        }
    }
}
