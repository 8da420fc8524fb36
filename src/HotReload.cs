/*
 * Watches the Skins folder and everything under it, and once the files have stopped changing for a
 * moment, rescans the skins on the main thread the way the skins window's Reload does and asks
 * every engine to apply the result. The watcher's events arrive on a pool thread and only bump a
 * counter; Tick, called every frame, sees the counter move and waits for it to stay put for
 * Settle seconds of Time.unscaledTime. Folders whose name starts with an underscore at the top of
 * Skins (_installed, _tmp, exported templates) are read by no store, so changes there are ignored,
 * and so are the active.txt markers, which the mod writes itself when a pack is switched.
 */
using System;
using System.IO;
using System.Threading;
using UnityEngine;

namespace Exuvia
{
    // Слежение за папкой Skins: изменённые, новые и удалённые файлы скинов подхватываются на лету.
    internal static class HotReload
    {
        /// <summary>
        /// Seconds without a new event before the rescan; copying a skin folder raises a burst of
        /// events, and this keeps it to one rescan after the burst.
        /// </summary>
        private const float Settle = 0.75f;

        private static FileSystemWatcher watcher;
        private static string root = "";

        /// <summary>
        /// Bumped from the watcher's thread; Tick compares it with seen.
        /// </summary>
        private static int changes;
        private static int seen;
        private static float reloadAt;
        private static bool pending;

        // Начать следить за папкой скинов. Пустая или несуществующая папка — не следить.
        internal static void Start(string dir)
        {
            Stop();
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            try
            {
                root = Path.GetFullPath(dir).TrimEnd('\\', '/');
                var w = new FileSystemWatcher(root);
                w.IncludeSubdirectories = true;
                w.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size;
                w.Changed += OnEvent;
                w.Created += OnEvent;
                w.Deleted += OnEvent;
                w.Renamed += OnRenamed;
                // An overflowed event buffer means changes were lost, so it counts as a change.
                w.Error += delegate { Interlocked.Increment(ref changes); };
                w.EnableRaisingEvents = true;
                watcher = w;
            }
            catch (Exception e)
            {
                watcher = null;
                Plugin.Log.LogWarning("Exuvia: не получилось следить за папкой Skins (" + e.Message + ") — изменения подхватятся после перезапуска или по кнопке «Обновить список».");
            }
        }

        // Перестать следить.
        internal static void Stop()
        {
            var w = watcher;
            watcher = null;
            pending = false;
            if (w == null) return;
            try
            {
                w.EnableRaisingEvents = false;
                w.Dispose();
            }
            catch (Exception) { }
        }

        // Каждый кадр: когда изменения улеглись — перечитать скины.
        internal static void Tick(Menu menu)
        {
            if (watcher == null) return;
            float now = Time.unscaledTime;
            int n = Volatile.Read(ref changes);
            // Every new event pushes the rescan back by Settle seconds.
            if (n != seen)
            {
                seen = n;
                pending = true;
                reloadAt = now + Settle;
                return;
            }
            if (!pending || now < reloadAt) return;
            pending = false;
            Reload(menu);
        }

        /// <summary>
        /// The same steps as Menu.Reload, with the startup's install of new archives: the stores are
        /// rescanned, the menu's rows are rebuilt on the new packs, then every engine is asked for a
        /// fresh pass.
        /// </summary>
        private static void Reload(Menu menu)
        {
            try
            {
                System.Diagnostics.Stopwatch t = System.Diagnostics.Stopwatch.StartNew();
                // New archives are installed first, as at startup, so the stores then see them.
                Plugin.InstallNewSkins();
                PackStore.Scan();
                StitchStore.Scan();
                menu.BuildRows();
                Plugin.Log.LogInfo("Exuvia: в папке Skins есть изменения — скины перечитаны за " + t.ElapsedMilliseconds + " мс.");
                Engine.Request();
                SpriteEngine.Request();
                T2DEngine.Request();
                TextEngine.Request();
                SoundEngine.Request();
                RecolorEngine.Request();
                T2D.Rescan();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Exuvia: не удалось перечитать скины после изменений в папке Skins (" + e.Message + ").");
            }
        }

        private static void OnEvent(object sender, FileSystemEventArgs e)
        {
            if (!Ignored(e.FullPath)) Interlocked.Increment(ref changes);
        }

        private static void OnRenamed(object sender, RenamedEventArgs e)
        {
            // A rename counts when either name is in a watched place, so moving a skin out of
            // _installed, or into it, is seen.
            if (!Ignored(e.FullPath) || !Ignored(e.OldFullPath)) Interlocked.Increment(ref changes);
        }

        /// <summary>
        /// True for an active.txt marker, and for a top-level entry of Skins whose name starts
        /// with an underscore and everything inside it; for example, Skins/_installed and
        /// Skins/_installed/a.zip. Skins/_old.zip is not ignored, since Installer lists archives
        /// at the top whatever their name.
        /// </summary>
        private static bool Ignored(string path)
        {
            if (string.IsNullOrEmpty(path) || path.Length <= root.Length + 1) return false;
            // PackStore.SetEnabled has already updated its list when it writes the marker.
            if (string.Equals(Path.GetFileName(path), PackStore.ActiveFile, StringComparison.OrdinalIgnoreCase)) return true;
            string rest = path.Substring(root.Length + 1);
            if (rest[0] != '_') return false;
            if (rest.IndexOfAny(new[] { '\\', '/' }) > 0) return true;
            string ext = Path.GetExtension(rest).ToLowerInvariant();
            return ext != ".zip" && ext != ".rar" && ext != ".7z";
        }
    }
}
