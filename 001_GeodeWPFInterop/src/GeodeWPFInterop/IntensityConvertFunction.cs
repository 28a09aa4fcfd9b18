/*
 * Holds a width and raw pointers to minimum, maximum, pixel and elevation buffers, all stored by
 * the constructor.
 */
using System;

namespace GeodeWPFInterop {
    public unsafe class IntensityConvertFunction {
        uint totalWidth;
        short* min_values;
        short* max_values;
        GPixelRect* pixels;
        short* elevations;

        /// <summary>
        /// Keeps the pointers as given, without copying the data they point to.
        /// </summary>
        public IntensityConvertFunction(UInt32 width, short* minv,  short* maxv, GPixelRect* pxls, short* e) {
            totalWidth = width;
            min_values = minv;
            max_values = maxv;
            pixels = pxls;
            elevations = e;
        }
    }
}
