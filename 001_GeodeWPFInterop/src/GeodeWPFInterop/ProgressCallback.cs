/*
 * Delegate type that takes a single double progress value and returns nothing.
 */
namespace GeodeWPFInterop
{
    public delegate void ProgressCallback(double progress);
}
