using System.Runtime.ExceptionServices;

namespace GeodeWPFInterop
{
    /// <summary>
    /// Used to test the crash reporter
    /// </summary>
    public class Crash
    {
        /// <summary>
        /// Simulate a crash
        /// </summary>
        public static void Simulate()
        {
            // Calls native code with no managed guard, so the process is expected to go down.
            Module1.ve();
        }
    }
}
