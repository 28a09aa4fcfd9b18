using System;

namespace GeodeWPF.Utils
{
    /// <summary>
    /// A progress receiver for callers that show no progress.
    /// </summary>
    public class NullProgress<T> : IProgress<T>
    {
        public void Report(T value)
        {
        }
    }
}
