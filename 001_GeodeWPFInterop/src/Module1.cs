/*
 * Connects WPF-side managed code to native imaging, coordinate-system and import/export libraries.
 * It declares the native entry points, maps WPF pixel formats and CRS strings to the forms the
 * native side uses, and adapts native strings and vectors through small allocation, copy and
 * size-limit helpers. Several helpers keep GCHandle values as raw 64-bit integers inside native
 * slots, so managed strings, boxed values, progress reporters and importers can be reached from
 * native memory; each must be released through its matching Free method. The rest runs module load
 * and unload: a handle-held message records which load stage failed, the lx counter decides when
 * tq runs, and a counted lock guards creation of the encoded exit-callback lists.
 */
using System;
using System.Runtime.InteropServices;
using std;
using shr;
using gsio;
using gsl;
using CoordLib;
using imglib;
using gbm;
using gcs;
using GeodeWPFInterop.IO;
using System.Windows.Media;
using msclr.interop;
using System.Security;
using System.Runtime.CompilerServices;
using System.Security.Permissions;
using System.Diagnostics;
using System.Runtime.ConstrainedExecution;
using System.Threading;
internal partial class Module1
{
    /// <summary>
    /// Set to 1 by DomainUnload through Interlocked.Exchange, so only the first unload event does
    /// any work; ResetUnloadStarted puts it back to 0. FixedAddressValueType keeps the field at one
    /// address for its lifetime.
    /// </summary>
    [FixedAddressValueType]
    internal static int unloadStarted;

    /// <summary>
    /// Only ever zeroed in the code shown here, by ResetInitializationProgress; the other Progress
    /// fields below are reset the same way by their own Reset methods.
    /// </summary>
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress initializationProgress;

    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress domainProgress;

    /// <summary>
    /// DomainUnload does nothing while this is 0, so unload work is skipped for a module that never
    /// finished initializing.
    /// </summary>
    [FixedAddressValueType]
    internal static int moduleInitialized;

    [FixedAddressValueType]
    internal static bool startupFlag;

    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress processProgress;

    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress nativeProgress;

    /// <summary>
    /// End of the encoded app-domain exit list; _initatexit_app_domain sets it equal to the begin
    /// pointer, which marks the list as empty.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitend_app_domain;

    /// <summary>
    /// Holds a GCHandle as a raw pointer; GetLockObject treats null as no lock object and otherwise
    /// returns the handle itself, boxed.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static void* lockHandle;

    /// <summary>
    /// Reference count for the lock object: AddLockReference resets it to 0 when it creates a new
    /// object and then increments it, and ReleaseLockReference calls uc when it falls back to
    /// exactly 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int lockCount;
    /// <summary>
    /// Capacity of the app-domain exit list in entries, set to 32 when the 256-byte buffer is
    /// allocated.
    /// </summary>
    [FixedAddressValueType]
    internal static ulong __exit_list_size_app_domain;

    /// <summary>
    /// Start of the app-domain exit list, stored in encoded form, so it must be passed through
    /// DecodePointer before it is used as an address.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitbegin_app_domain;

    /// <summary>
    /// Win32 DecodePointer, the inverse of EncodePointer; any exit-list pointer stored by the
    /// _initatexit methods has to go through it before it is dereferenced.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
    [SuppressUnmanagedCodeSecurity]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [System.Security.SecurityCritical]
    public static extern unsafe void* DecodePointer(void* _Ptr);

    /// <summary>
    /// Win32 EncodePointer, used by _initatexit_m and _initatexit_app_domain so the exit-list
    /// buffers are never kept as plain addresses.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
    [SuppressUnmanagedCodeSecurity]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [System.Security.SecurityCritical]
    public static extern unsafe void* EncodePointer(void* _Ptr);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern Vec2d* uk(Vec2d* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern Vec2d* uk(Vec2d* p0, double p1, double p2);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern Box2d* ul(Box2d* p0, double p1, double p2, double p3, double p4);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern Box2d* ul(Box2d* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern double* um(u* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern double* un(u* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern double* uo(u* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern double* up(u* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* uq(ulong p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void ur(CoordinateSystemTransformer* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern r* us(CoordinateSystemTransformer* p0, r* p1, Image* p2, Box2d* p3, Box2d* p4, uint p5, double p6, Box2d* p7);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static extern bool ut(CoordinateSystemTransformer* p0, Vec2d* p1, Vec2d* p2);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static extern bool ut(CoordinateSystemTransformer* p0, Box2d* p1, Box2d* p2);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void uu(CoordinateSystemTransformer* p0, [MarshalAs(UnmanagedType.U1)] bool p1);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern CoordinateSystemTransformer* uv(CoordinateSystemTransformer* p0, CoordinateSystem* p1, CoordinateSystem* p2, char* p3, char* p4, [MarshalAs(UnmanagedType.U1)] bool p5, [MarshalAs(UnmanagedType.U1)] bool p6);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static extern bool uw(CoordinateSystem* p0, CoordinateSystem* p1, q* p2, char* p3, char* p4, [MarshalAs(UnmanagedType.U1)] bool p5);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void ux(CoordinateSystem* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern CoordinateSystem* uy(CoordinateSystem* p0, CSDef* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern w* uz(w* p0, q* p1, q* p2);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern MemoryImage* va(MemoryImage* p0, ulong p1, ulong p2, imglib.PixelFormat p3);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void vb(char* p0, [MarshalAs(UnmanagedType.U1)] bool p1);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int WideCharToMultiByte(uint p0, uint p1, char* p2, int p3, sbyte* p4, int p5, sbyte* p6, int* p7);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void vc(void* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void vd(sbyte* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _invalid_parameter_noinfo_noreturn();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* @new(ulong p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void vc(void* p0, ulong p1);
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void delete(void* p0, ulong p1);
    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void __std_exception_destroy(__std_exception_data* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void __std_exception_copy(__std_exception_data* p0, __std_exception_data* p1);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void __CxxUnregisterExceptionObject(void* p0, int p1);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __CxxQueryExceptionSize();

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int __CxxDetectRethrow(void* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int __CxxRegisterExceptionObject(void* p0, void* p1);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void ve();

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void DontCrashOnTermination();

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void InstallCrashExecutable(q* p0, q* p1, be* p2, _MINIDUMP_TYPE p3, q* p4);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool vf();

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern IProgress* vg(IProgress* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void vh(IoManager* p0, IError* p1);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void vi(IoManager* p0, IImport* p1);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern AbortException* vj(AbortException* p0, q* p1, q* p2, int p3);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void vk(IError* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern IError* vl(IError* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern IoFilterList* vm(IoFilterList* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void vn(IoFilterList* p0);
    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern CFilterInfo* vo(bw* p0, ulong p1);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void vp(IoManager* p0, CFilterInfo* p1, q* p2, [MarshalAs(UnmanagedType.U1)] bool p3, [MarshalAs(UnmanagedType.U1)] bool p4);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static extern bool vq(IoFilterList* p0, q* p1);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void vr(IoManager* p0, IProgress* p1);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void vs(IoManager* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern IoManager* vt(IoManager* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern CTypeInfo* vu();

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern CTypeInfo* vv();

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern CTypeInfo* vw();

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void vx(IProgress* p0);

    /// <summary>
    /// Standard memmove: the length is in bytes and the ranges may overlap; CopyChars relies on
    /// both.
    /// </summary>
    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* memmove(void* p0, void* p1, ulong p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void delete(void* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int vy(GBitmap* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int vz(GBitmap* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern ColorFormat wa(GBitmap* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void wb(GScanRectFileBitmap* p0, [MarshalAs(UnmanagedType.U1)] bool p1);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static extern bool wc(GScanRectFileBitmap* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern q* wd(GCachedBitmap* p0, q* p1);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern byte* we(GPixelRect* p0, int p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* __std_max_element_d(void* p0, void* p1, [MarshalAs(UnmanagedType.U1)] bool p2);
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* __std_min_element_d(void* p0, void* p1, [MarshalAs(UnmanagedType.U1)] bool p2);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void wf(CBufferedFile* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void wg(GPixelRect* p0, int p1, int p2, int p3, int p4, IProgress* p5);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void wh(CBufferedFile* p0, ck p1, ulong p2);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void wi(GPixelRect* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern GPixelRect* wj(GPixelRect* p0, GBitmap* p1, int p2, int p3, int p4, int p5, ColorFormat p6, IProgress* p7);
    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void wk(CBufferedFile* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern CBufferedFile* wl(CBufferedFile* p0, q* p1, FileAccess p2, FileMode p3, FileSharing p4, [MarshalAs(UnmanagedType.U1)] bool p5);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void wm(MemoryImage* p0, q* p1, ImageFileFormat p2);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void wn(MemoryImage* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern MemoryImage* va(MemoryImage* p0, VirtualImage* p1);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void wo(VirtualImage* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern VirtualImage* wp(VirtualImage* p0, GCachedBitmap* p1, [MarshalAs(UnmanagedType.U1)] bool p2);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void wq(GCachedBitmap* p0, int p1, int p2, ColorFormat p3, IProgress* p4);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern GCachedBitmap* wr(GCachedBitmap* p0, q* p1, q* p2, [MarshalAs(UnmanagedType.U1)] bool p3);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern CPrimType* ws(CPrimType* p0, PrimType p1);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern TrUniformLattice* wt(TrUniformLattice* p0, CPrimType p1, int p2, int p3, int p4, int p5);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern TrLatticeEnd* wu(TrLatticeEnd* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void wv(TrLatticeEnd* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern ExportStatus ww(IoManager* p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern ExportStatus wx(IoManager* p0, CFilterInfo* p1, q* p2, [MarshalAs(UnmanagedType.U1)] bool p3);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern ExportStatus wy(IoManager* p0, TrBase* p1);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern ulong wz(CBufferedFile* p0, ct p1, ulong p2);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern TrLatticeScan* xa(TrLatticeScan* p0, int p1);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern long xb(CBufferedFile* p0, long p1, FileOrigin p2);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void xc(TrLatticeScan* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* _getFiberPtrId();

    /// <summary>
    /// Called from UninitializeNative only while lz is set, and followed there by a reset of the
    /// native start-up state.
    /// </summary>
    [DllImport("msvcr120.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _cexit();

    [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void Sleep(uint p0);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void abort();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __security_init_cookie();

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    /// <summary>
    /// Calls vb with a null string and true; the pointer argument is deliberately empty.
    /// </summary>
    internal static unsafe void CallNativeReset()
    {
        vb(null, true);
    }

    /// <summary>
    /// Maps exactly eight WPF pixel formats onto imglib values, and ToWpfPixelFormat maps those
    /// same eight values back, so the two methods are inverses. A format added to one must be added
    /// to the other.
    /// </summary>
    internal static imglib.PixelFormat ToNativePixelFormat(System.Windows.Media.PixelFormat fmt)
    {
        if (fmt == PixelFormats.Pbgra32)
        {
            return (imglib.PixelFormat)925707;
        }
        if (fmt == PixelFormats.Bgra32)
        {
            return (imglib.PixelFormat)2498570;
        }
        if (fmt == PixelFormats.Bgr32)
        {
            return (imglib.PixelFormat)139273;
        }
        if (fmt == PixelFormats.Bgr24)
        {
            return (imglib.PixelFormat)137224;
        }
        if (fmt == PixelFormats.Gray16)
        {
            return (imglib.PixelFormat)1052676;
        }
        if (fmt == PixelFormats.Indexed1)
        {
            return (imglib.PixelFormat)196865;
        }
        if (fmt == PixelFormats.Indexed4)
        {
            return (imglib.PixelFormat)197634;
        }
        if (fmt == PixelFormats.Indexed8)
        {
            return (imglib.PixelFormat)198659;
        }
        // Any WPF format outside the eight, for example Rgb24 or Gray8, ends here rather than
        // getting a default.
        throw new ApplicationException("Unsupported image format");
    }

    /// <summary>
    /// Inverse of ToNativePixelFormat: only the eight native values produced there are accepted,
    /// and every other imglib value throws.
    /// </summary>
    internal static System.Windows.Media.PixelFormat ToWpfPixelFormat(imglib.PixelFormat fmt)
    {
        switch (fmt)
        {
            case (imglib.PixelFormat)925707:
                return PixelFormats.Pbgra32;
            case (imglib.PixelFormat)2498570:
                return PixelFormats.Bgra32;
            case (imglib.PixelFormat)139273:
                return PixelFormats.Bgr32;
            case (imglib.PixelFormat)137224:
                return PixelFormats.Bgr24;
            case (imglib.PixelFormat)1052676:
                return PixelFormats.Gray16;
            case (imglib.PixelFormat)196865:
                return PixelFormats.Indexed1;
            case (imglib.PixelFormat)197634:
                return PixelFormats.Indexed4;
            case (imglib.PixelFormat)198659:
                return PixelFormats.Indexed8;
            default:
                throw new ApplicationException("Unsupported image format");
        }
    }

    /// <summary>
    /// Keeps only the text after the last ':' and prefixes "EPSG:". For example
    /// "URN:OGC:DEF:CRS:EPSG::3857" splits into parts whose last is "3857", giving "EPSG:3857".
    /// Input ending in ':' gives just "EPSG:".
    /// </summary>
    internal static string CrsFromUrn(string crs)
    {
        // The string is split twice, once to get the array length and once to index it; both
        // splits give the same array.
        return "EPSG:" + crs.Split(new char[1] { ':' })[crs.Split(new char[1] { ':' }).Length - 1];
    }

    /// <summary>
    /// Takes the last '/'-separated segment. When that segment starts with "EPSG", such as
    /// "EPSG.XML#4326", it is split on '#' and the last part is used; otherwise the whole segment
    /// is used, so ".../EPSG/0/4326" also yields "EPSG:4326".
    /// </summary>
    internal static string CrsFromHttpUri(string crs)
    {
        string[] array = crs.Split(new char[1] { '/' });
        // StartsWith is case-sensitive, so this branch is only reached with the uppercase input
        // that NormalizeCrs supplies.
        if (array[array.Length - 1].StartsWith("EPSG"))
        {
            string[] array2 = array[array.Length - 1].Split(new char[1] { '#' });
            return "EPSG:" + array2[array2.Length - 1];
        }
        // A trailing '/' leaves an empty last segment, so the result is just "EPSG:".
        return "EPSG:" + array[array.Length - 1];
    }

    /// <summary>
    /// Uppercases the input first; any result is therefore uppercase, and the URN and HTTP helpers
    /// only see uppercase text. Strings already in "EPSG:", "CRS:" or "AUTO2" form are returned as
    /// they are, apart from the case change.
    /// </summary>
    internal static string NormalizeCrs(string crs)
    {
        // ToUpperInvariant makes the prefix tests below independent of culture, so "epsg:4326" and
        // "EPSG:4326" normalize to the same value.
        string text = crs.ToUpperInvariant();
        if (text.StartsWith("EPSG:"))
        {
            return text;
        }
        if (text.StartsWith("CRS:"))
        {
            return text;
        }
        if (text.StartsWith("AUTO2"))
        {
            return text;
        }
        // A URN is reduced to its last ':'-separated part, for example
        // "urn:ogc:def:crs:EPSG::4326" becomes "EPSG:4326".
        if (text.StartsWith("URN:"))
        {
            return CrsFromUrn(text);
        }
        if (text.StartsWith("HTTP://"))
        {
            return CrsFromHttpUri(text);
        }
        return text;
    }

    /// <summary>
    /// Reads the pointer kept in the first eight bytes of holder and hands it to vc; the slot
    /// itself is not cleared afterwards.
    /// </summary>
    internal static unsafe void DeleteHeldPointer(msclr.interop.details.s* holder)
    {
        vc(*(void**)holder);
    }

    /// <summary>
    /// Reinterprets the string object as an aa and returns whatever oi gives for it.
    /// </summary>
    internal static unsafe char* GetStringData(q* str)
    {
        return oi((aa*)str);
    }

    internal unsafe static void DestroyString(z* str)
    {
    }

    internal unsafe static void DestroyBuffer(aa._Bxty* buffer)
    {
    }

    /// <summary>
    /// Reads the Image pointer from the first eight bytes of _Right and zeroes that slot before
    /// passing the pointer to op, so afterwards only target refers to the image. Returns target so
    /// calls can be chained.
    /// </summary>
    internal static unsafe r* MoveAssign(r* target, r* _Right)
    {
        // The pointer is copied out before the slot is zeroed; reversing these two steps would
        // pass null to op.
        Image* image = *(Image**)_Right;
        *(long*)_Right = 0L;
        op(target, image);
        return target;
    }

    /// <summary>
    /// Fixed string size limit equal to long.MaxValue minus 1; it does not depend on str.
    /// </summary>
    internal static unsafe ulong MaxStringSize(q* str)
    {
        return 9223372036854775806uL;
    }

    /// <summary>
    /// Adds one to the requested capacity, for a terminator, and allocates two bytes per char.
    /// Example: capacity 7 becomes 8, AllocateBytes gets 16 bytes, and capacity is put back to 7
    /// before returning, so callers see the capacity they asked for.
    /// </summary>
    internal static unsafe char* AllocateForCapacity(ab* _Al, ulong* _Capacity)
    {
        *(long*)_Capacity += 1L;
        // Checked after the increment, so a capacity that no longer fits a signed 64-bit value
        // sends control to na before any allocation is attempted.
        if ((ulong)(*(long*)_Capacity) > 9223372036854775807uL)
        {
            na();
        }
        // Doubles the count because each char is two bytes.
        void* value = AllocateBytes((ulong)(*(long*)_Capacity) * 2uL);
        *(long*)_Capacity += -1L;
        return (char*)value;
    }

    /// <summary>
    /// Copies the eight-byte pointer value from source to target; the characters it points to are
    /// not copied.
    /// </summary>
    internal static unsafe void CopyPointer(char** target, char** source)
    {
        *(long*)target = *(long*)source;
    }

    internal unsafe static void* AllocateBytes(ulong _Bytes)
    {
        if (_Bytes == 0L)
        {
            return null;
        }
        if (_Bytes >= 4096)
        {
            return ow(_Bytes);
        }
        return @new(_Bytes);
    }

    /// <summary>
    /// Passes the vector to oy and leaves the memory of the vector object itself where it is.
    /// </summary>
    internal unsafe static void DestroyVector(be* vector)
    {
        oy(vector);
    }

    /// <summary>
    /// Each element is taken as 32 bytes, so 3 strings release 96 bytes through oo.
    /// </summary>
    internal unsafe static void DeallocateStrings(bf* allocator, q* _Ptr, ulong _Count)
    {
        oo((void*)_Ptr, _Count * 32);
    }

    /// <summary>
    /// Fixed size limit equal to long.MaxValue divided by 16, rounded down; it does not depend on
    /// vector.
    /// </summary>
    internal unsafe static ulong MaxVectorSize(be* vector)
    {
        return 576460752303423487uL;
    }

    /// <summary>
    /// Builds the string at _Obj from source through abw; _Obj is expected to be unconstructed
    /// storage.
    /// </summary>
    internal static unsafe void ConstructString(q* _Obj, q* source)
    {
        abw(_Obj, source);
    }

    /// <summary>
    /// Returns false without reading or changing the colour, so callers always see the edit as not
    /// made.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool EditColor(IImport* importer, HWND__* parent, Color4b* color)
    {
        return false;
    }

    /// <summary>
    /// Returns false without touching the pen, as EditColor does for colours.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool EditPen(IImport* importer, HWND__* parent, TrPen* pen)
    {
        return false;
    }

    /// <summary>
    /// Returns false without touching the brush.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool EditBrush(IImport* importer, HWND__* parent, TrBrush* brush)
    {
        return false;
    }

    /// <summary>
    /// Wraps the result of pt for the count vertices starting at index start in a new managed
    /// ImportPolygon.
    /// </summary>
    internal unsafe static ImportPolygon CreateImportPolygon(bq* vertices, ulong start, ulong count)
    {
        return new ImportPolygon(pt(vertices, start, count));
    }

    /// <summary>
    /// Writes a debug line and returns 1 whatever the message ID, style, caption or text.
    /// Debug.WriteLine is compiled out of builds without DEBUG, so release builds leave no trace of
    /// the call.
    /// </summary>
    internal unsafe static int OnWarning(c.IoProxyController* controller, sbyte* msgID, IError.WarnStyle style, q* caption, q* msg)
    {
        Debug.WriteLine("Got IError::Warning callback");
        return 1;
    }

    /// <summary>
    /// Logs a debug line and discards the caption and message.
    /// </summary>
    internal unsafe static void OnError(c.IoProxyController* controller, q* caption, q* msg)
    {
        Debug.WriteLine("Got IError::Error message callback");
    }

    /// <summary>
    /// Same as the shorter overload; module, file and line are ignored.
    /// </summary>
    internal unsafe static void OnError(c.IoProxyController* controller, q* caption, q* msg, q* module, q* file, int line)
    {
        Debug.WriteLine("Got IError::Error message (w/ source location) callback");
    }

    /// <summary>
    /// This callback and the two below only log a debug line; no progress state is changed.
    /// </summary>
    internal unsafe static void OnProgressStop(c.IoProxyController* controller)
    {
        Debug.WriteLine("Got IProgress::Stop callback");
    }

    internal unsafe static void OnProgressIndeterminate(c.IoProxyController* controller)
    {
        Debug.WriteLine("Got IProgress::Indeterminate callback");
    }

    internal unsafe static void OnProgressMessage(c.IoProxyController* controller, q* text)
    {
        Debug.WriteLine("Got IProgress::Message callback");
    }

    /// <summary>
    /// Exact, case-sensitive match: only "application/gml" gives "gml", and every other value,
    /// "Application/GML" included, returns null, which callers must handle.
    /// </summary>
    internal static string FormatFromMimeType(string mimeType)
    {
        if (mimeType == "application/gml")
        {
            return "gml";
        }
        return null;
    }

    /// <summary>
    /// The slot holds a GCHandle as a 64-bit integer; it is turned back into a handle and its
    /// target is cast to string. A null target returns null, and a target that is not a string
    /// makes the cast throw.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static string GetHandleString(br* slot)
    {
        // Reading the slot as long assumes eight-byte handles, the same width the Free and Set
        // methods write.
        nint t = new IntPtr(*(long*)slot);
        GCHandle handle = (GCHandle)t;
        return (string)handle.Target;
    }

    /// <summary>
    /// Frees the handle and then writes 0 into the slot. A later Get on the same slot converts 0
    /// back to a GCHandle, and that conversion throws instead of returning a stale target.
    /// </summary>
    [DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal unsafe static void FreeStringHandle(br* slot)
    {
        nint t = new IntPtr(*(long*)slot);
        GCHandle handle = (GCHandle)t;
        // After Free the target can be collected, which is why the slot is zeroed straight after.
        handle.Free();
        *(long*)slot = 0L;
    }

    /// <summary>
    /// Same slot layout as GetHandleString, but the target is cast to ValueType, so it must hold a
    /// boxed struct or null.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static ValueType GetHandleValue(bs* slot)
    {
        nint t = new IntPtr(*(long*)slot);
        GCHandle handle = (GCHandle)t;
        return (ValueType)handle.Target;
    }

    /// <summary>
    /// Frees the value handle and zeroes the slot, as FreeStringHandle does for strings.
    /// </summary>
    [DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal unsafe static void FreeValueHandle(bs* slot)
    {
        nint t = new IntPtr(*(long*)slot);
        GCHandle handle = (GCHandle)t;
        handle.Free();
        *(long*)slot = 0L;
    }

    /// <summary>
    /// Returns the handle target as a progress reporter of (fraction, message) tuples; a target of
    /// any other type makes the cast throw.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static IProgress<Tuple<double, string>> GetProgressReporter(bt* slot)
    {
        nint t = new IntPtr(*(long*)slot);
        GCHandle handle = (GCHandle)t;
        return (IProgress<Tuple<double, string>>)handle.Target;
    }

    /// <summary>
    /// Frees the reporter handle and zeroes the slot so it cannot be read again by mistake.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeProgressHandle(bt* slot)
    {
        nint t = new IntPtr(*(long*)slot);
        GCHandle handle = (GCHandle)t;
        handle.Free();
        *(long*)slot = 0L;
    }

    /// <summary>
    /// Returns the handle target as the managed IObjectImporter that this slot keeps reachable from
    /// native code.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static GeodeWPFInterop.IO.IObjectImporter GetObjectImporter(bu* slot)
    {
        nint t = new IntPtr(*(long*)slot);
        GCHandle handle = (GCHandle)t;
        return (GeodeWPFInterop.IO.IObjectImporter)handle.Target;
    }

    /// <summary>
    /// Frees the importer handle and zeroes the slot; after this the importer may be collected.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeImporterHandle(bu* slot)
    {
        nint t = new IntPtr(*(long*)slot);
        GCHandle handle = (GCHandle)t;
        handle.Free();
        *(long*)slot = 0L;
    }

    /// <summary>
    /// Hands the double vector to qx.
    /// </summary>
    internal unsafe static void DestroyDoubleVector(cj* vector)
    {
        qx(vector);
    }

    /// <summary>
    /// Each element is eight bytes, so 10 doubles release 80 bytes through oo.
    /// </summary>
    internal unsafe static void DeallocateDoubles(cp* allocator, double* _Ptr, ulong _Count)
    {
        oo((void*)_Ptr, _Count * 8);
    }

    internal unsafe static void DestroyRange(double* _First, double* _Last, cp* _Al)
    {
    }

    /// <summary>
    /// Reads the owned pointer as a 64-bit value and calls qx only when it is non-zero, so an empty
    /// owner is a no-op. The slot is left as it is.
    /// </summary>
    internal unsafe static void ReleaseOwnedPointer(cr* owner)
    {
        ulong pointer = (ulong)(*(long*)owner);
        if (pointer != 0)
        {
            qx(pointer);
        }
    }

    /// <summary>
    /// Fixed size limit equal to long.MaxValue divided by 4, rounded down.
    /// </summary>
    internal unsafe static ulong MaxDoubleVectorSize(cj* vector)
    {
        return 2305843009213693951uL;
    }

    /// <summary>
    /// Scans [_First, _Last) through __std_min_element_d and returns a pointer to the smallest
    /// double.
    /// </summary>
    internal unsafe static double* MinElement(double* _First, double* _Last, cn _Pred)
    {
        return (double*)__std_min_element_d(_First, _Last, false);
    }

    /// <summary>
    /// Scans [_First, _Last) through __std_max_element_d and returns a pointer to the largest
    /// double.
    /// </summary>
    internal unsafe static double* MaxElement(double* _First, double* _Last, cn _Pred)
    {
        return (double*)__std_max_element_d(_First, _Last, false);
    }

    internal unsafe static void ReleaseNode(bx* node)
    {
    }

    /// <summary>
    /// Replaces target's contents with _Right's: oe runs on target first, then of copies from
    /// _Right. Returns target so calls can be chained.
    /// </summary>
    internal unsafe static q* AssignString(q* target, q* _Right)
    {
        // Self-assignment returns early; otherwise oe would run on the very string that of is
        // about to read from.
        if (target == _Right)
        {
            return target;
        }
        oe(target);
        of(target, _Right);
        return target;
    }

    internal unsafe static void ReleaseCreator(bz* creator)
    {
    }

    /// <summary>
    /// Copies _Count chars as _Count * 2 bytes through memmove, so overlapping ranges are allowed;
    /// 5 chars move 10 bytes. Returns the destination.
    /// </summary>
    internal unsafe static char* CopyChars(char* _First1, char* _First2, ulong _Count)
    {
        memmove(_First1, _First2, _Count * 2);
        return _First1;
    }

    /// <summary>
    /// source is dereferenced, so sn receives its value rather than the pointer.
    /// </summary>
    internal unsafe static void ConstructCreator(bz* _Obj, cw* source, FilterCreationDll* dll)
    {
        sn(_Obj, *source, dll);
    }

    internal static unsafe void CopyDouble(double* _Obj, double* source)
    {
        *_Obj = *source;
    }

    /// <summary>
    /// Used when cleanup after a failed load throws in turn; the thrown exception carries both the
    /// original failure and the new one.
    /// </summary>
    internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
    {
        throw new ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    /// <summary>
    /// Throws a ModuleLoadException with the given text and no inner exception.
    /// </summary>
    internal static void ThrowModuleLoadException(string errorMessage)
    {
        throw new ModuleLoadException(errorMessage);
    }

    /// <summary>
    /// Throws with the given text and keeps innerException as the cause.
    /// </summary>
    internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
    {
        throw new ModuleLoadException(errorMessage, innerException);
    }

    /// <summary>
    /// Adds handler to the ModuleUninitializer list; InitializeUninitializer registers DomainUnload
    /// through here.
    /// </summary>
    internal static void RegisterUnloadHandler(EventHandler handler)
    {
        ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    /// <summary>
    /// Returns false when __scrt_native_dllmain_reason is 0 or 1 and true for every other value.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool __scrt_is_safe_for_managed_code()
    {
        switch (__scrt_native_dllmain_reason)
        {
            default:
                return true;
            case 0:
            case 1:
                return false;
        }
    }

    /// <summary>
    /// Ignores cookie and always returns 0; the GC.KeepAlive call is given a boxed constant, not an
    /// argument.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static int KeepAliveCallback(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    /// <summary>
    /// True when sv() holds while lw is false, or when sw() holds while mc is false and the native
    /// start-up state is 0; in every other case it is false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    [SecuritySafeCritical]
    internal static bool IsStartupStateValid()
    {
        if ((sv() && !lw) || (sw() && !mc && (int)__scrt_current_native_startup_state == 0))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Reports lu as it stands; this method does not change it.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsInitializedFlagSet()
    {
        return lu;
    }

    /// <summary>
    /// This method and the six after it each clear one start-up field to zero; none of them takes
    /// the lock or uses Interlocked.
    /// </summary>
    internal static void ResetModuleInitialized()
    {
        moduleInitialized = 0;
    }

    internal static void ResetUnloadStarted()
    {
        unloadStarted = 0;
    }

    internal static void ResetStartupFlag()
    {
        startupFlag = false;
    }

    internal static void ResetProcessProgress()
    {
        processProgress = (CrtImplementationDetails.Progress)0;
    }

    internal static void ResetInitializationProgress()
    {
        initializationProgress = (CrtImplementationDetails.Progress)0;
    }

    internal static void ResetNativeProgress()
    {
        nativeProgress = (CrtImplementationDetails.Progress)0;
    }

    internal static void ResetDomainProgress()
    {
        domainProgress = (CrtImplementationDetails.Progress)0;
    }

    /// <summary>
    /// Puts this stage's failure text in the language-support slot before calling sz, so a failure
    /// inside sz is reported with this message.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static void InitializeDefaultDomain(CrtImplementationDetails.LanguageSupport* languageSupport)
    {
        SetHandleString((br*)languageSupport, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        sz();
    }

    /// <summary>
    /// Stores this stage's failure text first, then registers DomainUnload, so a failed
    /// registration is reported with that text.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void InitializeUninitializer(CrtImplementationDetails.LanguageSupport* languageSupport)
    {
        SetHandleString((br*)languageSupport, "The C++ module failed to load during registration for the unload events.\n");
        RegisterUnloadHandler(new EventHandler(DomainUnload));
    }

    /// <summary>
    /// Runs _app_exit_callback; DomainUnload and Cleanup both call this before deciding whether to
    /// run tq.
    /// </summary>
    [SecurityCritical]
    internal static void RunAppExitCallbacks()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// Runs _exit_callback and clears lw and mc. Only when lz is set does it also call _cexit,
    /// reset the native start-up state to 0 and clear lz. Always returns 0; cookie is not read.
    /// </summary>
    [SecurityCritical]
    internal unsafe static int UninitializeNative(void* cookie)
    {
        _exit_callback();
        lw = false;
        // The check on lz keeps _cexit from running twice, because lz is cleared right after the
        // call.
        if (lz)
        {
            _cexit();
            __scrt_current_native_startup_state = (__scrt_native_startup_state)0;
            lz = false;
        }
        mc = false;
        return 0;
    }

    /// <summary>
    /// Runs once per module: the work is skipped unless the module is initialized, and
    /// Interlocked.Exchange lets only the first caller through. It decrements lx, runs the app exit
    /// callbacks, and calls tq only if that decrement reached zero.
    /// </summary>
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [PrePrepareMethod]
    internal static void DomainUnload(object sender, EventArgs args)
    {
        // Exchange returns the old value, so a second unload event sees 1 and does nothing.
        if (moduleInitialized != 0 && Interlocked.Exchange(ref unloadStarted, 1) == 0)
        {
            // The decrement result is taken before the callbacks run, so tq depends on the count
            // at that moment and not on anything the callbacks change.
            bool flag = Interlocked.Decrement(ref lx) == 0;
            RunAppExitCallbacks();
            if (flag)
            {
                tq();
            }
        }
    }

    /// <summary>
    /// Undoes the increment of lx made by InitializeLanguageSupport after a failed load: decrements
    /// lx, runs the app exit callbacks, and calls tq when the count reaches zero. Any exception
    /// during this is rethrown with the original failure attached.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void Cleanup(CrtImplementationDetails.LanguageSupport* languageSupport, Exception innerException)
    {
        try
        {
            // Same order as DomainUnload: decrement first, then callbacks, then tq only for the
            // last reference.
            bool flag = Interlocked.Decrement(ref lx) == 0;
            RunAppExitCallbacks();
            if (flag)
            {
                tq();
            }
        }
        catch (Exception nestedException)
        {
            // A nested failure keeps both exceptions, so the original cause is not lost.
            ThrowNestedModuleLoadException(innerException, nestedException);
        }
        catch
        {
            // Catches thrown objects that are not Exception instances; no nested exception is
            // available, so null is passed.
            ThrowNestedModuleLoadException(innerException, null);
        }
    }

    /// <summary>
    /// Allocates the empty GCHandle that the Set and Get string helpers use; this must run before
    /// any SetHandleString on the same storage.
    /// </summary>
    [SecurityCritical]
    internal unsafe static CrtImplementationDetails.LanguageSupport* ConstructLanguageSupport(CrtImplementationDetails.LanguageSupport* languageSupport)
    {
        AllocateStringHandle((br*)languageSupport);
        return languageSupport;
    }

    /// <summary>
    /// Frees the message handle created by ConstructLanguageSupport and zeroes the slot.
    /// </summary>
    [SecurityCritical]
    internal unsafe static void DestroyLanguageSupport(CrtImplementationDetails.LanguageSupport* languageSupport)
    {
        FreeStringHandle((br*)languageSupport);
    }

    /// <summary>
    /// Stores a default failure message, increments lx, then calls tn. If anything throws, lx is
    /// rolled back through Cleanup, but only when the increment really happened, and a
    /// ModuleLoadException is thrown with whatever message the slot then holds.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void InitializeLanguageSupport(CrtImplementationDetails.LanguageSupport* languageSupport)
    {
        bool flag = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            // Later steps such as InitializeDefaultDomain overwrite this text, so the message
            // reported on failure names the last stage that set one.
            SetHandleString((br*)languageSupport, "The C++ module failed to load.\n");
            // The increment and the flag are set in a finally block of a constrained region, so
            // they happen together or not at all; Cleanup is therefore never asked to decrement a
            // count that was never raised.
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref lx);
                flag = true;
            }
            // Work that can fail runs only after the counter is raised, so any failure here leads
            // to Cleanup.
            tn(languageSupport);
        }
        catch (Exception innerException)
        {
            // Without this check a failure before the increment would still decrement lx and could
            // run tq by mistake.
            if (flag)
            {
                Cleanup(languageSupport, innerException);
            }
            // The message is read back from the handle, so it reflects the stage that failed
            // rather than the default text.
            ThrowModuleLoadException(GetHandleString((br*)languageSupport), innerException);
        }
        catch
        {
            // Handles thrown objects that are not Exception instances; no inner exception is
            // attached to the error.
            if (flag)
            {
                Cleanup(languageSupport, null);
            }
            ThrowModuleLoadException(GetHandleString((br*)languageSupport), null);
        }
    }

    /// <summary>
    /// Reuses the handle already in the slot and replaces its target. The slot must hold a live
    /// handle from AllocateStringHandle; 0 or a freed handle makes the conversion or the assignment
    /// throw. Returns slot for chaining.
    /// </summary>
    [DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal unsafe static br* SetHandleString(br* slot, string message)
    {
        nint t = new IntPtr(*(long*)slot);
        GCHandle handle = (GCHandle)t;
        handle.Target = message;
        return slot;
    }

    /// <summary>
    /// Allocates a normal GCHandle with a null target and writes it into the slot as a 64-bit
    /// integer; SetHandleString fills in the message later.
    /// </summary>
    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal unsafe static br* AllocateStringHandle(br* slot)
    {
        IntPtr value = (IntPtr)GCHandle.Alloc(null);
        *(long*)slot = (long)value.ToPointer();
        return slot;
    }

    /// <summary>
    /// Returns the GCHandle structure itself, boxed as a ValueType, not the object it refers to;
    /// null when no handle is stored.
    /// </summary>
    [DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal unsafe static ValueType GetLockObject()
    {
        if (lockHandle != null)
        {
            nint pointer = new IntPtr(lockHandle);
            // FromIntPtr rebuilds the handle from the stored pointer value; the handle is neither
            // freed nor changed here.
            return (ValueType)GCHandle.FromIntPtr(pointer);
        }
        return null;
    }

    /// <summary>
    /// Clears lockHandle first and then passes the new object to ua.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void SetLockObject(object value)
    {
        lockHandle = null;
        ua(value);
    }

    /// <summary>
    /// Asks ub rather than reading lockHandle, and reports whether it returns something other than
    /// null.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasLockObject()
    {
        return ub() != null;
    }

    /// <summary>
    /// Creates the lock object on first use and counts references. Example: two calls from a fresh
    /// state create one object and leave lockCount at 2.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void AddLockReference()
    {
        // The count is reset only together with a new object, so a surviving count is never added
        // to a new lock.
        if (!HasLockObject())
        {
            SetLockObject(new object());
            lockCount = 0;
        }
        // The increment is a plain one, not Interlocked.
        lockCount++;
    }

    /// <summary>
    /// Decrements the count and calls uc when it reaches exactly 0. A release with no matching add
    /// drives the count below zero, and then uc is not reached.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ReleaseLockReference()
    {
        lockCount--;
        if (lockCount == 0)
        {
            uc();
        }
    }

    /// <summary>
    /// Adds a reference and reports whether a lock object now exists. Every call adds a reference
    /// even when it returns false, so it should be paired with ReleaseLock.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool AcquireLock()
    {
        AddLockReference();
        return HasLockObject();
    }

    /// <summary>
    /// Drops one reference; when the last one goes, ReleaseLockReference calls uc.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ReleaseLock()
    {
        ReleaseLockReference();
    }

    /// <summary>
    /// Under the lock, allocates a 256-byte exit list, stores its start encoded, sets end equal to
    /// start so the list is empty, and records a capacity of 32. Returns 1 on success and 0 if the
    /// lock could not be taken; the lock reference is not released here.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static int _initatexit_m()
    {
        int result = 0;
        if (AcquireLock())
        {
            // 256 bytes give 32 entries of eight bytes each, which matches the size of 32 set
            // below.
            IntPtr buffer = Marshal.AllocHGlobal(256);
            // The stored value is the encoded pointer, so the end pointer copied from it is
            // encoded too.
            __onexitbegin_m = (delegate*<void>*)EncodePointer(buffer.ToPointer());
            __onexitend_m = __onexitbegin_m;
            __exit_list_size = 32uL;
            result = 1;
        }
        // Stays 0 when AcquireLock fails, and in that case the list fields are left unchanged.
        return result;
    }

    /// <summary>
    /// Same set-up as _initatexit_m, but for the app-domain exit list: 256 bytes, begin and end
    /// equal, capacity 32.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static int _initatexit_app_domain()
    {
        if (AcquireLock())
        {
            IntPtr buffer = Marshal.AllocHGlobal(256);
            __onexitbegin_app_domain = (delegate*<void>*)EncodePointer(buffer.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32uL;
        }
        // Returns 1 even when AcquireLock fails and no list was allocated, so callers cannot tell
        // from the result whether it was set up.
        return 1;
    }

    /// <summary>
    /// Identifies this module through the ThisModule type, so method tokens are resolved against
    /// this module and no other.
    /// </summary>
    [DebuggerStepThrough]
    internal static ModuleHandle GetModuleHandle()
    {
        return typeof(CrtImplementationDetails.ThisModule).Module.ModuleHandle;
    }

    /// <summary>
    /// The incoming value is a method metadata token, not an address. It is cut to 32 bits,
    /// resolved in this module's handle, and the method's native entry point is returned as a
    /// callable pointer.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
    {
        // ResolveMethodHandle throws if the token does not name a method in this module.
        System.RuntimeMethodHandle runtimeMethodHandle = GetModuleHandle().ResolveMethodHandle((int)(nint)methodToken);
        return (delegate*<void*>)runtimeMethodHandle.GetFunctionPointer().ToPointer();
    }
}
