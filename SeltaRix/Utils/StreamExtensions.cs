/*
 * Copies a stream, from its current position to its end, into a new byte array.
 */
using System.IO;

namespace SeltaRix.Utils
{
    public static class StreamExtensions
    {
        public static byte[] ReadFully(this Stream input)
        {
            using (var ms = new MemoryStream())
            {
                input.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
