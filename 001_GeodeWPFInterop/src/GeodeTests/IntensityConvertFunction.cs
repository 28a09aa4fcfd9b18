/*
 * Holds a row width and unmanaged pointers to min, max, elevation and pixel buffers, storing the
 * pointers as given without copying what they point to.
 */
using std;
using gbm;

namespace GeodeTests
{
	public class IntensityConvertFunction
	{
		uint totalWidth;
		unsafe cj* min_values, max_values;
		unsafe GPixelRect* pixels;
		unsafe cj* elevations;

		public unsafe IntensityConvertFunction(uint width, cj* minv, cj* maxv, GPixelRect* pxls, cj* e)
		{
            totalWidth = width;
            min_values = minv;
            max_values = maxv;
            pixels = pxls;

            this.elevations = e;
		}
	}
}
