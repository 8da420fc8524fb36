/*
 * Quad geometry for 2D Toolkit definitions: the four corners are bottom left, bottom right, top
 * left and top right of the sprite as shown, in positions and uvs alike. A picture may lie in the
 * atlas turned on its side, and the flip code says how; s and t below are a corner's place inside
 * the atlas rectangle (0 or 1, t up as v goes), and a and b its place in the picture as shown (a
 * from the left, b from the bottom):
 *   0, none:       a = s,     b = t
 *   1, Tk2d:       a = t,     b = s   (mirrored across the diagonal; u follows the shown height)
 *   2, TPackerCW:  a = 1 - t, b = s   (the picture turned a quarter clockwise)
 * Cut and Uvs share this table, so a frame exported by Cut and put back through Uvs shows the same
 * way as the original. Atlas pixels are rows bottom first, as Unity keeps them.
 */
using System;

namespace Exuvia
{
    /// <summary>A point or a uv pair; X and Y are floats because Unity's vectors are.</summary>
    internal struct P2
    {
        internal float X;
        internal float Y;

        internal P2(float x, float y)
        {
            X = x;
            Y = y;
        }
    }

    internal static class SpriteGeometry
    {
        /// <summary>
        /// The pixel size of the uv bounding rectangle on a texW×texH atlas, as it lies there
        /// (not turned upright). For example, u from 0.25 to 0.75 on a 64-wide atlas gives w = 32.
        /// </summary>
        internal static void AtlasRect(P2[] uvs, int texW, int texH, out int w, out int h)
        {
            float u0, v0, u1, v1;
            Bounds(uvs, out u0, out v0, out u1, out v1);
            w = (int)Math.Round((u1 - u0) * texW);
            h = (int)Math.Round((v1 - v0) * texH);
        }

        /// <summary>
        /// Fits a newW×newH picture in place of an oldW×oldH one (both as shown) by moving the
        /// corners of src into dst, keeping the old pixel size in local units. Without a pivot the
        /// anchor keeps one edge in place: 't' top, 'b' bottom, 'l' left, 'r' right, each centred
        /// the other way, and 'c' the centre; with none ('\0') the picture grows from the bottom
        /// centre, keeping the bottom edge and centred across. A pivot (pixels from the picture's
        /// top-left corner) is put on the local origin instead. Returns false with dst untouched
        /// when nothing moves or the quad has no area; warn then says why for the latter. Positions
        /// describe the sprite as shown, so flipped changes nothing here.
        /// </summary>
        internal static bool Place(P2[] src, int oldW, int oldH, int newW, int newH, char anchor,
            int pivotX, int pivotY, bool flipped, P2[] dst, out string warn)
        {
            warn = null;
            bool pivot = pivotX >= 0 && pivotY >= 0;
            if (newW == oldW && newH == oldH && !pivot)
            {
                return false;
            }
            float x0, y0, x1, y1;
            Bounds(src, out x0, out y0, out x1, out y1);
            if (x1 <= x0 || y1 <= y0 || oldW <= 0 || oldH <= 0)
            {
                warn = "у спрайта нулевой размер";
                return false;
            }
            // Local units per pixel, taken from the old quad.
            double perX = (x1 - x0) / oldW;
            double perY = (y1 - y0) / oldH;
            double width = newW * perX;
            double height = newH * perY;
            double left, bottom;
            if (pivot)
            {
                left = -pivotX * perX;
                bottom = pivotY * perY - height;
            }
            else
            {
                left = anchor == 'l' ? x0 : anchor == 'r' ? x1 - width : (x0 + x1 - width) / 2;
                bottom = anchor == 'b' || anchor == '\0' ? y0 : anchor == 't' ? y1 - height : (y0 + y1 - height) / 2;
            }
            // Each corner keeps its side, so the order of src carries over to dst.
            for (int i = 0; i < 4; i++)
            {
                double a = (src[i].X - x0) / (x1 - x0);
                double b = (src[i].Y - y0) / (y1 - y0);
                dst[i] = new P2((float)(left + a * width), (float)(bottom + b * height));
            }
            return true;
        }

        /// <summary>
        /// New uvs for an unturned picture on the sheet between uLeft..uRight and vTop..vBottom,
        /// where vTop is the v of the picture's top edge. Each corner of old goes to the corner of
        /// the picture it showed under the given flip, so the sprite keeps its orientation.
        /// </summary>
        internal static void Uvs(P2[] old, int flip, float uLeft, float vTop, float uRight, float vBottom, P2[] dst)
        {
            float u0, v0, u1, v1;
            Bounds(old, out u0, out v0, out u1, out v1);
            for (int i = 0; i < 4; i++)
            {
                int s = old[i].X - u0 > (u1 - u0) / 2 ? 1 : 0;
                int t = old[i].Y - v0 > (v1 - v0) / 2 ? 1 : 0;
                int a, b;
                Shown(flip, s, t, out a, out b);
                dst[i] = new P2(a == 0 ? uLeft : uRight, b == 0 ? vBottom : vTop);
            }
        }

        /// <summary>
        /// The pixels of one frame turned upright, as w×h RGBA rows bottom first, from an atlas of
        /// texW×texH RGBA rows bottom first. Returns null when the rectangle is empty (w and h are then
        /// 0) or every pixel in it is fully transparent.
        /// </summary>
        internal static byte[] Cut(byte[] atlas, int texW, int texH, P2[] uv, int flip, out int w, out int h)
        {
            float u0, v0, u1, v1;
            Bounds(uv, out u0, out v0, out u1, out v1);
            // The rectangle in atlas pixels, kept inside the texture.
            int left = Clamp((int)Math.Round(u0 * texW), 0, texW);
            int right = Clamp((int)Math.Round(u1 * texW), 0, texW);
            int bottom = Clamp((int)Math.Round(v0 * texH), 0, texH);
            int top = Clamp((int)Math.Round(v1 * texH), 0, texH);
            int sw = right - left;
            int sh = top - bottom;
            if (sw <= 0 || sh <= 0)
            {
                w = h = 0;
                return null;
            }
            bool turned = flip == 1 || flip == 2;
            w = turned ? sh : sw;
            h = turned ? sw : sh;
            byte[] img = new byte[w * h * 4];
            bool seen = false;
            for (int b = 0; b < h; b++)
            {
                for (int a = 0; a < w; a++)
                {
                    // Column i and row j inside the atlas rectangle, the table read backwards.
                    int i, j;
                    if (flip == 1)
                    {
                        i = b;
                        j = a;
                    }
                    else if (flip == 2)
                    {
                        i = b;
                        j = w - 1 - a;
                    }
                    else
                    {
                        i = a;
                        j = b;
                    }
                    int from = ((bottom + j) * texW + left + i) * 4;
                    int to = (b * w + a) * 4;
                    Buffer.BlockCopy(atlas, from, img, to, 4);
                    if (img[to + 3] != 0) seen = true;
                }
            }
            return seen ? img : null;
        }

        /// <summary>
        /// The corner (a, b) of the shown picture that atlas corner (s, t) becomes; see the table
        /// at the top of the file.
        /// </summary>
        private static void Shown(int flip, int s, int t, out int a, out int b)
        {
            if (flip == 1)
            {
                a = t;
                b = s;
            }
            else if (flip == 2)
            {
                a = 1 - t;
                b = s;
            }
            else
            {
                a = s;
                b = t;
            }
        }

        private static void Bounds(P2[] p, out float x0, out float y0, out float x1, out float y1)
        {
            x0 = x1 = p[0].X;
            y0 = y1 = p[0].Y;
            for (int i = 1; i < p.Length; i++)
            {
                x0 = Math.Min(x0, p[i].X);
                x1 = Math.Max(x1, p[i].X);
                y0 = Math.Min(y0, p[i].Y);
                y1 = Math.Max(y1, p[i].Y);
            }
        }

        private static int Clamp(int x, int lo, int hi)
        {
            return x < lo ? lo : x > hi ? hi : x;
        }
    }
}
