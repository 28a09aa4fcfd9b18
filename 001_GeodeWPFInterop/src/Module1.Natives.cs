using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using std;
using gsio;
using imglib;

/// <summary>
/// The natives and start-up state that Module1.cs calls but does not declare. None of them can be
/// loaded on a machine without the native library, so no managed job may end in one of them.
/// </summary>
internal partial class Module1
{
    /// <summary>
    /// SetLastError keeps the native error code for Marshal.GetLastWin32Error, so read it right
    /// after the call, before another native call overwrites it. SuppressUnmanagedCodeSecurity
    /// skips the permission stack walk on every call, so callers must check their own arguments.
    /// </summary>
    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern char* oi(aa* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void op(r* p0, Image* p1);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void na();

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* ow(ulong p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void oy(be* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void oo(void* p0, ulong p1);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void oe(q* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void of(q* p0, q* p1);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void qx(cj* p0);

    /// <summary>
    /// qx and abw are overloaded on parameter type only. The compiler picks the overload from the
    /// argument's static type, so a pointer and a ulong argument reach different declarations.
    /// </summary>
    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void qx(ulong p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void sn(bz* p0, cw p1, FilterCreationDll* p2);

    /// <summary>
    /// U1 reads the return as one byte: zero is false and any other value is true. The default
    /// four-byte BOOL would also read three bytes the native side never set.
    /// </summary>
    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool sv();

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool sw();

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void sz();

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void tn(CrtImplementationDetails.LanguageSupport* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void tq();

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void uc();

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void abw(intrusive_ptr* p0, intrusive_ptr* p1);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void abw(q* p0, q* p1);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _app_exit_callback();

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _exit_callback();

    /// <summary>
    /// These have no DllImport, so no marshalling stub converts the IList or object passed across.
    /// PreserveSig keeps the declared return value as the real return, not an HRESULT.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern IList<System.Windows.Point> pt(bq* p0, ulong p1, ulong p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void ua(object p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern object ub();

    /// <summary>
    /// Static fields start as false, zero or null and keep that value until start-up code assigns
    /// them.
    /// </summary>
    internal static bool lu;

    internal static bool lw;

    internal static int lx;

    internal static bool lz;

    internal static bool mc;

    /// <summary>
    /// A pointer to parameterless function pointers. It is null until assigned, so it must be set
    /// before anything dereferences it.
    /// </summary>
    internal unsafe static delegate*<void>* __onexitbegin_m;

    internal unsafe static delegate*<void>* __onexitend_m;

    internal static ulong __exit_list_size;

    internal static __scrt_native_startup_state __scrt_current_native_startup_state;

    internal static int __scrt_native_dllmain_reason;
}
