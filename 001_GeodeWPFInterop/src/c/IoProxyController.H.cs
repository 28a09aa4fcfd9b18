/*
 * Lays out a 432-byte native C++ class as a managed value type, so code can hold and pass it
 * without reading its fields.
 */
namespace c
{
    [System.Runtime.CompilerServices.NativeCppClass]
    [System.Runtime.InteropServices.StructLayout(
        System.Runtime.InteropServices.LayoutKind.Sequential, 
        Size = 432)]
    [System.Runtime.CompilerServices.UnsafeValueType]
    internal struct IoProxyController
    {
        // Fields
        private long alignment;
    }
}
