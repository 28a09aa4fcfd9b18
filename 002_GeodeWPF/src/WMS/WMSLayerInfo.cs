using System;
using System.Collections.Generic;
using GeodeWPF.Model;

namespace GeodeWPF.WMS
{
    /// <summary>
    /// One Layer element of a WMS capabilities document, with its nested layers.
    /// </summary>
    public class WMSLayerInfo : MapDataSetInfo
    {
        public WMSLayerInfo()
        {
        }

        /// <summary>
        /// A nested layer starts with what it inherits from its parent (WMS 1.3.0, table 7):
        /// CRSs, bounds, styles, dimensions, scale ranges and the layer attributes. Name, title,
        /// abstract, keywords and sublayers are its own.
        /// </summary>
        public WMSLayerInfo(WMSLayerInfo parent)
        {
            DataSRS = new List<string>(parent.DataSRS);
            GeoBounds = parent.GeoBounds;
            CRSBounds = new List<MapCRSBounds>(parent.CRSBounds);
            Styles = new List<MapStyleInfo>(parent.Styles);
            Parameters = new List<MapParameterInfo>(parent.Parameters);
            MinScaleDenominator = parent.MinScaleDenominator;
            MaxScaleDenominator = parent.MaxScaleDenominator;
            MinScaleHint = parent.MinScaleHint;
            MaxScaleHint = parent.MaxScaleHint;
            Queryable = parent.Queryable;
            Cascaded = parent.Cascaded;
            Opaque = parent.Opaque;
            NoSubsets = parent.NoSubsets;
            FixedWidth = parent.FixedWidth;
            FixedHeight = parent.FixedHeight;
        }

        public bool Queryable { get; set; }

        public uint Cascaded { get; set; }

        public bool Opaque { get; set; }

        public bool NoSubsets { get; set; }

        public uint FixedWidth { get; set; }

        public uint FixedHeight { get; set; }

        public double MinScaleDenominator { get; set; } = double.NaN;

        public double MaxScaleDenominator { get; set; } = double.NaN;

        public double MinScaleHint { get; set; } = double.NaN;

        public double MaxScaleHint { get; set; } = double.NaN;

        public ICollection<MapParameterInfo> Parameters { get; } = new List<MapParameterInfo>();

        public ICollection<MapStyleInfo> Styles { get; } = new List<MapStyleInfo>();

        public ICollection<WMSLayerInfo> Layers { get; } = new List<WMSLayerInfo>();
    }

    /// <summary>
    /// A layer named in a GetMap request, with the style and dimension values chosen for it.
    /// </summary>
    internal class WMSGetMapLayerInfo
    {
        public WMSGetMapLayerInfo(string layerName, string styleName, IDictionary<string, string> parameters)
        {
            LayerName = layerName;
            StyleName = styleName;
            Parameters = parameters;
        }

        public string LayerName { get; }

        public string StyleName { get; }

        public IDictionary<string, string> Parameters { get; }
    }

    /// <summary>
    /// What a WMS layer needs of the server it belongs to.
    /// </summary>
    public interface IWMSMapLayerOwner
    {
        RemoteServerInfo RemoteServerInfo { get; }

        System.Drawing.Size MaxImageRequestSize { get; }

        bool IsFavoriteLayer(WMSMapLayer layer);

        void UpdateFavorites(WMSMapLayer layer);
    }

    [Serializable]
    public abstract class WMSMapContainer : MapContainer
    {
        protected WMSMapContainer(string title) : base(title) { }

        protected WMSMapContainer(PersistentMapContainer pmc) : base(pmc) { }
    }
}
