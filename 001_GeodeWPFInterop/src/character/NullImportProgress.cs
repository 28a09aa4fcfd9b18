/*
 * Progress receiver whose Report discards every value it is given.
 */
using System;

namespace character {
  public class NullImportProgress : IProgress<Tuple<double, string>> {
    public virtual void Report(Tuple<double, string> v) {}
  }
}
