/*
 * Declares an opaque 472-byte native C++ class layout that managed code holds by value.
 */
using System.Runtime.InteropServices;

namespace Geode
{
    [StructLayout(LayoutKind.Sequential, Size = 472)]
    [System.Runtime.CompilerServices.UnsafeValueType]
    [System.Runtime.CompilerServices.NativeCppClass]
    internal struct IoProxyController
    {
        long alignment;
    }
}
