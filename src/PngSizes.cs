/*
 * Remembers the width and height of PNG files, keyed by path and checked against the file's
 * length and write time, so a size is known without decoding the picture. On a miss or a changed
 * file Get reads only the first 33 bytes (signature and IHDR) and hands them to Png.Parse, counting
 * those reads in HeaderReads. The cache lives in CacheFile between runs: it is read at first use
 * and written by Save, one line per file ("len<TAB>ticks<TAB>width<TAB>height<TAB>path"). Warm
 * fills it for a list of files on a background thread while WarmEnabled is set. All members are
 * safe to call from any thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace Exuvia
{
    internal static class PngSizes
    {
        private sealed class Entry
        {
            internal long Len, Ticks;
            internal int W, H;
        }

        private static readonly object gate = new object();
        private static readonly Dictionary<string, Entry> map =
            new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        private static bool loaded;
        private static bool dirty;
        private static string cacheFile;
        /// <summary>
        /// Bumped by each Warm, so an older warm-up thread stops once a newer one starts.
        /// </summary>
        private static int warmRound;

        /// <summary>
        /// Headers read from disk so far, successful or not.
        /// </summary>
        internal static int HeaderReads;

        /// <summary>
        /// Warm does nothing while this is false, and a running warm-up stops when it is cleared.
        /// </summary>
        internal static volatile bool WarmEnabled;

        /// <summary>
        /// Where the cache is kept between runs. Setting it forgets what is in memory, so the file
        /// is read again at the next use.
        /// </summary>
        internal static string CacheFile
        {
            get { return cacheFile; }
            set { lock (gate) { cacheFile = value; map.Clear(); loaded = false; dirty = false; } }
        }

        internal static int Count { get { lock (gate) return map.Count; } }

        /// <summary>
        /// True when entries were added or changed since the cache file was read or written.
        /// </summary>
        internal static bool Dirty { get { lock (gate) return dirty; } }

        /// <summary>
        /// Size of the PNG at path; false when it is not a PNG or its header is broken.
        /// </summary>
        internal static bool Get(string path, long len, long ticks, out int w, out int h)
        {
            Entry e;
            lock (gate)
            {
                Load();
                if (map.TryGetValue(path, out e) && e.Len == len && e.Ticks == ticks)
                {
                    w = e.W; h = e.H;
                    return true;
                }
            }
            // The disk read happens outside the lock; two threads may read the same header, and
            // both store the same answer.
            w = h = 0;
            Interlocked.Increment(ref HeaderReads);
            if (!ReadHead(path, out w, out h)) return false;
            lock (gate)
            {
                map[path] = new Entry { Len = len, Ticks = ticks, W = w, H = h };
                dirty = true;
            }
            return true;
        }

        /// <summary>
        /// Reads the headers of the files not yet known, on a background thread.
        /// </summary>
        internal static void Warm(List<FileRec> recs)
        {
            if (!WarmEnabled) return;
            int round = Interlocked.Increment(ref warmRound);
            var thread = new Thread(() =>
            {
                foreach (FileRec r in recs)
                {
                    if (!WarmEnabled || round != warmRound) return;
                    int w, h;
                    Get(r.Path, r.Len, r.Ticks, out w, out h);
                }
            });
            thread.IsBackground = true;
            thread.Priority = ThreadPriority.BelowNormal;
            thread.Name = "Exuvia sizes";
            thread.Start();
        }

        /// <summary>
        /// Writes the cache to CacheFile through a temporary file. Returns null, or the problem.
        /// </summary>
        internal static string Save()
        {
            lock (gate)
            {
                try
                {
                    Load();
                    var text = new StringBuilder();
                    foreach (var kv in map)
                    {
                        Entry e = kv.Value;
                        text.Append(e.Len.ToString(CultureInfo.InvariantCulture)).Append('\t')
                            .Append(e.Ticks.ToString(CultureInfo.InvariantCulture)).Append('\t')
                            .Append(e.W.ToString(CultureInfo.InvariantCulture)).Append('\t')
                            .Append(e.H.ToString(CultureInfo.InvariantCulture)).Append('\t')
                            .Append(kv.Key).Append('\n');
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(cacheFile));
                    // A half-written file must never be read back, so the old one is replaced only
                    // once the new one is complete.
                    string tmp = cacheFile + ".tmp";
                    File.WriteAllText(tmp, text.ToString(), Encoding.UTF8);
                    File.Delete(cacheFile);
                    File.Move(tmp, cacheFile);
                    dirty = false;
                    return null;
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
            }
        }

        /// <summary>
        /// Reads CacheFile once; a missing or unreadable file leaves the cache empty, and bad
        /// lines are skipped. Called under gate.
        /// </summary>
        private static void Load()
        {
            if (loaded) return;
            loaded = true;
            if (string.IsNullOrEmpty(cacheFile) || !File.Exists(cacheFile)) return;
            try
            {
                foreach (string line in File.ReadAllLines(cacheFile, Encoding.UTF8))
                {
                    // The path comes last, so a tab inside it stays part of it.
                    string[] f = line.Split(new[] { '\t' }, 5);
                    var e = new Entry();
                    if (f.Length == 5
                        && long.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out e.Len)
                        && long.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out e.Ticks)
                        && int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out e.W)
                        && int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out e.H)
                        && e.W > 0 && e.H > 0)
                        map[f[4]] = e;
                }
            }
            catch (Exception)
            {
                map.Clear();
            }
        }

        /// <summary>
        /// Reads the signature and IHDR chunk, 33 bytes, and lets Png.Parse judge them. Parse then
        /// reports the missing image data, which is expected here; the size counts once it has
        /// been filled in.
        /// </summary>
        private static bool ReadHead(string path, out int w, out int h)
        {
            w = h = 0;
            var head = new byte[33];
            int got = 0;
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64))
                {
                    int n;
                    while (got < head.Length && (n = fs.Read(head, got, head.Length - got)) > 0) got += n;
                }
            }
            catch (Exception)
            {
                return false;
            }
            PngHead m = Png.Parse(head, got);
            if (m.Width <= 0 || m.Height <= 0) return false;
            w = m.Width;
            h = m.Height;
            return true;
        }
    }
}
