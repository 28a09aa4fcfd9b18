using System;

namespace GeodeWPF.Utils
{
    public static class DoubleExtensions
    {
        /// <summary>The value kept within [min, max].</summary>
        public static double Clamp(this double value, double min, double max)
        {
            return Math.Max(min, Math.Min(max, value));
        }
    }
}
