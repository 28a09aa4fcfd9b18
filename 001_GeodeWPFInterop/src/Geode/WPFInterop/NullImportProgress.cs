/*
 * A progress sink that accepts import progress reports and discards them.
 */
using System;

namespace Geode.WPFInterop
{
    public class NullImportProgress : IProgress<Tuple<double, String>>
    {
        #region Methods

        /// <summary>
        /// Does nothing with any report, including null.
        /// </summary>
        public virtual void Report(Tuple<double, String> v)
        {
        }

        #endregion
    }
}
