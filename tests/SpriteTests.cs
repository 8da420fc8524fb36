/*
 * Sprite sheets and the hero frame export, through the example host: a pack's separate frame
 * pictures put on the hero's frames upright and given back when the pack is off, and the hero's
 * frames written out as upright PNGs from the skins screen.
 */
using System.IO;
using StbImageSharp;
using Xunit;

namespace Exuvia.Tests
{
    public class SpriteTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FramePicturesReplaceTheHerosFramesUprightAndGoBackWhenOff(bool background)
        {
            string game = Game.NewFolder();
            // A 16x32 frame, blue on its top half and red on its bottom half.
            string frame = Path.Combine(game, "Skins", "Moss", "Stitchwork", "Sprites", "Knight", "atlas0", "idle_0.png");
            var rgba = new byte[16 * 32 * 4];
            for (int i = 0; i < rgba.Length; i += 4) { rgba[i] = (byte)(i < rgba.Length / 2 ? 0 : 255); rgba[i + 2] = (byte)(255 - rgba[i]); rgba[i + 3] = 255; }
            Directory.CreateDirectory(Path.GetDirectoryName(frame));
            File.WriteAllBytes(frame, Exuvia.Png.Encode(rgba, 16, 32, false));
            Game.Config(game, "elratra.exuvia.stitch.txt", "Moss\n");
            Game.Config(game, Plugin.Guid + ".cfg", "[General]\nBackgroundDecode = " + (background ? "true" : "false") + "\n");
            string o = Game.Run(game, "frames 40", "show", "key Backslash", "click Disable all", "frames 20", "show");
            // The page keeps the picture's top row first, so the uvs turn it over: the frame's
            // bottom corners read the page's last row, which must be the picture's red bottom.
            string on = Game.After(o.Substring(0, o.IndexOf("> key")), "show");
            Assert.Contains("frame Knight/idle_0: Exuvia Knight 0 16x32 pixel(0,0)=RGBA(0, 0, 255, 255) uv (0.000, 1.000) (1.000, 1.000) (0.000, 0.000) (1.000, 0.000) flip None", on);
            Assert.Contains("frame Knight/idle_0: atlas0 64x64 pixel(0,0)=RGBA(0, 0, 128, 255) uv (0.000, 0.000) (0.250, 0.000) (0.000, 0.500) (0.250, 0.500) flip None", Game.After(o, "show"));
        }

        [Fact]
        public void FrameExportWritesTheHerosFramesUpright()
        {
            string game = Game.NewFolder();
            string o = Game.Run(game, "pause", "click Skins", "frames 5", "click Make a skin template", "frames 200");
            Assert.Contains("заготовка скина готова", o);
            string dir = Path.Combine(game, "Skins", "_Hornet template");
            Assert.True(File.Exists(Path.Combine(dir, "README.txt")));
            string sprites = Path.Combine(dir, "Exuvia", "Sprites", "Knight", "atlas0");
            // The atlas is a gradient: red grows with x and green with y (4 a pixel), so an upright
            // idle_0 (x 0-15, y 0-31) has green 124 on its top row and 0 on its bottom row.
            ImageResult idle = ImageResult.FromMemory(File.ReadAllBytes(Path.Combine(sprites, "idle_0.png")), ColorComponents.RedGreenBlueAlpha);
            Assert.Equal((16, 32), (idle.Width, idle.Height));
            Assert.Equal(new byte[] { 0, 124, 128, 255 }, idle.Data[0..4]);
            Assert.Equal(new byte[] { 60, 0, 128, 255 }, idle.Data[^4..]);
            // run_0 lies on its side in the atlas (Tk2d): it comes out standing, 16 wide and 32 high.
            ImageResult run = ImageResult.FromMemory(File.ReadAllBytes(Path.Combine(sprites, "run_0.png")), ColorComponents.RedGreenBlueAlpha);
            Assert.Equal((16, 32), (run.Width, run.Height));
        }
    }
}
