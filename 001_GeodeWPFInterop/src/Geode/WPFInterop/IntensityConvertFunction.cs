/*
 * Bundles a total width with four unmanaged pointers; the constructor stores each one as given,
 * without copying its target or checking for null.
 */
using gbm;
using std;
using System;

namespace Geode.WPFInterop
{
    public unsafe class IntensityConvertFunction
    {
        #region Fields

        private UInt32 totalWidth;
        private cg* min_values;
        private cg* max_values;
        private GPixelRect* pixels;
        private cg* elevations;

        #endregion

        #region Constructors

        /// <summary>
        /// The caller keeps ownership of all the pointed-to memory and must keep it valid.
        /// </summary>
        public IntensityConvertFunction(UInt32 width, cg* minv, cg* maxv, GPixelRect* pxls, cg* e)
        {
            totalWidth = width;
            min_values = minv;
            max_values = maxv;
            pixels = pxls;
            elevations = e;
        }

        #endregion
    }
}
