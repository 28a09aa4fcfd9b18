using System;
using GeodeWPF.Model;

namespace GeodeWPF.WFS
{
    /// <summary>
    /// What a WFS feature type needs of the server it belongs to.
    /// </summary>
    public interface IWFSMapLayerOwner
    {
        Uri GetFeatureURI { get; }

        MMRVersion WFSVersion { get; }

        RemoteServerInfo RemoteServerInfo { get; }

        bool IsFavoriteFeature(WFSMapLayer layer);

        void UpdateFavorites(WFSMapLayer layer);
    }
}
