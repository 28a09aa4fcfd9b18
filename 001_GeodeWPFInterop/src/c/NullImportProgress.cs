/*
 * A progress receiver that accepts each double-and-string report and discards it.
 */
namespace c
{
    public class NullImportProgress : System.IProgress<System.Tuple<double, string>>
    {
        public virtual void Report(System.Tuple<double, string> v)
        {
        }
    }
}
