/*
 * Finds or makes a preview texture for a skin folder, keyed case-insensitively by folder path. The
 * first Get for a folder tries image files placed with the skin, then a PNG in the disk cache.
 * Otherwise it queues a DecodeJob whose Work makes a thumbnail from a file chosen by Thumb. Tick
 * pumps that queue while jobs are pending, and Finish turns the pixels into a texture and writes
 * the cache file. Until then, and for a folder where every step failed, Get returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.UI;

namespace Exuvia
{
    // Обложка скина: собственная картинка из папки скина, а если её нет — уменьшенная картинка
    // из выкладок скина, декодируемая в фоне и сохраняемая в кэш на диске.
    internal static class Preview
    {
        private const int Size = 320; // размер уменьшенной обложки

        private static readonly string[] OwnNames = { Installer.PreviewFile, "icon.png", "cover.png", "thumbnail.png" };

        /// <summary>
        /// One entry per folder, created on the first Get and kept even when no preview could be
        /// made, so a failed folder is not retried until Forget clears the map.
        /// </summary>
        private static readonly Dictionary<string, Item> items = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set as Owner on every job queued from here.
        /// </summary>
        private static readonly object owner = new object();

        // Папка кэша обложек; пусто — не кэшировать.
        internal static string CacheDir = "";

        // Обложка для папки скина. Пока обложка готовится в фоне, возвращается null.
        internal static Texture2D Get(string dir, bool stitch)
        {
            if (string.IsNullOrEmpty(dir)) return null;

            Item item;
            // An existing entry is returned as is, including a null Tex while its job is still
            // pending.
            if (items.TryGetValue(dir, out item)) return item.Tex;

            // The entry is stored before Start runs, so an exception inside Start still leaves it
            // in place and later calls do not repeat the attempt.
            item = new Item(); items[dir] = item;
            try { Start(item, dir, stitch); }
            catch (Exception e) { Plugin.Log.LogWarning("Exuvia: превью скина не получилось (" + e.Message + ")."); }

            return item.Tex;
        }

        // Освободить все текстуры обложек.
        internal static void Forget()
        {
            foreach (var item in items.Values) if (item.Tex != null) UnityEngine.Object.Destroy(item.Tex);
            items.Clear();
        }

        // Пока есть обложки в работе, прокачивать очередь декодирования.
        internal static void Tick()
        {
            // busy counts jobs queued by Start that have not finished; while any are pending,
            // PumpOne is called until it returns false.
            if (busy > 0) { while (DecodeJobs.PumpOne()) { } }
        }

        private static int busy;

        private static void Start(Item item, string dir, bool stitch)
        {
            // 1) Своя картинка из папки скина (для сшитых — сначала из родительской папки).
            var places = new List<string>();
            // Trailing separators are trimmed so GetDirectoryName yields the parent, not the
            // folder itself; for example, "Skins/A/" gives "Skins".
            if (stitch) places.Add(Path.GetDirectoryName(dir.TrimEnd('\\', '/'))); // родитель кучи выкладок — общая для них
            places.Add(dir);
            // Within each folder, names are tried in OwnNames order, and the first file that
            // exists and loads wins.
            foreach (var place in places)
                foreach (var name in OwnNames)
                {
                    var path = Path.Combine(place, name);
                    if (File.Exists(path) && Load(item, path)) return;
                }

            // 2) Картинка из выкладок скина.
            bool crop;
            var source = Thumb.PickSource(dir, stitch, out crop);
            if (source == null) return;

            // Ключ кэша: путь в нижнем регистре + размер + время изменения.
            var from = new FileInfo(source);
            // Any change in size or write time yields a new cache name, so a stale cache file is
            // simply not found; changing the v3 prefix changes every name.
            var fp = "v3|" + source.ToLowerInvariant() + "|" + from.Length + "|" + from.LastWriteTimeUtc.Ticks;
            // An empty CacheDir means no cache file, so the thumbnail is built again whenever
            // Start runs for that folder.
            item.CacheFile = CacheDir.Length > 0 ? Path.Combine(CacheDir, Hash(fp) + ".png") : null;

            if (item.CacheFile != null && File.Exists(item.CacheFile) && Load(item, item.CacheFile)) return;

            var job = new DecodeJob();
            job.Owner = owner;
            job.Tag = item;
            job.Path = source;
            job.Work = j =>
            {
                string reason;
                // W, H and Pixels are written straight into the item; a null result leaves Pixels
                // null with the reason in Problem, and Finish then makes no texture.
                item.Pixels = Thumb.Make(source, crop, Size, out item.W, out item.H, out reason, Thumb.IsHornetSheet(source));
                j.Problem = reason;
            };

            job.Done = Finish;
            // busy is raised before queuing, so the next Tick starts pumping.
            item.Busy = true; busy++;
            DecodeJobs.Add(job);
        }

        private static void Finish(DecodeJob job)
        {
            // busy is decremented even when no pixels were made, so it returns to 0 once every job
            // is done.
            busy--;
            var item = (Item)job.Tag;
            item.Busy = false;
            // An item that Forget dropped from the map gets no texture, since nothing would destroy it.
            if (item.Pixels == null || !items.ContainsValue(item)) return;

            // Сделать текстуру из пикселей и сохранить её в кэш на диске.
            try
            {
                // Pixels are uploaded as raw 8-bit RGBA, so their length must be W × H × 4.
                var tex = new Texture2D(item.W, item.H, GraphicsFormat.R8G8B8A8_SRGB, TextureCreationFlags.None);
                tex.name = "Exuvia Preview";
                tex.LoadRawTextureData(item.Pixels);
                tex.Apply(false, false);
                item.Tex = tex;

                if (item.CacheFile != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(item.CacheFile));
                    // The cache stores Unity's own PNG encoding of the texture, which Load later
                    // reads back through LoadImage.
                    File.WriteAllBytes(item.CacheFile, tex.EncodeToPNG());
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Exuvia: превью скина не получилось (" + e.Message + ")."); }
            // Pixels are dropped after upload or failure so the byte array can be collected.
            item.Pixels = null;
        }

        private static bool Load(Item item, string path)
        {
            try
            {
                // LoadImage replaces the 2×2 placeholder with the image's own size; passing true
                // marks it non-readable, releasing its CPU-side copy.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false); tex.name = "Exuvia Preview";
                if (!tex.LoadImage(File.ReadAllBytes(path), true))
                {
                    // A texture that failed to load is destroyed here rather than kept.
                    UnityEngine.Object.Destroy(tex);
                    return false;
                }
                item.Tex = tex;
                return true;
            }
            catch (Exception) { return false; }
        }

        // FNV-1a (64 бита) для имени файла кэша.
        private static string Hash(string text)
        {
            ulong h = 14695981039346656037UL;
            foreach (var c in text)
            {
                h ^= c;
                h *= 1099511628211UL;
            }
            // Always 16 lowercase hex digits; for example, h=255 gives "00000000000000ff".
            return h.ToString("x16");
        }

        // Обложка одной папки скина.
        private sealed class Item
        {
            internal Texture2D Tex;
            internal byte[] Pixels;
            internal int W, H;
            internal bool Busy;
            internal string CacheFile;
        }
    }
}
