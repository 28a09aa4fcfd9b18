/*
 * Represents one WFS feature type as a map layer. The layer keeps its own WFSFeature copy, built
 * either from persisted parameters or from a parsed feature, and GetPersistentParameters writes
 * those values back under the same keys. Server-dependent values, such as the GetFeature URI, WFS
 * version, server info and favorite status, are delegated to the owner, which may be null.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Collections.Generic;
using System.Globalization;

using GeodeWPF.Model;
using GeodeWPF.Utils;
using GeodeWPF.WebUtils;

namespace GeodeWPF.WFS {
   [Serializable]
   public class WFSFeature : MapDataSetInfo {

      public WFSFeature() { }

   }

   [Serializable]
   public class WFSMapLayer : WFSMapContainer {

      /// <summary>
      /// Every use goes through ?., so a layer without an owner reports null server values and is
      /// never a favorite.
      /// </summary>
      private readonly IWFSMapLayerOwner owner;

      /// <summary>
      /// Chosen by CRSUtils.GetPreferredCRS from the feature's DataSRS in UpdateProperties, or
      /// restored from the CRS key.
      /// </summary>
      private string crs = null;

      private readonly WFSFeature feature = new WFSFeature();

      #region Persistent state

      private const string NAME_KEY = "WFSIdentifier";
      private const string FEATURETITLE_KEY = "WFSFeatureTitle";
      private const string LATLONBOUNDS_KEY = "WFSLatLonBounds";
      private const string CRSBOUNDS_KEY = "WFSCRSBounds";
      private const string CRS_KEY = "WFSCRS";
      private const string SUPPORTEDSRS_KEY = "WFSFeatureSRS";

      #endregion

      #region Constructors

      /// <summary>
      /// Restores the feature from persisted parameters. CRS bounds are added only when present,
      /// and the title defaults to empty.
      /// </summary>
      public WFSMapLayer(PersistentMapContainer pmc, IWFSMapLayerOwner owner) :
         base(pmc) {
         this.owner = owner;
         this.feature.ID = pmc.GetParameterValue<string>(NAME_KEY);
         this.feature.Title = pmc.GetParameterValue(FEATURETITLE_KEY, string.Empty);
         this.crs = pmc.GetParameterValue<string>(CRS_KEY);
         this.feature.GeoBounds = pmc.GetLatLonBounds(LATLONBOUNDS_KEY);
         this.feature.CRSBounds.AddIfNotNull(pmc.GetCRSBounds(CRSBOUNDS_KEY));
         this.feature.DataSRS = pmc.GetParameterCollection<string>(SUPPORTEDSRS_KEY);
      }

      public WFSMapLayer(WFSFeature feature, IWFSMapLayerOwner owner) :
            base(feature.Title) {
         this.owner = owner;
         this.UpdateProperties(feature);
      }

      #endregion

      #region Structural overrides

      /// <summary>
      /// Writes the same keys that the persistence constructor reads. Each supported SRS becomes
      /// its own parameter under the repeated SUPPORTEDSRS key.
      /// </summary>
      protected override ICollection<PersistentMapParam> GetPersistentParameters() {
         var list = new List<PersistentMapParam>();
         list.AddParam(NAME_KEY, this.feature.ID);
         list.AddParam(FEATURETITLE_KEY, this.feature.Title);
         list.AddParam(CRS_KEY, this.CRS);
         list.AddOptionalParam(LATLONBOUNDS_KEY, this.feature.GeoBounds?.ToString(CultureInfo.InvariantCulture));

         // Only the CRS bounds matching the layer's current CRS are saved, and SingleOrDefault
         // throws if more than one entry has that CRS.
         var crsBounds = this.feature.CRSBounds.SingleOrDefault(b => b?.CRS == this.crs);
         list.AddOptionalParam(CRSBOUNDS_KEY, crsBounds?.ToString(CultureInfo.InvariantCulture));

         list.AddRange(this.feature.DataSRS.Select(srs => new PersistentMapParam(SUPPORTEDSRS_KEY, srs)));

         return list;
      }

      public override MapContainerType ContainerType => MapContainerType.MAP_LAYER;

      public override MapDataType DataType => MapDataType.VECTOR;

      #endregion

      #region Package

      public string ID => this.feature.ID;

      /// <summary>
      /// This is the base URL for updated the layer's data from the server.  If this is missing,
      /// the layer is static--nothing can be updated from the server.
      /// </summary>
      public Uri GetFeatureURI => this.owner?.GetFeatureURI;

      /// <summary>
      /// Specifies the WFS version required to request data from the data source.
      /// </summary>
      public MMRVersion WFSVersion => this.owner?.WFSVersion;

      #endregion

      #region IMapLayer

      public override RemoteServerInfo RemoteServerInfo => this.owner?.RemoteServerInfo;

      public override string CRS => this.crs;

      public override Size FixedSize => new Size(-1, -1);

      public override LatLonBounds GeoBounds => this.feature.GeoBounds;

      #endregion

      #region IMapContainer

      public override bool IsFavorite {
         set {
            // The owner is updated before the change notification is raised.
            this.favorite = value;
            this.owner?.UpdateFavorites(this);
            this.OnPropertyChanged("IsFavorite");
         }
         get {
            return base.IsFavorite;
         }
      }

      #endregion

      #region Misc

      /// <summary>
      /// Walks up the Parent links to the nearest SERVER container and returns null if none is
      /// found.
      /// </summary>
      public MapContainer GetServer() {
         var server = this.Parent;
         while (server != null && server.ContainerType != MapContainerType.SERVER) {
            server = server.Parent;
         }
         return server;
      }

      /// <summary>
      /// The feature is copied first so that the preferred CRS is chosen from the new DataSRS. The
      /// favorite flag is then refreshed from the owner.
      /// </summary>
      public void UpdateProperties(WFSFeature feature) {
         this.feature.Assign(feature);
         this.crs = CRSUtils.GetPreferredCRS(this.feature.DataSRS, null);
         this.favorite = this.owner?.IsFavoriteFeature(this) ?? false;
      }

      #endregion

   }

}
