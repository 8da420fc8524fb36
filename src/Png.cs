/*
 * Reads PNG files into memory, parses their chunk layout, reverses per-row filters, and writes new
 * PNGs either from RGBA rows or as fully transparent images of a given size. ReadFile fills a
 * per-thread buffer. Parse then records the header fields plus the offset and length of every IDAT
 * chunk inside that buffer, and IdatStream replays those ranges in order as one compressed stream,
 * so the chunks are never copied into a joined array. Writing wraps DeflateStream output in a
 * hand-built zlib header and Adler-32 trailer, then frames each chunk with length, type and CRC.
 * Blank images are cached by size under a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace Exuvia
{
    // Чтение и запись PNG для скинов: заголовок, куски IDAT (без склейки в одну копию),
    // снятие фильтров строк, пустые картинки и картинки из строк RGBA.
    internal static partial class Png
    {
        /// <summary>
        /// Upper bound for width and height in Parse; a header with either side above 16384 or
        /// equal to 0 is rejected.
        /// </summary>
        private const int MaxSide = 16384;

        // Буферы по потокам (тред-статик).
        [ThreadStatic] private static byte[] fileBuf;   // тело последнего прочитанного файла
        [ThreadStatic] private static byte[] inflateBuf; // буфер распаковки
        private const int KeepFileBuf = 1 << 20;        // файлы крупнее не держим в буфере потока

        // Прочитать файл целиком. Небольшие файлы читаются в общий буфер потока,
        // поэтому буфер может быть длиннее файла: настоящая длина — в len.
        internal static byte[] ReadFile(string path, out int len)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan))
            {
                long total = fs.Length;
                // Lengths above this cap throw before anything is allocated, so the cast to int
                // below cannot overflow.
                if (total > 2147483583L) throw new IOException("файл слишком большой");
                len = (int)total;

                byte[] buf;
                // Example: a 40 KB file first allocates a 64 KiB thread buffer, a later 200 KB
                // file replaces it with a 200 KB one, and a 2 MiB file gets a fresh array of its
                // own while the thread buffer stays as it was.
                if (len > KeepFileBuf)
                {
                    buf = new byte[len]; // большое тело не держим, GC подчистит
                }
                else
                {
                    // The thread buffer is returned to every small-file call on this thread, so
                    // the next ReadFile overwrites it; finish with the bytes, and any PngHead
                    // offsets into them, before reading another file.
                    buf = fileBuf;
                    if (buf == null || buf.Length < len) fileBuf = buf = new byte[Math.Max(len, 1 << 16)];
                }

                int at = 0;
                // Reading repeats until len bytes arrive, because one Read may return fewer; a
                // return of 0 first means the file ended early.
                while (at < len)
                {
                    int got = fs.Read(buf, at, len - at);
                    if (got <= 0) throw new IOException("файл обрезан");
                    at += got;
                }
                // Bytes from len onward are left over from earlier files, so callers must use len,
                // not buf.Length.
                return buf;
            }
        }

        // Разобрать весь массив как PNG.
        internal static PngHead Parse(byte[] file)
        {
            // A null array gives length 0, which the parser reports as not a PNG.
            return Parse(file, file != null ? file.Length : 0);
        }

        // Разобрать первые fileLen байт: заголовок, куски IDAT, наличие tRNS.
        internal static PngHead Parse(byte[] file, int fileLen)
        {
            // Bad input never throws while it stays inside the array; each failure sets Problem
            // and returns the head as filled so far, so callers must check Problem before using
            // Width, Height or the IDAT lists.
            var m = new PngHead();
            Span f = new Span(file, fileLen);
            // 33 bytes is the smallest file that can hold the 8-byte signature plus one IHDR
            // chunk: 8 bytes of length and type, 13 of body and 4 of CRC.
            if (file == null || f.Length < 33 ||
                f[0] != 0x89 || f[1] != 0x50 || f[2] != 0x4E || f[3] != 0x47 ||
                f[4] != 0x0D || f[5] != 0x0A || f[6] != 0x1A || f[7] != 0x0A)
            {
                m.Problem = "это не PNG";
                return m;
            }

            int pos = 8;
            var sawHead = false;

            // Each chunk starts with a 4-byte big-endian length and a 4-byte type; the loop stops
            // once fewer than 8 bytes remain.
            while (pos + 8 <= f.Length)
            {
                uint len = (uint)((f[pos] << 24) | (f[pos + 1] << 16) | (f[pos + 2] << 8) | f[pos + 3]);
                // The length is kept as uint and compared as long, so a value such as 0xFFFFFFFF
                // counts as too long instead of turning negative.
                int data = pos + 8;

                // Кусок длиннее остатка файла.
                if (len > (long)(f.Length - data))
                {
                    m.Problem = "файл обрезан";
                    return m;
                }

                var chunkLen = (int)len;
                int c0 = f[pos + 4], c1 = f[pos + 5], c2 = f[pos + 6], c3 = f[pos + 7];

                if (c0 == 'I' && c1 == 'H' && c2 == 'D' && c3 == 'R')
                {
                    // The IHDR body holds width, height, bit depth, colour type, compression,
                    // filter method and interlace, 13 bytes in all.
                    if (chunkLen < 13)
                    {
                        m.Problem = "испорчен заголовок";
                        return m;
                    }
                    uint w = (uint)((f[data] << 24) | (f[data + 1] << 16) | (f[data + 2] << 8) | f[data + 3]);
                    uint h = (uint)((f[data + 4] << 24) | (f[data + 5] << 16) | (f[data + 6] << 8) | f[data + 7]);
                    if (w == 0 || h == 0 || w > MaxSide || h > MaxSide)
                    {
                        m.Problem = "странный размер картинки";
                        return m;
                    }
                    m.Width = (int)w;
                    m.Height = (int)h;
                    m.BitDepth = f[data + 8];
                    m.ColorType = f[data + 9];
                    // Both the compression byte and the filter-method byte must be 0; any other
                    // value is refused.
                    if (f[data + 10] != 0 || f[data + 11] != 0) { m.Problem = "неизвестный способ сжатия"; return m; }
                    // Bit depth, colour type and interlace are stored as read and not checked
                    // here.
                    m.Interlace = f[data + 12];
                    sawHead = true;
                }
                else if (c0 == 'I' && c1 == 'D' && c2 == 'A' && c3 == 'T') // сжатые данные
                {
                    // Only offsets into the file array are kept, in file order; empty IDAT chunks
                    // are dropped.
                    if (chunkLen > 0) { m.IdatAt.Add(data); m.IdatLen.Add(chunkLen); }
                }
                else if (c0 == 't' && c1 == 'R' && c2 == 'N' && c3 == 'S') // прозрачность
                {
                    // Only the presence of tRNS is noted; its contents are not read.
                    m.HasTrns = true;
                }
                else if (c0 == 'I' && c1 == 'E' && c2 == 'N' && c3 == 'D') // конец файла
                {
                    // Anything after IEND is ignored.
                    break;
                }

                // После тела куска идут 4 байта CRC.
                long next = data + (long)chunkLen + 4;
                // The CRC is stepped over without being checked; if the file ends inside it, the
                // chunk just read still counts and parsing stops.
                if (next > f.Length) break;
                pos = (int)next;
            }

            // Without IHDR the missing header is reported even when IDAT chunks were found.
            if (!sawHead) m.Problem = "нет заголовка";
            else if (m.IdatAt.Count == 0) m.Problem = "нет данных картинки";
            return m;
        }

        // Распаковать в RGBA8 с шагом строки 4*ширина.
        internal static unsafe string Decode(byte[] file, PngHead head, byte* dst, long dstLen)
        {
            // A null head gives a stride of 0; with a head, Width*4 is computed as long.
            return Decode(file, head, dst, head != null ? head.Width * 4L : 0L, dstLen);
        }

        // Распаковать в RGBA8: строка y пишется с dst + y*stride (отрицательный шаг — снизу вверх).
        // null — готово, иначе причина.
        internal static unsafe string Decode(byte[] file, PngHead head, byte* dst, long stride, long dstLen)
        {
            if (head == null) return "нет заголовка";
            if (head.Problem != null) return head.Problem;
            if (!head.Supported) return "такой PNG не читается (бит " + head.BitDepth + ", тип " + head.ColorType + ", чересстрочный " + head.Interlace + ")";
            int w = head.Width, h = head.Height, bpp = head.ColorType == 6 ? 4 : 3, n = w * bpp;
            long rowOut = 4L * w;
            if ((h - 1) * Math.Abs(stride) + rowOut > dstLen) return "картинка не помещается";
            // One filtered row with its filter byte, then the current and the previous unfiltered rows.
            byte[] buf = inflateBuf;
            if (buf == null || buf.Length < 3 * n + 1) inflateBuf = buf = new byte[3 * n + 1];
            try
            {
                var idat = new IdatStream(file, head);
                // The two zlib header bytes are skipped: DeflateStream reads raw deflate.
                if (idat.ReadByte() < 0 || idat.ReadByte() < 0) return "нет данных картинки";
                using (var z = new DeflateStream(idat, CompressionMode.Decompress))
                fixed (byte* b = buf)
                {
                    byte* cur = b + n + 1, prev = cur + n;
                    for (int y = 0; y < h; y++)
                    {
                        if (!ReadFull(z, buf, n + 1)) return "данные картинки обрезаны";
                        if (!Unfilter(b[0], b + 1, cur, y == 0 ? null : prev, n, bpp)) return "неизвестный фильтр строки";
                        byte* o = dst + y * stride;
                        if (bpp == 4) Buffer.MemoryCopy(cur, o, rowOut, rowOut);
                        else for (int x = 0; x < w; x++) { o[4 * x] = cur[3 * x]; o[4 * x + 1] = cur[3 * x + 1]; o[4 * x + 2] = cur[3 * x + 2]; o[4 * x + 3] = 255; }
                        byte* t = cur; cur = prev; prev = t;
                    }
                }
            }
            catch (InvalidDataException) { return "испорчены сжатые данные"; }
            return null;
        }

        // Снять фильтр одной строки (None, Sub, Up, Average, Paeth). false — неизвестный фильтр.
        private static unsafe bool Unfilter(int filter, byte* src, byte* o, byte* p, int n, int bpp)
        {
            // src is one filtered row of n bytes, o receives the result, p is the previous
            // unfiltered row or null for the first row, and bpp is the byte distance to the pixel
            // on the left; every sum wraps modulo 256 through the byte cast.
            int i;
            switch (filter) {
                case 0:
                {
                    Buffer.MemoryCopy(src, o, n, n);
                    return true;
                }
                case 1:
                {
                    // The first bpp bytes have no left neighbour, so they are copied unchanged.
                    for (i = 0; i < bpp; i++) o[i] = src[i];
                    for (; i < n; i++) o[i] = (byte)(src[i] + o[i - bpp]);
                    return true;
                }
                case 2:
                {
                    // With no row above, the upper neighbour counts as 0, so Up becomes a plain
                    // copy.
                    if (p == null) { Buffer.MemoryCopy(src, o, n, n); return true; }
                    for (i = 0; i < n; i++) o[i] = (byte)(src[i] + p[i]);
                    return true;
                }
                case 3:
                {
                    if (p == null)
                    {
                        for (i = 0; i < bpp; i++) o[i] = src[i];
                        // Average with no row above halves only the left byte; for example, src 5
                        // with left 20 gives 5 + 10 = 15.
                        for (; i < n; i++) o[i] = (byte)(src[i] + (o[i - bpp] >> 1));
                    }
                    else
                    {
                        for (i = 0; i < bpp; i++) o[i] = (byte)(src[i] + (p[i] >> 1));
                        for (; i < n; i++) o[i] = (byte)(src[i] + ((o[i - bpp] + p[i]) >> 1));
                    }
                    return true;
                }
                case 4:
                {
                    if (p == null)
                    {
                        // With no row above, b and c are 0 and the predictor always picks a, which
                        // makes this the same as Sub.
                        for (i = 0; i < bpp; i++) o[i] = src[i];
                        for (; i < n; i++) o[i] = (byte)(src[i] + o[i - bpp]);
                    }
                    else
                    {
                        for (i = 0; i < bpp; i++) o[i] = (byte)(src[i] + p[i]);
                        for (; i < n; i++)
                        {
                            // a is left, b is above and c is above-left; the byte closest to a + b
                            // - c wins, ties going to a, then b. Example: a=10, b=20, c=15 gives
                            // pa=5, pb=5 and pc=0, so c is picked.
                            int a = o[i - bpp], b = p[i], c = p[i - bpp];
                            int pa = b - c; if (pa < 0) pa = -pa;
                            int pb = a - c; if (pb < 0) pb = -pb;
                            int pc = a + b - c - c; if (pc < 0) pc = -pc;
                            int pr = pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
                            o[i] = (byte)(src[i] + pr);
                        }
                    }
                    return true;
                }
                default:
                    // Unknown filter types make the caller see false instead of garbage output.
                    return false;
            }
        }

        // Обнулить n байт: по 8 за раз, хвост по одному.
        internal static unsafe void Clear(byte* p, long n)
        {
            long i = 0;
            // Example: n=13 clears one 8-byte word, then 5 single bytes; p must point to at least
            // n writable bytes.
            for (; i + 8 <= n; i += 8) *(long*)(p + i) = 0;
            for (; i < n; i++) p[i] = 0;
        }

        private static readonly object blankGate = new object(); // guards the blank cache
        private static readonly Dictionary<long, byte[]> blanks = new Dictionary<long, byte[]>();

        // Есть ли в кэше пустая картинка w×h.
        internal static bool HasBlank(int w, int h)
        {
            // Same key as Blank: width in the high 32 bits, height in the low 32, with the uint
            // cast keeping the height from sign-extending.
            lock (blankGate) return blanks.ContainsKey(((long)w << 32) | (uint)h);
        }

        // Пустая (прозрачная) PNG `w×h` (RGBA 8-bit), с кэшем по размеру.
        internal static byte[] Blank(int w, int h)
        {
            // Example: 320×180 gives the key (320 << 32) | 180.
            long key = ((long)w << 32) | (uint)h;
            // The lock covers only lookup and store, not compression, so two threads asking for
            // the same new size can each build a PNG; the dictionary keeps whichever is stored
            // last, and both describe the same image.
            lock (blankGate) { byte[] hit; if (blanks.TryGetValue(key, out hit)) return hit; }

            // Example: 2×3 gives 3 × 9 = 27 bytes, all zero, because filter type 0 and transparent
            // black are both zero bytes.
            long raw = (long)h * (4L * w + 1L); // unpacked size: filter byte + RGBA per row
            byte[] defl;
            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps ms usable, and disposing the DeflateStream flushes its last
                // block, so ToArray has to come after this using block.
                using (var d = new DeflateStream(ms, CompressionLevel.Optimal, true))
                {
                    var zeros = new byte[1 << 16]; // block of zeros, written repeatedly
                    long left = raw;
                    while (left > 0) { int q = left > zeros.Length ? zeros.Length : (int)left; d.Write(zeros, 0, q); left -= q; }
                }
                defl = ms.ToArray();
            }

            // Adler-32 of zeros: a stays 1, b is the length mod 65521.
            uint adler = ((uint)((raw % 65521L) << 16)) | 1;

            // DeflateStream writes raw deflate, so the two zlib header bytes and the big-endian
            // Adler-32 trailer are added by hand; for the 27-byte example the trailer is (27 <<
            // 16) | 1.
            var idat = new byte[2 + defl.Length + 4];
            idat[0] = 0x78; idat[1] = 0x9C;
            Buffer.BlockCopy(defl, 0, idat, 2, defl.Length);
            WriteBE(idat, idat.Length - 4, adler);

            var ihdr = new byte[13];
            WriteBE(ihdr, 0, (uint)w);
            WriteBE(ihdr, 4, (uint)h);
            // Colour type 6 is RGBA; bytes 10 to 12 stay 0 for standard compression, standard
            // filtering and no interlace.
            ihdr[8] = 8; ihdr[9] = 6; // 8-bit, RGBA

            byte[] png;
            using (var ms = new MemoryStream())
            {
                ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
                WriteChunk(ms, "IHDR", ihdr);
                WriteChunk(ms, "IDAT", idat);
                // IEND has an empty body but still gets a length and a CRC.
                WriteChunk(ms, "IEND", new byte[0]);
                png = ms.ToArray();
            }

            // Every later caller for this size receives this same array, so callers must not
            // modify it.
            lock (blankGate) blanks[key] = png;
            return png;
        }

        // PNG from 8-bit RGBA rows stored one after another.
        // `bottomUp` — rows are stored bottom row first; they are flipped on writing.
        internal static byte[] Encode(byte[] rgba, int w, int h, bool bottomUp)
        {
            // rgba must hold at least w × h × 4 bytes, with rows packed and no padding.
            int stride = w * 4;
            var row = new byte[stride + 1]; // filter byte 0 + one RGBA row
            // Adler-32 is computed over exactly the bytes handed to the DeflateStream, filter
            // bytes included, because the zlib checksum covers the uncompressed data.
            uint a = 1, b = 0;
            byte[] defl;
            using (var ms = new MemoryStream())
            {
                using (var d = new DeflateStream(ms, CompressionLevel.Optimal, true))
                {
                    for (int r = 0; r < h; r++)
                    {
                        // Example with h=3 and bottomUp: output rows come from source rows 2, 1
                        // and 0.
                        int at = (bottomUp ? h - 1 - r : r) * stride;
                        Buffer.BlockCopy(rgba, at, row, 1, stride);
                        for (int i = 0; i <= stride; i++)
                        {
                            // Each addend is below 65521 (a row byte is at most 255), so a single
                            // subtraction keeps each sum reduced.
                            a += row[i]; if (a >= 65521) a -= 65521;
                            b += a; if (b >= 65521) b -= 65521;
                        }
                        // Every row uses filter 0, so a decoder takes the RGBA bytes unchanged.
                        d.Write(row, 0, row.Length);
                    }
                }
                defl = ms.ToArray();
            }

            var idat = new byte[2 + defl.Length + 4];
            idat[0] = 0x78; idat[1] = 0x9C; // zlib header
            Buffer.BlockCopy(defl, 0, idat, 2, defl.Length);
            // The checksum goes out with b in the high 16 bits and a in the low 16.
            WriteBE(idat, idat.Length - 4, (b << 16) | a);

            var ihdr = new byte[13];
            WriteBE(ihdr, 0, (uint)w);
            WriteBE(ihdr, 4, (uint)h);
            ihdr[8] = 8; ihdr[9] = 6; // 8-bit, RGBA

            using (var ms = new MemoryStream())
            {
                ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
                WriteChunk(ms, "IHDR", ihdr);
                WriteChunk(ms, "IDAT", idat);
                WriteChunk(ms, "IEND", new byte[0]);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Stores v as four big-endian bytes at b[at] through b[at + 3].
        /// </summary>
        private static void WriteBE(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        // Scheme: length(4, BE) + type(4 ASCII) + body + CRC32(type+body).
        private static void WriteChunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            WriteBE(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            // The CRC covers the type bytes and the body but not the length; it starts from all
            // ones and is inverted at the end.
            uint c = Crc(head, 4, 4, uint.MaxValue);
            c = Crc(data, 0, data.Length, c) ^ uint.MaxValue;
            var tail = new byte[4];
            WriteBE(tail, 0, c);
            s.Write(tail, 0, 4);
        }

        // CRC-32 table, built on first use.
        private static uint[] crcTable;

        private static uint Crc(byte[] b, int at, int count, uint crc)
        {
            // The table is filled in a local array and published only when complete, so a reader
            // never sees a half-built table.
            var t = crcTable;
            if (t == null)
            {
                t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    // Each entry is its index run through eight shift-and-xor steps.
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                crcTable = t;
            }
            // Work continues from the crc passed in, so two chained calls checksum type and body
            // as one sequence.
            for (int i = 0; i < count; i++) crc = t[(crc ^ b[at + i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        // Read exactly `count` bytes: `Stream.Read` may return fewer than asked.
        // false — the stream ended early.
        private static bool ReadFull(Stream s, byte[] buf, int count)
        {
            int at = 0;
            while (at < count)
            {
                int got = s.Read(buf, at, count - at);
                if (got <= 0) return false;
                at += got;
            }
            return true;
        }

        // View of the first `len` bytes of an array.
        private readonly struct Span
        {
            /// <summary>
            /// Length is clamped to the array length, and a null array gives 0; the indexer checks
            /// only the array bounds, so callers keep reads below Length.
            /// </summary>
            internal Span(byte[] bytes, int len) { b = bytes; Length = bytes == null ? 0 : Math.Min(len, bytes.Length); }
            internal byte this[int i] => b[i];
            internal readonly int Length;
            private readonly byte[] b;
        }

        // Reads all IDAT chunks in order as one stream, straight from the file buffer, without merging them.
        private sealed class IdatStream : Stream
        {
            private readonly byte[] f;
            private readonly PngHead head;
            /// <summary>
            /// seg is the index of the current IDAT chunk and at is the offset inside it.
            /// </summary>
            private int seg, at;

            /// <summary>
            /// file must be the array Parse read, because the recorded offsets index into it.
            /// </summary>
            internal IdatStream(byte[] file, PngHead pngHead) { f = file; head = pngHead; }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int total = 0;
                // One call may cross several chunks to fill count; a return of 0 marks the end of
                // all IDAT data.
                while (count > 0 && seg < head.IdatAt.Count)
                {
                    int left = head.IdatLen[seg] - at;
                    if (left <= 0) { seg++; at = 0; continue; }

                    // Copy no more than what is left in the current chunk.
                    int n = left < count ? left : count;
                    Buffer.BlockCopy(f, head.IdatAt[seg] + at, buffer, offset, n);
                    at += n; offset += n; count -= n; total += n;
                }
                return total;
            }

            public override int ReadByte()
            {
                while (seg < head.IdatAt.Count)
                {
                    if (at < head.IdatLen[seg]) return f[head.IdatAt[seg] + at++];
                    seg++; at = 0;
                }
                return -1;
            }

            // Read-only, forward-only stream.
            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        }
    }
}
