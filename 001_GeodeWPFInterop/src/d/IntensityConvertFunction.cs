/*
 * Holds a width and four unmanaged pointers given by the caller. Only the pointers are stored, not
 * the data they address, so that memory must stay valid while this object is used.
 */
using std;
using gbm;

namespace d
{
    public class IntensityConvertFunction
    {
        uint totalWidth;
        unsafe cj* min_values;
        unsafe cj* max_values;
        unsafe GPixelRect* pixels;
        unsafe cj* elevations;
        /// <summary>
        /// No null or range checks are made, so null pointers are stored as given.
        /// </summary>
        public unsafe IntensityConvertFunction(uint width, cj* minv, cj* maxv, GPixelRect* pxls, cj* e)
        {
            totalWidth = width;
            min_values = minv;
            max_values = maxv;
            pixels = pxls;
            elevations = e;
        }
    }
}
