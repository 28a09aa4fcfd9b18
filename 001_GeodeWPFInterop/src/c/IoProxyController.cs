/*
 * Defines a fixed 472-byte native value type that managed code treats as opaque.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace c
{
    [StructLayout(LayoutKind.Sequential, Size = 472)]
    [UnsafeValueType]
    [NativeCppClass]
    internal struct IoProxyController
    {
        /// <summary>
        /// The only field; its long type gives 8-byte alignment, while Size sets the total length.
        /// </summary>
        private long alignment;
    }
}
