/*
 * Gives a WCSMapLayer what it needs from its owner: the WCS version, the supported CRS and
 * interpolation names, scaling support, server info, the GetCoverage URL, and favorite tracking.
 */
using System;
using System.Collections.Generic;

namespace GeodeWPF.WCS
{
    public interface IWCSMapLayerOwner
    {
        bool IsFavoriteCoverage(WCSMapLayer layer);
        GeodeWPF.Model.MMRVersion WCSVersion { get; }
        ICollection<string> SupportedCRS { get; }
        ICollection<string> SupportedInterpolations { get; }
        bool CanScale { get; }
        GeodeWPF.Model.RemoteServerInfo RemoteServerInfo { get; }
        Uri ProcessedGetCoverageUrl { get; }
        void UpdateFavorites(WCSMapLayer layer);
    }
}
