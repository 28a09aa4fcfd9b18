/*
 * 36-byte native complete object locator layout that names only its signature field.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 36)]
    [NativeCppClass]
    internal struct _s__RTTICompleteObjectLocator2
{
    private int signature;
}
