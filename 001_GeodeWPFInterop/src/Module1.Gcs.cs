using System.Collections.Generic;
using ProjNet.CoordinateSystems;

internal partial class Module1
{
    /// <summary>
    /// The coordinate systems CoordConverter knows, keyed by the names NormalizeCrs gives. Set
    /// once by InitializeCoordinateSystems; null until InitializeGCSAsync has run it.
    /// </summary>
    internal static Dictionary<string, CoordinateSystem> coordinateSystems;

    /// <summary>
    /// Sets up the coordinate-system table: geographic WGS 84, Web Mercator under its aliases,
    /// and the WGS 84 UTM zones north (EPSG:326xx) and south (EPSG:327xx).
    /// </summary>
    internal static void InitializeCoordinateSystems()
    {
        var systems = new Dictionary<string, CoordinateSystem>
        {
            ["EPSG:4326"] = GeographicCoordinateSystem.WGS84,
            ["CRS:84"] = GeographicCoordinateSystem.WGS84,
        };
        foreach (string code in new[] { "3857", "900913", "3785", "102100", "102113" })
        {
            systems["EPSG:" + code] = ProjectedCoordinateSystem.WebMercator;
        }
        for (int zone = 1; zone <= 60; zone++)
        {
            systems["EPSG:" + (32600 + zone)] = ProjectedCoordinateSystem.WGS84_UTM(zone, true);
            systems["EPSG:" + (32700 + zone)] = ProjectedCoordinateSystem.WGS84_UTM(zone, false);
        }
        coordinateSystems = systems;
    }

    /// <summary>
    /// Looks a CRS up in any of the spellings NormalizeCrs handles; null when it is not known.
    /// </summary>
    internal static CoordinateSystem FindCoordinateSystem(string crs)
    {
        return crs != null && coordinateSystems.TryGetValue(NormalizeCrs(crs), out CoordinateSystem cs) ? cs : null;
    }
}
