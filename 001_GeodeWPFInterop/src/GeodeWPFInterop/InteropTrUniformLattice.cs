using gsio;
using System;
using System.Runtime.ExceptionServices;

namespace GeodeWPFInterop
{
    /// <summary>
    /// a geode TrUniformLattice owned by a C# program
    /// allows for non-UI heavy interactions with GSIO
    /// maintains a pointer to the native class acting as a C# pImpl
    /// </summary>
    public partial class InteropTrUniformLattice : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// disposes of the memory held by the native loader, not the values that the lattice loaded into memory
        /// </summary>
        /// <param name="disposing"></param>
		[HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeManaged();
            }
            else
            {
                DisposeUnmanaged();
            }
        }//end protected virtual void Dispose( bool disposing )

        /// <summary>
        /// Native pImpl pointer; this object must stay alive while native code uses it.
        /// </summary>
        unsafe private TrUniformLattice* nativeLattice;

        string datafile;
    }//end public class InteropTrUniformLattice : IDisposable 
}
