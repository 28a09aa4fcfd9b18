using System;

namespace GeodeWPFInterop {
    /// <summary> Import progress that does nothing. </summary>
    public class NullImportProgress : IProgress<Tuple<double, string>> {
        /// <summary>
        /// Report nothing.
        /// </summary>
        /// <param name="v"> Progress value and message, ignored. </param>
        public void Report(Tuple<double, string> v) { }
    }
}
