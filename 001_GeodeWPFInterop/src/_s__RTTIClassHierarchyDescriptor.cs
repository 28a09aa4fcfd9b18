/*
 * 20-byte native class hierarchy descriptor layout that names only its signature field.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 20)]
    [NativeCppClass]
    internal struct _s__RTTIClassHierarchyDescriptor
{
    private int signature;
}
