/*
 * NullImportProgress accepts and ignores every report. IoProxyController reserves a 488-byte
 * native layout with only its first field declared.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using std;

namespace GeodeWPFInterop.IO
{
    public class NullImportProgress : IProgress<Tuple<double,string>>
    {
        public virtual void Report(Tuple<double,string> v)
        {
        }
    }

    [StructLayout(LayoutKind.Sequential, Size = 488)]
    [NativeCppClass]
    [UnsafeValueType]
    internal struct IoProxyController
    {
        private long state;
    }
}
