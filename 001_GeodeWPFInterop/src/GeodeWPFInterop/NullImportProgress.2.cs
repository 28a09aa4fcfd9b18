using System;

namespace GeodeWPFInterop
{
    /// <summary>
    /// Progress sink that drops every report, for callers that must pass an IProgress but show no
    /// progress.
    /// </summary>
    public class NullImportProgress : IProgress<Tuple<double, string>>
    {
        public virtual void Report(Tuple<double, string> v) { }

        public NullImportProgress() : base() { }
    }
}
