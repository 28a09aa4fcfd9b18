/*
 * Reserves a fixed 64-byte sequential block whose single field only holds space.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size=64)]
unsafe struct EHExceptionRecord {
    Int64 aap;
}
