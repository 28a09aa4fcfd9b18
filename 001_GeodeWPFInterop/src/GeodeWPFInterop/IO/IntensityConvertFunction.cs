using gbm;
using std;

namespace GeodeWPFInterop.IO
{
    /// <summary>
    /// The intensity convert function for a specific band. This stores a reference to the
    /// computed component min and max values for all bands.
    /// </summary>
    public class IntensityConvertFunction
    {
        /// <summary>
        /// Create the convert function
        /// </summary>
        public unsafe IntensityConvertFunction(uint width, cj* minv, cj* maxv, GPixelRect* pxls, cj* e)
        {
            totalWidth = width;
            min_values = minv;
            max_values = maxv;
            pixels = pxls;
            elevations = e;
        }

        uint totalWidth;
        unsafe cj* min_values;
        unsafe cj* max_values;
        unsafe GPixelRect* pixels;
        unsafe cj* elevations;
    }
}
