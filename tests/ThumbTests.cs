/*
 * Thumb, in process: the cover of a Customizer pack comes from the hero's sheet, cropped to one
 * frame and shrunk to fit 320 pixels with its shape kept; a pack with no picture gives no source,
 * and a broken picture gives a reason instead of pixels. Through the example host, the skins screen
 * shows such a cover, writes it to the preview cache and takes it from there at the next start.
 */
using System;
using System.IO;
using Xunit;

namespace Exuvia.Tests
{
    public class ThumbTests
    {
        [Fact]
        public void CoverFitsAndKeepsAspect()
        {
            string pack = NewPack();
            // A 1024×1024 sheet, empty but for one opaque 800×400 frame at (100, 200).
            const int S = 1024;
            var rgba = new byte[S * S * 4];
            for (int y = 200; y < 600; y++)
                for (int x = 100; x < 900; x++)
                {
                    int i = (y * S + x) * 4;
                    rgba[i] = 200; rgba[i + 3] = 255;
                }
            Directory.CreateDirectory(Path.Combine(pack, "Knight"));
            File.WriteAllBytes(Path.Combine(pack, "Knight", "atlas0.png"), Png.Encode(rgba, S, S, false));

            string source = Thumb.PickSource(pack, false, out bool crop);
            Assert.Equal(Path.Combine(pack, "Knight", "atlas0.png"), source);
            Assert.True(crop);
            Assert.True(Thumb.IsHornetSheet(source));

            byte[] px = Thumb.Make(source, crop, 320, out int w, out int h, out string reason, true);
            Assert.Null(reason);
            Assert.Equal(320, w);
            Assert.Equal(160, h);
            Assert.Equal(w * h * 4, px.Length);
            // The frame fills the cover, so even a corner pixel is the frame's opaque red.
            Assert.Equal(200, px[0]);
            Assert.Equal(255, px[3]);
        }

        [Fact]
        public void NoPictureNoSource()
        {
            string pack = NewPack();
            Directory.CreateDirectory(Path.Combine(pack, "Knight"));
            File.WriteAllText(Path.Combine(pack, "Knight", "readme.txt"), "no pictures here");
            Assert.Null(Thumb.PickSource(pack, false, out bool crop));
            Assert.Null(Thumb.PickSource(pack, true, out crop));
        }

        [Fact]
        public void BrokenPictureGivesReason()
        {
            string pack = NewPack();
            string file = Path.Combine(pack, "broken.png");
            File.WriteAllBytes(file, new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 });
            byte[] px = Thumb.Make(file, false, 320, out int w, out int h, out string reason, false);
            Assert.Null(px);
            Assert.False(string.IsNullOrEmpty(reason));
        }

        private static string NewPack()
        {
            string dir = Path.Combine(Path.GetTempPath(), "exuvia-thumb-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void SkinsScreenShowsAMadeCoverAndTakesItFromTheCacheNextStart()
        {
            string game = Game.NewFolder();
            Game.Png(Path.Combine(game, "Skins", "Blue", "Knight", "atlas0.png"), 64, 64, 0, 0, 255);
            string[] open = { "pause", "click Skins", "frames 30", "show" };
            Assert.Contains("raw image Exuvia Preview: Exuvia Preview 64x64 pixel(0,0)=RGBA(0, 0, 255, 255)", Game.After(Game.Run(game, open), "show"));
            string cached = Assert.Single(Directory.GetFiles(Path.Combine(game, "BepInEx", "cache", "Exuvia", "previews")));
            // A different picture in the cache file shows that the next start reads it instead of making one.
            Game.Png(cached, 20, 10, 255, 0, 0);
            Assert.Contains("raw image Exuvia Preview: Exuvia Preview 20x10 pixel(0,0)=RGBA(255, 0, 0, 255)", Game.After(Game.Run(game, open), "show"));
        }
    }
}
