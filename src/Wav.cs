/*
 * Reads a RIFF/WAVE file into interleaved float samples for AudioClip.SetData. The chunks are
 * walked in order: "fmt " gives the sample layout and "data" the samples; any other chunk is
 * stepped over. PCM of 8, 16, 24 and 32 bits and 32-bit float are read, also when the format is
 * given as WAVE_FORMAT_EXTENSIBLE, whose sub-format names one of the two.
 */
using System;

namespace Exuvia
{
    // Свой разбор WAV: PCM 8/16/24/32 бита и float 32 бита в числа от -1 до 1.
    internal static class Wav
    {
        private const int FormatPcm = 1;
        private const int FormatFloat = 3;
        private const int FormatExtensible = 0xFFFE;

        // Разобрать WAV. null — готово, иначе причина (и пустые samples).
        internal static string Parse(byte[] file, out float[] samples, out int channels, out int rate)
        {
            samples = null;
            channels = 0;
            rate = 0;
            // 12 bytes of RIFF header: "RIFF", the file size, "WAVE".
            if (file == null || file.Length < 12 || !Is(file, 0, "RIFF") || !Is(file, 8, "WAVE")) return "это не WAV";

            int format = -1, bits = 0, align = 0, ch = 0, sr = 0;
            int dataAt = -1, dataLen = 0;
            int pos = 12;
            // Each chunk is a 4-byte id and a 4-byte little-endian length; the loop stops at the
            // data chunk, so a fmt chunk placed after it is not seen.
            while (pos + 8 <= file.Length)
            {
                uint len = U32(file, pos + 4);
                int body = pos + 8;
                long left = file.Length - body;
                if (Is(file, pos, "fmt "))
                {
                    // The basic fmt body is 16 bytes: format, channels, rate, byte rate, block
                    // align and bits per sample.
                    if (len < 16 || left < 16) return "испорчен заголовок звука";
                    format = U16(file, body);
                    ch = U16(file, body + 2);
                    sr = (int)Math.Min(U32(file, body + 4), int.MaxValue);
                    align = U16(file, body + 12);
                    bits = U16(file, body + 14);
                    // The extensible form keeps the real format in the first two bytes of the
                    // sub-format GUID, 24 bytes into the body.
                    if (format == FormatExtensible)
                    {
                        if (len < 40 || left < 40) return "испорчен заголовок звука";
                        format = U16(file, body + 24);
                    }
                }
                else if (Is(file, pos, "data"))
                {
                    if (format < 0) return "нет описания звука (кусок fmt)";
                    dataAt = body;
                    // A length past the end of the file, as streaming writers leave it (for
                    // example 0xFFFFFFFF), is cut to what the file holds.
                    dataLen = (int)Math.Min(len, (uint)Math.Max(left, 0));
                    break;
                }
                // Chunk bodies are padded to an even length.
                long next = body + (long)len + (len & 1);
                if (next > file.Length) break;
                pos = (int)next;
            }

            if (format < 0) return "нет описания звука (кусок fmt)";
            if (dataAt < 0) return "нет данных звука";
            bool pcm = format == FormatPcm && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
            bool flt = format == FormatFloat && bits == 32;
            if (!pcm && !flt) return "такой WAV не читается (формат " + format + ", бит " + bits + ")";
            if (ch <= 0 || sr <= 0) return "странный заголовок звука (каналов " + ch + ", " + sr + " Гц)";
            int bytes = bits / 8;
            // The block align must hold one sample of every channel; a larger value is taken as
            // padding at the end of each frame.
            if (align < ch * bytes) align = ch * bytes;

            // Only whole frames are read: a trailing partial frame is dropped.
            int frames = dataLen / align;
            var res = new float[(long)frames * ch];
            int o = 0;
            for (int f = 0; f < frames; f++)
            {
                int p = dataAt + f * align;
                for (int c = 0; c < ch; c++, p += bytes)
                {
                    float v;
                    if (flt) v = BitConverter.ToSingle(file, p);
                    // 8-bit samples are unsigned with 128 as silence; wider ones are signed.
                    else if (bits == 8) v = (file[p] - 128) / 128f;
                    else if (bits == 16) v = (short)(file[p] | file[p + 1] << 8) / 32768f;
                    // 24 bits are shifted into the top of an int so the sign carries over.
                    else if (bits == 24) v = (file[p] << 8 | file[p + 1] << 16 | file[p + 2] << 24) / 2147483648f;
                    else v = (int)U32(file, p) / 2147483648f;
                    res[o++] = v;
                }
            }
            samples = res;
            channels = ch;
            rate = sr;
            return null;
        }

        private static bool Is(byte[] b, int at, string id)
        {
            for (int i = 0; i < 4; i++) if (b[at + i] != id[i]) return false;
            return true;
        }

        private static int U16(byte[] b, int at)
        {
            return b[at] | b[at + 1] << 8;
        }

        private static uint U32(byte[] b, int at)
        {
            return (uint)(b[at] | b[at + 1] << 8 | b[at + 2] << 16 | b[at + 3] << 24);
        }
    }
}
