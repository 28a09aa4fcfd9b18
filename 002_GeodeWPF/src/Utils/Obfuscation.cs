using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace GeodeWPF.Utils
{
    public static class Obfuscation
    {
        /// <summary>
        /// A one-way name for a cache key or identifier that is safe as a file name: the
        /// lower-case hex SHA-256 of its UTF-8 bytes.
        /// </summary>
        public static string ObfuscateFileNameString(string value)
        {
            using (var sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(value)).Select(b => b.ToString("x2")));
            }
        }
    }
}
