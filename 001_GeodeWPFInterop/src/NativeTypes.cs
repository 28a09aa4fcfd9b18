// Opaque native types of the imaging, grid and coordinate-system libraries that Module1's
// externs take by address. Only their sizes are declared; nothing managed reads their fields.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
/// <summary>
/// Size pads the struct to 16 bytes, though its one field takes 8. sizeof, and any local or field
/// of this type, reserves the full 16. That is the extent native code gets at an address of this
/// type.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct __std_exception_data
{
    /// <summary>
    /// Using a long rather than an int here gives the whole struct 8-byte alignment under
    /// sequential layout.
    /// </summary>
    private long unused;
}

/// <summary>
/// Declared as 28 bytes over a single 8-byte field, so 20 bytes are padding that only native code
/// fills.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 28)]
[NativeCppClass]
internal struct _s__ThrowInfo
{
    private long unused;
}

/// <summary>
/// An enum with no members still has the default int underlying type of 4 bytes. Its values arrive
/// only by cast, such as (_MINIDUMP_TYPE)2, and none of them has a name.
/// </summary>
internal enum _MINIDUMP_TYPE
{
}

/// <summary>
/// Same pattern: a 4-byte, int-backed enum whose only values come from casts.
/// </summary>
internal enum __scrt_native_startup_state
{
}

namespace std
{
    /// <summary>
    /// std here is a C# namespace, so these types are std.q, std.z and so on. This one reserves 32
    /// bytes over an 8-byte field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    [NativeCppClass]
    internal struct q
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 32)]
    [NativeCppClass]
    internal struct z
    {
        private long unused;
    }

    /// <summary>
    /// An int field with Size = 8 gives 4-byte alignment and 4 bytes of trailing padding. The
    /// long-backed 8-byte structs further on align to 8 instead.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct ab
    {
        private int unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 24)]
    [NativeCppClass]
    internal struct be
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct bf
    {
        private int unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 24)]
    [NativeCppClass]
    internal struct bq
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 24)]
    [NativeCppClass]
    internal struct bw
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [NativeCppClass]
    internal struct bx
    {
        private long unused;
    }

    /// <summary>
    /// Public, unlike most types here, so it can appear in signatures visible outside the assembly.
    /// cj, bz and gbm.GPixelRect are the only other public ones.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    [NativeCppClass]
    public struct cg
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 24)]
    [NativeCppClass]
    public struct cj
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct cn
    {
        private int unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct cp
    {
        private int unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct cr
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct ck
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct ct
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct cw
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct r
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct br
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct bs
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct bt
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct bu
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [NativeCppClass]
    public struct bz
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 32)]
    [NativeCppClass]
    internal struct aa
    {
        /// <summary>
        /// _Bxty uses explicit layout with its one field at offset 0, forming a 16-byte block.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        [NativeCppClass]
        internal struct _Bxty
        {
            [FieldOffset(0)]
            private long unused;
        }

        /// <summary>
        /// As the first field under sequential layout, bx occupies bytes 0 to 15 of aa. Bytes 16 to
        /// 31 come only from Size = 32.
        /// </summary>
        private _Bxty bx;
    }
}

namespace CoordLib
{
    /// <summary>
    /// At 144 bytes this is the largest type here. A local of this type reserves all 144 bytes, so
    /// its address covers that whole extent for the native side. Changing Size changes how much
    /// memory that address spans.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 144)]
    [NativeCppClass]
    internal struct CoordinateSystemTransformer
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct CoordinateSystem
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct w
    {
        private long unused;
    }
}

namespace gcs
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct CSDef
    {
        private long unused;
    }
}

namespace gsl
{
    /// <summary>
    /// Vec2d reserves 16 bytes and Box2d reserves 32, each through a single 8-byte field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [NativeCppClass]
    internal struct Vec2d
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 32)]
    [NativeCppClass]
    internal struct Box2d
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 32)]
    [NativeCppClass]
    internal struct u
    {
        private long unused;
    }
}

namespace imglib
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct Image
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct MemoryImage
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct VirtualImage
    {
        private long unused;
    }

    /// <summary>
    /// Size equals the 4-byte int field, so there is no padding and the alignment is 4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    [NativeCppClass]
    internal struct Color4b
    {
        private int unused;
    }

    /// <summary>
    /// ImageFileFormat and PixelFormat are memberless 4-byte int enums: any int cast to them is a
    /// valid value, but no value is named.
    /// </summary>
    internal enum ImageFileFormat
    {
    }

    internal enum PixelFormat
    {
    }
}

namespace gbm
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct GBitmap
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct GCachedBitmap
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct GScanRectFileBitmap
    {
        private long unused;
    }

    /// <summary>
    /// Public, so gbm.GPixelRect can appear in members visible outside this assembly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public struct GPixelRect
    {
        private long unused;
    }

    /// <summary>
    /// Like the other memberless enums, ColorFormat is int-sized and gets its values only by cast.
    /// </summary>
    internal enum ColorFormat
    {
    }
}

namespace gsio
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct IoManager
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct IoFilterList
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct CFilterInfo
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct IImport
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct IProgress
    {
        private long unused;
    }

    /// <summary>
    /// AbortException is declared as a struct, not a System.Exception subclass, so managed code
    /// cannot throw or catch it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct AbortException
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct CTypeInfo
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct TrUniformLattice
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct TrLatticeScan
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct TrLatticeEnd
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct TrBase
    {
        private long unused;
    }

    /// <summary>
    /// CPrimType is 4 bytes, exactly its int field, with 4-byte alignment.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    [NativeCppClass]
    internal struct CPrimType
    {
        private int unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct TrPen
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct TrBrush
    {
        private long unused;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct FilterCreationDll
    {
        private long unused;
    }

    /// <summary>
    /// The field is named vtable but is as opaque as the others, and IError occupies 8 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct IError
    {
        /// <summary>
        /// Because it is nested, the enum's full name is gsio.IError.WarnStyle. It has no members
        /// and is int-sized.
        /// </summary>
        internal enum WarnStyle
        {
        }

        private long vtable;
    }

    internal enum ExportStatus
    {
    }

    internal enum PrimType
    {
    }
}

namespace shr
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct CBufferedFile
    {
        private long unused;
    }

    /// <summary>
    /// Inside namespace shr, the short names FileAccess, FileMode, FileSharing and FileOrigin
    /// resolve to these enums before any System.IO type. Code here must therefore qualify the
    /// System.IO types explicitly to reach them.
    /// </summary>
    internal enum FileAccess
    {
    }

    internal enum FileMode
    {
    }

    internal enum FileSharing
    {
    }

    internal enum FileOrigin
    {
    }
}

namespace CrtImplementationDetails
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct LanguageSupport
    {
        private long unused;
    }

    /// <summary>
    /// ThisModule is an empty class rather than a struct, so it carries no StructLayout size and
    /// offers no value layout for native code.
    /// </summary>
    internal class ThisModule
    {
    }

    /// <summary>
    /// Progress is another memberless enum: 4 bytes, with values only by cast.
    /// </summary>
    internal enum Progress
    {
    }
}

namespace msclr.interop.details
{
    /// <summary>
    /// The dotted namespace declares msclr, msclr.interop and msclr.interop.details in one step. s
    /// is 8 bytes over one long.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct s
    {
        private long unused;
    }
}
