/*
 * 16-byte native GUID layout; only its first field, data1, is named.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 16)]
    [NativeCppClass]
    [UnsafeValueType]
    internal struct __s_GUID
{
    private int data1;
}
