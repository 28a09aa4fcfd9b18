/*
 * Keeps a width and four unmanaged pointers supplied by the caller; the constructor stores each
 * pointer as given, copying none of the data behind it.
 */
using gbm;
using std;

namespace bin64
{
    public class IntensityConvertFunction
    {
        uint totalWidth;
        unsafe cj* min_values;
        unsafe cj* max_values;
        unsafe GPixelRect* pixels;
        unsafe cj* elevations;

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
