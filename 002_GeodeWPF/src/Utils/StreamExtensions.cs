using System.IO;

namespace GeodeWPF.Utils
{
    public static class StreamExtensions
    {
        /// <summary>
        /// Moves the stream to the start of the next occurrence of pattern. When there is none it
        /// is left at its end and false is returned.
        /// </summary>
        public static bool ScanForPattern(this Stream stream, byte[] pattern)
        {
            long start = stream.Position;
            int matched = 0;
            int b;
            while (matched < pattern.Length && (b = stream.ReadByte()) != -1)
            {
                if (b == pattern[matched])
                {
                    matched++;
                }
                else
                {
                    // restart one byte after the start of the failed match
                    start += 1;
                    stream.Position = start;
                    matched = 0;
                }
            }
            if (matched < pattern.Length)
            {
                return false;
            }
            stream.Position -= pattern.Length;
            return true;
        }
    }
}
