/*
 * Declares a value type matching a native class layout: 488 bytes, sequential, with one 64-bit
 * field that gives the struct 8-byte alignment.
 */
using System;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using std;
namespace character
{
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 488)]
    [UnsafeValueType]
    internal struct IoProxyController
    {
        private Int64 alignment;
    }
}
