/*
 * Native host interface type laid out as one 8-byte vtable field.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct ICLRRuntimeHost
{
    private long vtable;
}
