/*
 * 36-byte native base class descriptor layout; only typeDescriptor is declared as a field.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 36)]
    [NativeCppClass]
    [UnsafeValueType]
    internal struct _s__RTTIBaseClassDescriptor
{
    private int typeDescriptor;
}
