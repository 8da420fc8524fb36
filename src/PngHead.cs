/*
 * Holds the header facts read from a PNG, and through Supported tells whether its pixel layout is
 * one the reader accepts.
 */
using System.Collections.Generic;

namespace Exuvia
{
    // Only the parts of a PNG that say what the picture is like: the size from the
    // first chunk, the pixel layout, and where the data chunks sit.
    internal sealed class PngHead
    {
        internal int Width;
        internal int Height;
        internal int BitDepth;
        internal int ColorType;
        internal int Interlace;
        internal bool HasTrns;
        // null when the chunk structure found nothing wrong.
        internal string Problem;
        /// <summary>
        /// Matching indexes: the offset and the length of each IDAT chunk, in file order.
        /// </summary>
        internal readonly List<int> IdatAt = new List<int>();
        internal readonly List<int> IdatLen = new List<int>();

        internal bool Supported
        {
            get
            {
                if (Problem != null || BitDepth != 8 || Interlace != 0)
                {
                    return false;
                }
                // Accepts only 8-bit, non-interlaced images that are truecolour with alpha (type
                // 6), or truecolour (type 2) without a tRNS chunk.
                return ColorType == 6 || (ColorType == 2 && !HasTrns);
            }
        }
    }
}
