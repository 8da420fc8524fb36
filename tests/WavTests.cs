/*
 * Wav, in process: a 16-bit stereo file reads back as interleaved samples with its channel count
 * and rate, and a RIFF file that is not WAVE gives a problem instead of samples.
 */
using System.IO;
using System.Text;
using Xunit;

namespace Exuvia.Tests
{
    public class WavTests
    {
        [Fact]
        public void StereoSixteenBitReadsBack()
        {
            // Two frames, left then right: (16384, -32768) and (0, 32767).
            short[] pcm = { 16384, -32768, 0, 32767 };
            string err = Wav.Parse(Riff("WAVE", 1, 2, 22050, 16, pcm), out float[] samples, out int ch, out int rate);
            Assert.Null(err);
            Assert.Equal(2, ch);
            Assert.Equal(22050, rate);
            Assert.Equal(new[] { 0.5f, -1f, 0f, 32767f / 32768f }, samples);
        }

        [Fact]
        public void NotWaveGivesProblem()
        {
            string err = Wav.Parse(Riff("AVI ", 1, 2, 22050, 16, new short[4]), out float[] samples, out int ch, out int rate);
            Assert.NotNull(err);
            Assert.Null(samples);
        }

        /// <summary>RIFF file with a fmt chunk and a data chunk of 16-bit samples.</summary>
        private static byte[] Riff(string form, int format, int channels, int rate, int bits, short[] pcm)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                w.Write(36 + pcm.Length * 2);
                w.Write(Encoding.ASCII.GetBytes(form));
                w.Write(Encoding.ASCII.GetBytes("fmt "));
                w.Write(16);
                w.Write((short)format);
                w.Write((short)channels);
                w.Write(rate);
                w.Write(rate * channels * bits / 8);
                w.Write((short)(channels * bits / 8));
                w.Write((short)bits);
                w.Write(Encoding.ASCII.GetBytes("data"));
                w.Write(pcm.Length * 2);
                foreach (short s in pcm) w.Write(s);
                w.Flush();
                return ms.ToArray();
            }
        }
    }
}
