using System;
using System.Runtime.InteropServices;

namespace GeodeWPFInterop {
    /// <summary>
    /// Size fixes the struct at 448 bytes, although it declares only one 8-byte field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size=448)]
    struct IoProxyController {
        Int64 yv;
    }
}
