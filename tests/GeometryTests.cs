/*
 * Packer and SpriteGeometry, in process: packing that needs more than one page and leaves out a
 * picture larger than a page, and cutting one picture stored upright, Tk2d-flipped and turned
 * clockwise in a small atlas, which must give the same upright pixels each time, and a bigger
 * picture put in place of a frame, growing from the bottom centre unless tagged.
 */
using Xunit;

namespace Exuvia.Tests
{
    public class GeometryTests
    {
        [Fact]
        public void PackFillsPagesAndSkipsTooBig()
        {
            // Two 60×60 pictures cannot share a 100-pixel page with a gap of 2; the 30×30 one fits
            // beside the first, and the 200-wide one fits nowhere.
            Packer.Result r = Packer.Pack(new[] { 60, 60, 30, 200 }, new[] { 60, 60, 30, 10 }, 100, 2);
            Assert.Equal(new[] { 3 }, r.TooBig);
            Assert.Equal(3, r.Items.Count);
            Assert.Equal(2, r.Pages.Count);
            foreach (Packer.Item a in r.Items)
            {
                Packer.Page page = r.Pages[a.Page];
                int w = a.Index == 2 ? 30 : 60;
                Assert.True(a.X >= 0 && a.Y >= 0 && a.X + w <= page.W && a.Y + w <= page.H && page.W <= 100 && page.H <= 100);
            }
            Packer.Item small = r.Items.Find(i => i.Index == 2);
            Assert.Equal(0, small.Page);
            Assert.Equal(62, small.X);
            Assert.Equal(92, r.Pages[0].W);
            Assert.Equal(60, r.Pages[0].H);
        }

        [Fact]
        public void CutUndoesTheFlip()
        {
            // A 4×3 picture (a from the left, b from the bottom) stored three ways in a 16×8 atlas,
            // rows bottom first: upright at x 0, Tk2d-flipped at x 5, turned clockwise at x 9.
            const int W = 4, H = 3, TW = 16, TH = 8;
            byte[] atlas = new byte[TW * TH * 4];
            for (int a = 0; a < W; a++)
            {
                for (int b = 0; b < H; b++)
                {
                    Put(atlas, TW, 0 + a, b, a, b);
                    Put(atlas, TW, 5 + b, a, a, b);
                    Put(atlas, TW, 9 + b, W - 1 - a, a, b);
                }
            }
            P2[] plain = Quad(0, 0, 4, 3, false);
            P2[] tk2d = Quad(5, 0, 8, 4, true);
            P2[] cw = Quad(9, 0, 12, 4, true);
            int w, h;
            byte[] upright = SpriteGeometry.Cut(atlas, TW, TH, plain, 0, out w, out h);
            Assert.Equal(W, w);
            Assert.Equal(H, h);
            Assert.Equal(upright, SpriteGeometry.Cut(atlas, TW, TH, tk2d, 1, out w, out h));
            Assert.Equal(W, w);
            Assert.Equal(H, h);
            Assert.Equal(upright, SpriteGeometry.Cut(atlas, TW, TH, cw, 2, out w, out h));
            for (int a = 0; a < W; a++)
            {
                for (int b = 0; b < H; b++)
                {
                    Assert.Equal(a * 10 + b, upright[(b * W + a) * 4]);
                }
            }
            // Put back on a sheet, the flipped frame's corners get the upright picture's corners:
            // bottom left, bottom right, top left, top right.
            P2[] uv = new P2[4];
            SpriteGeometry.Uvs(tk2d, 1, 0.1f, 0.2f, 0.3f, 0.4f, uv);
            Assert.Equal(new[] { new P2(0.1f, 0.4f), new P2(0.3f, 0.4f), new P2(0.1f, 0.2f), new P2(0.3f, 0.2f) }, uv);
            // A 20×40 picture in place of a 16×32 frame standing on y 0 grows from the bottom
            // centre; tagged @c it is centred both ways.
            P2[] frame = { new P2(-8, 0), new P2(8, 0), new P2(-8, 32), new P2(8, 32) };
            P2[] placed = new P2[4];
            Assert.True(SpriteGeometry.Place(frame, 16, 32, 20, 40, '\0', -1, -1, false, placed, out _));
            Assert.Equal(new[] { new P2(-10, 0), new P2(10, 0), new P2(-10, 40), new P2(10, 40) }, placed);
            Assert.True(SpriteGeometry.Place(frame, 16, 32, 20, 40, 'c', -1, -1, false, placed, out _));
            Assert.Equal(new[] { new P2(-10, -4), new P2(10, -4), new P2(-10, 36), new P2(10, 36) }, placed);
        }

        /// <summary>Pixel (x, y) of the atlas gets red a·10+b and full alpha.</summary>
        private static void Put(byte[] atlas, int texW, int x, int y, int a, int b)
        {
            int o = (y * texW + x) * 4;
            atlas[o] = (byte)(a * 10 + b);
            atlas[o + 3] = 255;
        }

        /// <summary>Uvs of a 16×8 atlas rectangle, laid out the way the example host does.</summary>
        private static P2[] Quad(int x0, int y0, int x1, int y1, bool flipped)
        {
            float u0 = x0 / 16f, v0 = y0 / 8f, u1 = x1 / 16f, v1 = y1 / 8f;
            return flipped
                ? new[] { new P2(u0, v0), new P2(u0, v1), new P2(u1, v0), new P2(u1, v1) }
                : new[] { new P2(u0, v0), new P2(u1, v0), new P2(u0, v1), new P2(u1, v1) };
        }
    }
}
