using System;

namespace GeodeWPFInterop {
    /// <summary> Import progress that does nothing. </summary>
    /// <remarks>
    /// Progress sink that drops every report, for callers that must pass an IProgress but show no
    /// progress.
    /// </remarks>
    public class NullImportProgress : IProgress<Tuple<double, string>> {
        /// <summary>
        /// Report nothing.
        /// </summary>
        /// <param name="v"> Progress value and message, ignored. </param>
        public virtual void Report(Tuple<double, string> v) { }

        public NullImportProgress() : base() { }
    }
}
