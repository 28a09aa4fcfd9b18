/*
 * Helpers for marshaling managed strings to native buffers whose lifetime is tied to a context.
 * WideCharContextNode copies a string into unmanaged memory and hands out its pointer, and
 * CharContextNode passes its _ptr to Module1.vc on dispose. marshal_context keeps such nodes in
 * _clean_up_list and disposes each of them when the context itself is disposed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace msclr.interop
{
    internal class context_node_base
    {
        public context_node_base()
        {

        }

        public static bool _Needs_Context = true;
    }

    internal class CharContextNode : context_node_base, IDisposable
    {
        private unsafe void DisposeManaged()
        {
            Module1.vc(_ptr);
            GC.KeepAlive(this);
        }

        private unsafe void DisposeUnmanaged()
        {
            Module1.vc(_ptr);
            GC.KeepAlive(this);
        }

		[HandleProcessCorruptedStateExceptions]
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Module1.vc(_ptr);
                GC.KeepAlive(this);
            }
            else
            {
                DisposeUnmanaged();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        private unsafe sbyte* _ptr;
    }

    internal class WideCharContextNode : context_node_base, IDisposable
    {
        /// <summary>
        /// Copies the string as null-terminated UTF-16 into unmanaged memory and writes its address
        /// through _to_object; that pointer stays valid until this node is disposed. A null string
        /// gives a null pointer and nothing to free.
        /// </summary>
        public unsafe WideCharContextNode(char** _to_object, string _from_object)
        {
            _ip = Marshal.StringToHGlobalUni(_from_object);
            *_to_object = (char*)_ip.ToPointer();
            GC.KeepAlive(this);
        }

        private void DisposeManaged()
        {
            FreeBuffer();
        }

        private void FreeBuffer()
        {
            // A zero handle means no buffer was allocated, so there is nothing to release.
            if (_ip != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_ip);
            }

            GC.KeepAlive(this);
        }

		[HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                FreeBuffer();
            }
            else
            {
                FreeBuffer();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        private IntPtr _ip;
    }

    internal class marshal_context : IDisposable
    {
        /// <summary>
        /// Nodes added here live until the context is disposed; entries that are not IDisposable
        /// stay in the list but are skipped at cleanup.
        /// </summary>
        internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

        public marshal_context()
        {

        }

        private void CleanUp()
        {
            // Disposes in list order, so the first node added is disposed first.
            foreach (object item in _clean_up_list)
            {
                IDisposable disposable = item as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }

            GC.KeepAlive(this);
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Cleanup happens only on an explicit Dispose; with disposing false nothing is
            // released.
            if (disposing)
            {
                CleanUp();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
