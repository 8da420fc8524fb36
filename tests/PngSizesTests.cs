/*
 * The PNG size cache: headers read once per file version, kept between runs through its file.
 */
using System.IO;
using Xunit;

namespace Exuvia.Tests
{
    public class PngSizesTests
    {
        /// <summary>
        /// Gets the file's length and write time first and passes them in, so a cached size is tied
        /// to that exact version of the file.
        /// </summary>
        static bool Get(string path, out int w, out int h)
        {
            long len, ticks;
            FileLister.Stat(path, out len, out ticks);
            return PngSizes.Get(path, len, ticks, out w, out h);
        }

        [Fact]
        public void HeaderIsReadOncePerFileVersionAndTheSavedCacheServesAFreshStart()
        {
            string dir = Game.NewFolder();
            string png = Game.Png(Path.Combine(dir, "a.png"), 12, 7, 1, 2, 3);
            PngSizes.CacheFile = Path.Combine(dir, "sizes.txt");
            // HeaderReads is a static counter shared by every test, so the test measures the
            // difference from this starting value.
            int w, h, reads = PngSizes.HeaderReads;
            Assert.True(Get(png, out w, out h));
            Assert.True(Get(png, out w, out h));
            // Two lookups of an unchanged file cost only one header read.
            Assert.Equal((12, 7, 1), (w, h, PngSizes.HeaderReads - reads));

            Game.Png(png, 30, 20, 1, 2, 3);
            // The write time is moved 5 seconds ahead so the new version is seen as changed even
            // if the rewrite fell within the same timestamp as the first write.
            File.SetLastWriteTimeUtc(png, File.GetLastWriteTimeUtc(png).AddSeconds(5));
            Assert.True(Get(png, out w, out h));
            Assert.Equal((30, 20, 2), (w, h, PngSizes.HeaderReads - reads));

            // Save returns null when the cache file was written.
            Assert.Null(PngSizes.Save());
            // Pointing CacheFile at the saved file again stands in for a fresh start. The expected
            // count stays at 2, because the size comes from the file and not from a new header
            // read.
            PngSizes.CacheFile = Path.Combine(dir, "sizes.txt");
            Assert.True(Get(png, out w, out h));
            Assert.Equal((30, 20, 2), (w, h, PngSizes.HeaderReads - reads));
        }

        [Fact]
        public void NotAPngOrABrokenHeaderGivesFalse()
        {
            string dir = Game.NewFolder();
            PngSizes.CacheFile = Path.Combine(dir, "sizes.txt");
            string text = Path.Combine(dir, "a.png");
            File.WriteAllText(text, "not a picture at all, just some text");
            byte[] good = File.ReadAllBytes(Game.Png(Path.Combine(dir, "b.png"), 4, 4, 0, 0, 0));
            string cut = Path.Combine(dir, "c.png");
            // The first 20 bytes hold the PNG signature, the IHDR length and type, and the width,
            // but not the height, so the header is incomplete.
            File.WriteAllBytes(cut, good[..20]);
            int w, h;
            Assert.False(Get(text, out w, out h));
            Assert.False(Get(cut, out w, out h));
        }
    }
}
