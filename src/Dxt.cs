/*
 * Compresses RGBA pixels into BC1 (DXT1) or BC3 (DXT5) blocks with a mip chain. Each block takes
 * the per-channel minimum and maximum of its 16 pixels as endpoints and gives every pixel the
 * nearest palette entry. Levels are written one after another, each bottom block row first, as
 * Unity keeps raw texture data; every next level averages 2×2 pixels of the one before.
 */
using System;

namespace Exuvia
{
    // Простое сжатие в DXT1/DXT5 для копий текстур игры.
    internal static class Dxt
    {
        /// <summary>
        /// Bytes taken by levels mip levels of a w×h block-compressed texture, blockBytes per 4×4
        /// block (8 for DXT1, 16 for DXT5); for example 8×8 with 2 levels and 8 gives 4·8 + 1·8 = 40.
        /// </summary>
        internal static long Size(int w, int h, int levels, int blockBytes)
        {
            long n = 0;
            for (int i = 0; i < levels; i++)
            {
                n += (long)((w + 3) / 4) * ((h + 3) / 4) * blockBytes;
                w = Math.Max(1, w / 2);
                h = Math.Max(1, h / 2);
            }
            return n;
        }

        /// <summary>
        /// Writes levels mip levels of w×h RGBA pixels (top row first, as Png.Decode gives them)
        /// into dst as BC1, or as BC3 when bc3 is true; returns null when done, otherwise the reason.
        /// </summary>
        internal static unsafe string Encode(byte[] pixels, int w, int h, int levels, bool bc3, byte* dst, long dstLen)
        {
            if (pixels == null || w <= 0 || h <= 0 || pixels.Length < (long)w * h * 4) return "пикселей меньше, чем нужно";
            if (dst == null || Size(w, h, levels, bc3 ? 16 : 8) > dstLen) return "сжатая картинка не помещается";
            // Rows are flipped once here, so every level below is bottom row first.
            var level = new byte[(long)w * h * 4];
            int row = w * 4;
            for (int y = 0; y < h; y++) Buffer.BlockCopy(pixels, (h - 1 - y) * row, level, y * row, row);

            var block = new byte[64];
            byte* o = dst;
            for (int i = 0; i < levels; i++)
            {
                for (int by = 0; by < h; by += 4)
                    for (int bx = 0; bx < w; bx += 4)
                    {
                        // Pixels past the right or top edge repeat the last column or row.
                        for (int k = 0; k < 16; k++)
                        {
                            int x = Math.Min(bx + (k & 3), w - 1), y = Math.Min(by + (k >> 2), h - 1);
                            Buffer.BlockCopy(level, (y * w + x) * 4, block, k * 4, 4);
                        }
                        if (bc3) { Alpha(block, o); o += 8; }
                        Color(block, o);
                        o += 8;
                    }
                if (i + 1 < levels) level = Half(level, ref w, ref h);
            }
            return null;
        }

        // Следующий мип-уровень: среднее по квадратам 2×2.
        private static byte[] Half(byte[] src, ref int w, ref int h)
        {
            int nw = Math.Max(1, w / 2), nh = Math.Max(1, h / 2);
            var dst = new byte[nw * nh * 4];
            for (int y = 0; y < nh; y++)
                for (int x = 0; x < nw; x++)
                {
                    int x0 = Math.Min(2 * x, w - 1), x1 = Math.Min(2 * x + 1, w - 1);
                    int y0 = Math.Min(2 * y, h - 1), y1 = Math.Min(2 * y + 1, h - 1);
                    for (int c = 0; c < 4; c++)
                        dst[(y * nw + x) * 4 + c] = (byte)((src[(y0 * w + x0) * 4 + c] + src[(y0 * w + x1) * 4 + c]
                            + src[(y1 * w + x0) * 4 + c] + src[(y1 * w + x1) * 4 + c] + 2) / 4);
                }
            w = nw;
            h = nh;
            return dst;
        }

        // Блок прозрачности DXT5: два крайних значения и 16 трёхбитных номеров.
        private static unsafe void Alpha(byte[] block, byte* o)
        {
            int a0 = 0, a1 = 255;
            for (int k = 0; k < 16; k++) { a0 = Math.Max(a0, block[k * 4 + 3]); a1 = Math.Min(a1, block[k * 4 + 3]); }
            // a0 > a1 selects the 8-value palette; equal ends leave every index 0.
            var pal = new int[8];
            pal[0] = a0; pal[1] = a1;
            for (int j = 2; j < 8; j++) pal[j] = ((8 - j) * a0 + (j - 1) * a1) / 7;
            ulong bits = 0;
            if (a0 != a1)
                for (int k = 0; k < 16; k++)
                    bits |= (ulong)Nearest(pal, 8, block[k * 4 + 3]) << (3 * k);
            o[0] = (byte)a0; o[1] = (byte)a1;
            for (int j = 0; j < 6; j++) o[2 + j] = (byte)(bits >> (8 * j));
        }

        private static int Nearest(int[] pal, int n, int v)
        {
            int best = 0;
            for (int j = 1; j < n; j++) if (Math.Abs(pal[j] - v) < Math.Abs(pal[best] - v)) best = j;
            return best;
        }

        // Цветной блок: два цвета 565 и 16 двухбитных номеров.
        private static unsafe void Color(byte[] block, byte* o)
        {
            int r0 = 0, g0 = 0, b0 = 0, r1 = 255, g1 = 255, b1 = 255;
            for (int k = 0; k < 16; k++)
            {
                int r = block[k * 4], g = block[k * 4 + 1], b = block[k * 4 + 2];
                r0 = Math.Max(r0, r); g0 = Math.Max(g0, g); b0 = Math.Max(b0, b);
                r1 = Math.Min(r1, r); g1 = Math.Min(g1, g); b1 = Math.Min(b1, b);
            }
            // The maximum is never below the minimum in any channel, so c0 >= c1 and the block
            // uses the four-colour palette; equal ends leave every index 0.
            int c0 = To565(r0, g0, b0), c1 = To565(r1, g1, b1);
            uint bits = 0;
            if (c0 != c1)
            {
                var pal = new int[12];
                Expand(c0, pal, 0);
                Expand(c1, pal, 3);
                for (int c = 0; c < 3; c++)
                {
                    pal[6 + c] = (2 * pal[c] + pal[3 + c]) / 3;
                    pal[9 + c] = (pal[c] + 2 * pal[3 + c]) / 3;
                }
                for (int k = 0; k < 16; k++)
                {
                    int best = 0, bestD = int.MaxValue;
                    for (int j = 0; j < 4; j++)
                    {
                        int dr = pal[j * 3] - block[k * 4], dg = pal[j * 3 + 1] - block[k * 4 + 1], db = pal[j * 3 + 2] - block[k * 4 + 2];
                        int d = dr * dr + dg * dg + db * db;
                        if (d < bestD) { bestD = d; best = j; }
                    }
                    bits |= (uint)best << (2 * k);
                }
            }
            o[0] = (byte)c0; o[1] = (byte)(c0 >> 8);
            o[2] = (byte)c1; o[3] = (byte)(c1 >> 8);
            for (int j = 0; j < 4; j++) o[4 + j] = (byte)(bits >> (8 * j));
        }

        private static int To565(int r, int g, int b)
        {
            return ((r * 31 + 127) / 255 << 11) | ((g * 63 + 127) / 255 << 5) | ((b * 31 + 127) / 255);
        }

        // Цвет 565 обратно в 8 бит на канал, в pal с места at.
        private static void Expand(int c, int[] pal, int at)
        {
            int r = (c >> 11) & 31, g = (c >> 5) & 63, b = c & 31;
            pal[at] = (r << 3) | (r >> 2);
            pal[at + 1] = (g << 2) | (g >> 4);
            pal[at + 2] = (b << 3) | (b >> 2);
        }
    }
}
