/*
 * Lists the files of one folder with their length and last write time (UTC ticks) in a single
 * directory read, so callers need not ask the disk about each file on its own. FileRec is one such
 * file. Stat answers for a single path and counts those separate asks in SingleStats, which the
 * startup log prints. Safe to call from any thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Exuvia
{
    internal sealed class FileRec
    {
        internal string Path;
        internal long Len, Ticks;
    }

    internal static class FileLister
    {
        /// <summary>
        /// Number of Stat calls so far, found or not.
        /// </summary>
        internal static int SingleStats;

        /// <summary>
        /// Files directly in dir whose extension equals ext (".png"), ignoring case. A folder that
        /// does not exist gives an empty list.
        /// </summary>
        internal static List<FileRec> List(string dir, string ext)
        {
            var list = new List<FileRec>();
            if (!Directory.Exists(dir)) return list;
            // FileInfo from the listing already carries length and time, so no file is opened.
            // Paths are built as Directory.GetFiles(dir) would give them, not made absolute.
            foreach (FileInfo f in new DirectoryInfo(dir).GetFiles())
            {
                if (!string.Equals(f.Extension, ext, StringComparison.OrdinalIgnoreCase)) continue;
                list.Add(new FileRec { Path = System.IO.Path.Combine(dir, f.Name), Len = f.Length, Ticks = f.LastWriteTimeUtc.Ticks });
            }
            return list;
        }

        /// <summary>
        /// Length and last write time of one file; false when it does not exist.
        /// </summary>
        internal static bool Stat(string path, out long len, out long ticks)
        {
            Interlocked.Increment(ref SingleStats);
            var f = new FileInfo(path);
            if (!f.Exists) { len = 0; ticks = 0; return false; }
            len = f.Length;
            ticks = f.LastWriteTimeUtc.Ticks;
            return true;
        }
    }
}
