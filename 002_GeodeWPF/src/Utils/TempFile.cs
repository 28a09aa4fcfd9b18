using System;
using System.IO;

namespace GeodeWPF.Utils
{
    /// <summary>
    /// A file that is deleted on Dispose unless Release has handed it on.
    /// </summary>
    public class TempFile : IDisposable
    {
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

        public bool IsReleased { get; private set; }

        /// <summary>Gives up the file: Dispose leaves it.</summary>
        public string Release()
        {
            IsReleased = true;
            return Path;
        }

        public void Dispose()
        {
            if (!IsReleased)
            {
                IsReleased = true;
                File.Delete(Path);
            }
        }
    }
}
