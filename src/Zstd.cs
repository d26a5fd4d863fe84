using System.IO;
using ZstdSharp;

namespace IStateBar {
    /// <summary>zstd bodies from the desktop app's cache, decoded by ZstdSharp.</summary>
    internal static class Zstd {
        /// <summary>
        /// Decodes count bytes at offset. Servers stream zstd without the size in the frame
        /// header, so the output is read in chunks and refused once it passes max.
        /// </summary>
        public static byte[] Decompress(byte[] data, int offset, int count, int max) {
            using (MemoryStream input = new MemoryStream(data, offset, count))
            using (DecompressionStream zstd = new DecompressionStream(input))
            using (MemoryStream output = new MemoryStream()) {
                byte[] buffer = new byte[16384];
                int n;
                while ((n = zstd.Read(buffer, 0, buffer.Length)) > 0) {
                    if (output.Length + n > max) throw new InvalidDataException("zstd body over " + max + " bytes");
                    output.Write(buffer, 0, n);
                }
                return output.ToArray();
            }
        }
    }
}
