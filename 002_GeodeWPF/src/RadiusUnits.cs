/*
 * Radius units: miles or kilometers.
 */
namespace GeodeWPF
{
    public enum RadiusUnits
    {
        MILES,
        KILOMETERS
    }
}
