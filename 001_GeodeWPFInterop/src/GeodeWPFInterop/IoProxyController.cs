using System;
using System.Runtime.InteropServices;

namespace GeodeWPFInterop {
    /// <summary>
    /// Size fixes the struct at 448 bytes, although it declares only one 8-byte field.
    /// The single field only holds space, so fields must not be added.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size=448)]
    [System.Runtime.CompilerServices.UnsafeValueType]
    [System.Runtime.CompilerServices.NativeCppClass]
    struct IoProxyController {
        Int64 alignment;
    }
}
