/*
 * DecodeJobs and Dxt, in process: a PNG job fills its memory bottom row first, on the calling
 * thread when the pool has no threads and on a pool thread otherwise, and refuses a picture of
 * another size, and Shutdown ends the threads; queued jobs run urgent first and DropQueued hands
 * back one owner's jobs; Dxt sizes mip chains and encodes solid blocks that read back as their
 * colour, bottom block row first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace Exuvia.Tests
{
    public class DecodeJobsTests
    {
        // 3×2 picture: top row red, green, blue; bottom row white, black, half-transparent grey.
        private static readonly byte[] Rgba =
        {
            255, 0, 0, 255,   0, 255, 0, 255,   0, 0, 255, 255,
            255, 255, 255, 255,   0, 0, 0, 255,   128, 128, 128, 128,
        };

        [Theory]
        [InlineData(0)]
        [InlineData(2)]
        public void PngJobFillsItsMemoryHereOrOnAThread(int threads)
        {
            int keep = DecodeJobs.MaxThreads;
            DecodeJobs.MaxThreads = threads;
            try
            {
                DecodeJob job = Finish(PngJob(3, 2));
                Assert.Null(job.Problem);
                Assert.Equal(Flip(Rgba, 3, 2), Read(job));
                // A picture of another size than W×H is refused.
                DecodeJob wrong = Finish(PngJob(4, 2));
                Assert.NotNull(wrong.Problem);
                Free(job);
                Free(wrong);
                if (threads == 0) return;
                // Shutdown ends the threads, so a later job runs here.
                DecodeJobs.Shutdown(2000);
                var order = new List<string>();
                DecodeJobs.Add(Named("late", null, false, order));
                Assert.True(DecodeJobs.PumpOne());
                Assert.Equal(new[] { "late" }, order);
            }
            finally { DecodeJobs.MaxThreads = keep; }
        }

        [Fact]
        public void QueueRunsUrgentFirstAndDropsByOwner()
        {
            int keep = DecodeJobs.MaxThreads;
            DecodeJobs.MaxThreads = 0;
            try
            {
                object mine = new object(), theirs = new object();
                var order = new List<string>();
                DecodeJobs.Add(Named("a", mine, false, order));
                DecodeJobs.Add(Named("b", theirs, false, order));
                DecodeJobs.Add(Named("c", mine, true, order));
                Assert.Equal(3, DecodeJobs.Outstanding);
                Assert.False(DecodeJobs.HasDone);

                List<DecodeJob> dropped = DecodeJobs.DropQueued(theirs);
                Assert.Single(dropped);
                Assert.Equal("b", dropped[0].Tag);
                Assert.Equal(2, DecodeJobs.Outstanding);

                while (DecodeJobs.PumpOne()) { }
                Assert.Equal(new[] { "c", "a" }, order);
                Assert.Equal(0, DecodeJobs.Outstanding);
            }
            finally { DecodeJobs.MaxThreads = keep; }
        }

        [Fact]
        public void DxtSize()
        {
            // 5×3 takes 2×1 blocks, then its 2×1 mip takes one.
            Assert.Equal(24, Dxt.Size(5, 3, 2, 8));
        }

        [Fact]
        public unsafe void DxtSolidBlocksReadBack()
        {
            // DXT5, one 4×4 level of red at alpha 128.
            byte[] out5 = Encode(Solid(4, 4, 255, 0, 0, 128), 4, 4, 1, true);
            Assert.Equal(128, out5[0]);
            Assert.Equal(128, out5[1]);
            Assert.Equal(new byte[] { 255, 0, 0 }, Colour(out5, 8));

            // DXT1, 8×8 green with its whole mip chain: every block is green.
            byte[] out1 = Encode(Solid(8, 8, 0, 255, 0, 255), 8, 8, 4, false);
            for (int at = 0; at < out1.Length; at += 8)
                Assert.Equal(new byte[] { 0, 255, 0 }, Colour(out1, at));

            // 4×8 with white on top and black below: the first block is the bottom one.
            byte[] pixels = Solid(4, 8, 0, 0, 0, 255);
            for (int i = 0; i < 4 * 4 * 4; i++) pixels[i] = 255;
            byte[] two = Encode(pixels, 4, 8, 1, false);
            Assert.Equal(new byte[] { 0, 0, 0 }, Colour(two, 0));
            Assert.Equal(new byte[] { 255, 255, 255 }, Colour(two, 8));

            // Too little room is a problem, not an overrun.
            var small = new byte[8];
            fixed (byte* d = small)
                Assert.NotNull(Dxt.Encode(Solid(8, 8, 0, 0, 0, 255), 8, 8, 1, false, d, small.Length));
        }

        private static DecodeJob PngJob(int w, int h)
        {
            string path = Path.Combine(Path.GetTempPath(), "exuvia-test-" + Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllBytes(path, Png.Encode(Rgba, 3, 2, false));
            var job = new DecodeJob { Path = path, W = w, H = h, DstLen = (long)w * h * 4 };
            job.Dst = Marshal.AllocHGlobal((int)job.DstLen);
            return job;
        }

        /// <summary>Adds the job and pumps until its Done has run, for up to 10 s.</summary>
        private static DecodeJob Finish(DecodeJob job)
        {
            bool done = false;
            job.Done = j => done = true;
            DecodeJobs.Add(job);
            var until = DateTime.UtcNow.AddSeconds(10);
            while (!done && DateTime.UtcNow < until)
                if (!DecodeJobs.PumpOne()) DecodeJobs.WaitDone(20);
            Assert.True(done);
            return job;
        }

        private static DecodeJob Named(string name, object owner, bool urgent, List<string> order)
        {
            return new DecodeJob { Tag = name, Owner = owner, Urgent = urgent, Work = j => order.Add((string)j.Tag) };
        }

        private static byte[] Read(DecodeJob job)
        {
            var got = new byte[job.DstLen];
            Marshal.Copy(job.Dst, got, 0, got.Length);
            return got;
        }

        private static void Free(DecodeJob job)
        {
            Marshal.FreeHGlobal(job.Dst);
            File.Delete(job.Path);
        }

        private static byte[] Flip(byte[] rgba, int w, int h)
        {
            var o = new byte[rgba.Length];
            for (int y = 0; y < h; y++) Array.Copy(rgba, (h - 1 - y) * w * 4, o, y * w * 4, w * 4);
            return o;
        }

        private static byte[] Solid(int w, int h, byte r, byte g, byte b, byte a)
        {
            var p = new byte[w * h * 4];
            for (int i = 0; i < p.Length; i += 4) { p[i] = r; p[i + 1] = g; p[i + 2] = b; p[i + 3] = a; }
            return p;
        }

        private static unsafe byte[] Encode(byte[] pixels, int w, int h, int levels, bool bc3)
        {
            var o = new byte[Dxt.Size(w, h, levels, bc3 ? 16 : 8)];
            fixed (byte* d = o)
                Assert.Null(Dxt.Encode(pixels, w, h, levels, bc3, d, o.Length));
            return o;
        }

        /// <summary>
        /// Colour of the colour block at: with both 565 ends equal or all indices 0, every pixel is
        /// the first end, widened to 8 bits.
        /// </summary>
        private static byte[] Colour(byte[] blocks, int at)
        {
            int c0 = blocks[at] | blocks[at + 1] << 8;
            int idx = blocks[at + 4] | blocks[at + 5] | blocks[at + 6] | blocks[at + 7];
            Assert.Equal(0, idx);
            int r = c0 >> 11, g = (c0 >> 5) & 63, b = c0 & 31;
            return new[] { (byte)(r << 3 | r >> 2), (byte)(g << 2 | g >> 4), (byte)(b << 3 | b >> 2) };
        }
    }
}
