/*
 * Native window handle struct given a fixed 4-byte sequential layout.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 4)]
    [NativeCppClass]
    internal struct HWND__
{
    private int unused;
}
