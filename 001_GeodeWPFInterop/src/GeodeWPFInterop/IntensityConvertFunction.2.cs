/*
 * Keeps a width and four unmanaged pointers handed in by the caller, storing them as fields
 * without checking them or copying the data they point to.
 */
using GeodeWPFInterop;
using gbm;

namespace GeodeWPFInterop
{
    public unsafe class IntensityConvertFunction
    {
        private uint totalWidth;
        private sbyte* min_values;
        private sbyte* max_values;
        private GPixelRect* pixels;
        private sbyte* elevations;

        /// <summary>
        /// The caller owns the pointed-to memory and must keep it valid for as long as these fields
        /// are read.
        /// </summary>
        public unsafe IntensityConvertFunction(uint width, sbyte* minv, sbyte* maxv, GPixelRect* pxls, sbyte* e)
        {
            this.totalWidth = width;
            this.min_values = minv;
            this.max_values = maxv;
            this.pixels = pxls;
            this.elevations = e;
        }
    }
}
