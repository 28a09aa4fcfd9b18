/*
 * 32-byte native layout holding m_p. Copy hands both pointers to Module1.abw and does nothing when
 * the first pointer is null.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace std
{
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    [UnsafeValueType]
    [NativeCppClass]
    internal struct intrusive_ptr
    {
        [SpecialName]
        public static unsafe void Copy(intrusive_ptr* A_0, intrusive_ptr* A_1)
        {
            if (A_0 != null)
            {
                Module1.abw(A_0, A_1);
            }
        }

        private long m_p;
    }
}
