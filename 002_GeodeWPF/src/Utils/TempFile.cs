using System;
using System.IO;

namespace GeodeWPF.Utils
{
    /// <summary>
    /// A file that is deleted on Dispose unless Release has handed it on.
    /// </summary>
    public class TempFile : IDisposable
    {
        private bool released;

        /// <summary>Creates a new empty temp file.</summary>
        public TempFile()
            : this(System.IO.Path.GetTempFileName())
        {
        }

        /// <summary>Takes charge of an existing file.</summary>
        public TempFile(string existingPath)
        {
            Path = existingPath;
        }

        /// <summary>The file's path, valid after Release too.</summary>
        public string Path { get; }

        /// <summary>Gives up the file: Dispose leaves it.</summary>
        public string Release()
        {
            released = true;
            return Path;
        }

        public void Dispose()
        {
            if (!released)
            {
                released = true;
                File.Delete(Path);
            }
        }
    }
}
