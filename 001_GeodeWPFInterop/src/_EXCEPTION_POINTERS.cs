/*
 * 16-byte native exception pointers layout with only exceptionRecord declared.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;


[StructLayout(LayoutKind.Sequential, Size = 16)]
    [NativeCppClass]
    internal struct _EXCEPTION_POINTERS
{

    private long exceptionRecord;
}
