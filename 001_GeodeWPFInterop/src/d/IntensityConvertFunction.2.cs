/*
 * Keeps a total width and raw pointers to minimum, maximum, elevation and pixel-rectangle buffers;
 * the constructor only stores them and does no work.
 */
using gbm;
using std;

namespace d
{
    public class IntensityConvertFunction
    {
        private unsafe bz* min_values;
        private unsafe bz* max_values;
        private unsafe GPixelRect* pixels;
        private unsafe bz* elevations;

        private uint totalWidth;

        /// <summary>
        /// Only the pointers are kept, not the data, so the buffers must stay alive and unmoved
        /// while this object uses them.
        /// </summary>
        public unsafe IntensityConvertFunction
        (
            uint width,
            bz* minv, 
            bz* maxv, 
            GPixelRect* pxls, 
            bz* e)
        {
            totalWidth = width;
            min_values = minv;
            max_values = maxv;
            pixels = pxls;
            elevations = e;

        }
    }
}
