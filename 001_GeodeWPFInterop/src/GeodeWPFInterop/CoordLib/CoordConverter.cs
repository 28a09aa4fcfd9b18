/*
 * Wraps a native coordinate system transformer behind IDisposable. Coordinate system setup runs on
 * a thread pool task started by InitializeGCSAsync. Create blocks on that task before it builds a
 * converter, so InitializeGCSAsync must be called first. Identity yields a converter with no
 * native transformer. Both dispose paths release the transformer when one is present and then
 * clear the field, so a second Dispose finds null and does nothing.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace GeodeWPFInterop.CoordLib
{
    public partial class CoordConverter : IDisposable
    {
        static CoordConverter()
        {
        }

        public static CoordConverter Create(string srcCRS, string dstCRS, [MarshalAs(UnmanagedType.U1)] bool strict = false)
        {
            // Once the task has finished, this returns at once; if initialization threw, Wait
            // rethrows the error wrapped in an AggregateException.
            initTask.Wait();
            return new CoordConverter(srcCRS, dstCRS, strict);
        }

        public static Task InitializeGCSAsync()
        {
            // Each call starts a new run and replaces the stored task that Create waits on.
            initTask = Task.Factory.StartNew(Module1.InitializeCoordinateSystems, CancellationToken.None,
                TaskCreationOptions.None, TaskScheduler.Default);
            return initTask;
        }

        public static CoordConverter Identity
        {
            // Each read returns a new instance whose transformer is left null.
            get { return new CoordConverter(); }
        }

        private unsafe CoordConverter()
        {
            transformer = null;
        }

        private unsafe void DisposeManaged()
        {
            global::CoordLib.CoordinateSystemTransformer* value = transformer;
            if (value != null)
            {
                Module1.ur(value);
                Module1.delete(value, 144ul);
            }

            transformer = null;
        }

        private unsafe void DisposeUnmanaged()
        {
            global::CoordLib.CoordinateSystemTransformer* value = transformer;
            if (value != null)
            {
                Module1.ur(value);
                Module1.delete(value, 144ul);
            }

            transformer = null;
        }

		[HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                DisposeManaged();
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

        private static Task initTask;

        private unsafe global::CoordLib.CoordinateSystemTransformer* transformer;
    }
}
