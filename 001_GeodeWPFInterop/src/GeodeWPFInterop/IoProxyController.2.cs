using System.Runtime.InteropServices;

namespace GeodeWPFInterop
{
    /// <summary>
    /// The 448-byte size fixes the native layout; the single field only holds space, so fields must
    /// not be added.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 448)]
    [System.Runtime.CompilerServices.UnsafeValueType]
    [System.Runtime.CompilerServices.NativeCppClass]
    internal struct IoProxyController
    {
        private long yv;
    }
}
