/*
 * Adapts a download's progress in fractions and byte counts to progress in fractions and messages.
 * Each report keeps the fraction and adds the formatted byte count in parentheses after a fixed
 * message.
 */
using System;

namespace GeodeWPF.Utils
{
    /// <summary>
    /// Turns a download's (fraction, bytes) progress into (fraction, message) progress.
    /// </summary>
    public class WebDocProgressAdapter : IProgress<Tuple<double, long>>
    {
        private readonly string message;
        private readonly IProgress<Tuple<double, string>> progress;

        public WebDocProgressAdapter(string message, IProgress<Tuple<double, string>> progress)
        {
            this.message = message;
            this.progress = progress;
        }

        public void Report(Tuple<double, long> value)
        {
            // Nothing is reported when no receiver was given.
            progress?.Report(Tuple.Create(value.Item1, string.Format("{0} ({1})", message, FormatUtils.FormatByteSize(value.Item2))));
        }
    }
}
