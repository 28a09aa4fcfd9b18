/*
 * Routes each map operation to the protocol-specific IMapService registered for a remote protocol,
 * and rebuilds saved map containers from their persisted form. CreateMapContainer recurses through
 * local categories and asks the protocol's service to build each server. It then runs the
 * export-mode filter, which can replace the server with an UnsupportedMapContainer carrying the
 * reason. The service table is filled once in the static constructor and only read afterwards, and
 * every dispatch goes through GetService, so an unregistered protocol surfaces as an
 * ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Media.Imaging;

using GeodeWPF.Common;
using GeodeWPF.Google;
using GeodeWPF.OSM;
using GeodeWPF.Model;
using GeodeWPF.Utils;
using GeodeWPF.WCS;
using GeodeWPF.WFS;
using GeodeWPF.WMS;
using GeodeWPF;
using GeodeWPFInterop;

// Proxy pattern.  Present a single interface to the rest of the system that delegates work to the service associated with a particular protocol.

namespace GeodeWPF
{
  internal static class MapServiceProxy
  {
    /// <summary>
    /// Keyed by protocol, with no entry for LOCAL, so passing LOCAL to any dispatch method throws.
    /// </summary>
    private static readonly Dictionary<RemoteProtocol, IMapService> services;

    static MapServiceProxy()
    {
      services = new Dictionary<RemoteProtocol, IMapService>();
      services[RemoteProtocol.WCS] = new WCSMapService();
      services[RemoteProtocol.WFS] = new WFSMapService();
      services[RemoteProtocol.WMS] = new WMSMapService();
      services[RemoteProtocol.OSM] = new OSMMapService();
      // XYZ gets its own OSMMapService instance rather than sharing the object registered for OSM.
      services[RemoteProtocol.XYZ] = new OSMMapService(); //XYZ Tile points to same
      services[RemoteProtocol.GoogleMapTiles] = new MapTilesMapService();
    }

    /// <summary>
    /// Returns the live table rather than a copy, so a caller writing through this IDictionary
    /// changes dispatch for every later call.
    /// </summary>
    public static IDictionary<RemoteProtocol, IMapService> Services
    {
      get
      {
        return services;
      }
    }

    /// <summary>
    /// Only two saved shapes are accepted: a category whose protocol string is LOCAL, and a server.
    /// Anything else, including a category with a remote protocol, reaches the ApplicationException
    /// at the bottom.
    /// </summary>
    public static MapContainer CreateMapContainer(PersistentMapContainer pmc)
    {
      if (pmc.ContainerType == MapContainerType.CATEGORY && pmc.Protocol == RemoteProtocol.LOCAL.ToString())
      {
        MapContainer cat = new LocalMapCategory(pmc);
        // Children are rebuilt depth first, so each nested category or server is fully built
        // before it is attached to its parent.
        foreach (PersistentMapContainer child in pmc.Children)
        {
          MapContainer newchild = CreateMapContainer(child);
          cat.AddChild(newchild);
        }
        return cat;
      }
      else if (pmc.ContainerType == MapContainerType.SERVER)
      {
        RemoteProtocol protocol;
        // The saved protocol is a string, and this TryParse overload is case-sensitive, so a name
        // differing only in case is treated as unknown.
        if (Enum.TryParse(pmc.Protocol, out protocol))
        {
          MapContainer container = GetService(protocol).CreateServer(pmc);
          UnsupportedMapContainerReason reason;
          // A server that fails the filter is replaced rather than dropped, so it still appears
          // with its reason attached.
          return PassesExportModeFilter(pmc, protocol, container, out reason) ? container : new UnsupportedMapContainer(pmc, reason);
        }
        else
        {
          GLog.LogWarning("UnsupportedMapContainer due to unknown RemoteProtocol '" + pmc.Protocol + "' for PersistentMapContainer '" + pmc.Title + "'");
          return new UnsupportedMapContainer(pmc, UnsupportedMapContainerReason.UnknownRemoteProtocol);
        }
      }

      throw new ApplicationException("Unable to create map container " + pmc.Title + " from saved data.");
    }

    /// <summary>
    /// Each download method reads the protocol from the map's server and forwards all arguments
    /// unchanged, including the cancellation token and progress sink.
    /// </summary>
    public static BitmapSource DownloadFixedImage(MapInfo map, CancellationToken cancelToken, IProgress<Tuple<double, string>> progress)
    {
      return GetService(map.Map.Protocol).DownloadFixedImage(map, cancelToken, progress);
    }

    public static InteropCachedBitmap DownloadImage(MapInfo map, LatLonBounds downloadArea, Size downloadSize, CancellationToken cancelToken, IProgress<Tuple<double, string>> progress)
    {
      return GetService(map.Map.Protocol).DownloadImage(map, downloadArea, downloadSize, cancelToken, progress);
    }

    public static BitmapSource DownloadLegendImage(MapInfo map, MapLegendInfo legend, CancellationToken cancellationToken, IProgress<Tuple<double, string>> progress)
    {
      return GetService(map.Map.Protocol).DownloadLegendImage(map, legend, cancellationToken, progress);
    }

    public static GeodeLattice DownloadDEM(MapInfo map, LatLonBounds downloadArea, Size? downloadSize, CancellationToken cancelToken, IProgress<Tuple<double, string>> progress)
    {
      return GetService(map.Map.Protocol).DownloadDEM(map, downloadArea, downloadSize, cancelToken, progress);
    }

    public static GeodeVectorDrawing DownloadVector(MapInfo map, LatLonBounds downloadArea, CancellationToken cancelToken, IProgress<Tuple<double, string>> progress)
    {
      return GetService(map.Map.Protocol).DownloadVector(map, downloadArea, cancelToken, progress);
    }

    public static MapPreviewController GetPreviewController(MapInfo map, IMapPreviewer previewer)
    {
      return GetService(map.Map.Protocol).GetPreviewController(map, previewer);
    }

    public static string ValidateAndFixServerURI(RemoteProtocol protocol, string uri)
    {
      return GetService(protocol).ValidateAndFixServerURI(uri);
    }

    public static IList<ServerProperty> GetServerProperties(RemoteProtocol protocol, RemoteServerInfo rsi, IDictionary<string, object> parameters, CancellationToken cancelToken)
    {
      return GetService(protocol).GetServerProperties(rsi, parameters, cancelToken);
    }

    public static IList<string> GetSupportedProtocolVersions(RemoteProtocol protocol)
    {
      return GetService(protocol).GetSupportedProtocolVersions();
    }

    private static IMapService GetService(RemoteProtocol protocol)
    {
      IMapService service;
      if (!services.TryGetValue(protocol, out service))
      {
        throw new ArgumentException(string.Format("Remote protocol '{0}' does not have a registered map service provider.", protocol));
      }
      return service;
    }

    /// <summary>
    /// Fails open: if the inner check throws, the error is logged and the server passes with reason
    /// Unknown.
    /// </summary>
    private static bool PassesExportModeFilter(PersistentMapContainer pmc, RemoteProtocol remoteProtocol, MapContainer serverContainer, out UnsupportedMapContainerReason reason)
    {
      try
      {
        return PassesExportModeFilterInner(pmc, remoteProtocol, serverContainer, out reason);
      }
      catch (Exception e)
      {
        GLog.LogError(string.Format("Skipping export mode filter with a pass due to exception: {0}", e));
        reason = UnsupportedMapContainerReason.Unknown;
        return true;
      }
    }

    private static bool PassesExportModeFilterInner(PersistentMapContainer pmc, RemoteProtocol remoteProtocol, MapContainer serverContainer, out UnsupportedMapContainerReason reason)
    {
      var app = App.Current as App;
      reason = UnsupportedMapContainerReason.Unknown;
      // With no App instance, the filter switched off, or an export mode of ANY, the check is
      // skipped with a pass.
      if (app == null || !app.ExportModeFilterEnabled || app.ExportMode == ExportMode.ANY)
      {
        return true;
      }

      var exportMode = app.ExportMode;
      var supportedExportModes = new HashSet<ExportMode>();

      // The optional "modes" parameter is a comma-separated list of ExportMode names, each trimmed
      // and parsed ignoring case. Example: "img, foo" yields IMG, and "foo" is logged as unknown
      // and ignored.
      var modesOption = pmc.GetParameterValue("modes", "")?.Trim();
      if (!string.IsNullOrEmpty(modesOption))
      {
        var modes = modesOption.Split(',').Select(i => i.Trim().ToLowerInvariant());
        foreach (var e in modes)
        {
          ExportMode parsedMode;
          if (Enum.TryParse(e, ignoreCase: true, result: out parsedMode))
          {
            supportedExportModes.Add(parsedMode);
          }
          else
          {
            GLog.LogWarning($"Unknown configured mode option '{e}' for server '{serverContainer.PathName}'");
          }
        }
      }

      var availableSupportedTypes = new HashSet<MapDataType>();
      // A server with no data type of its own falls back to the types its protocol service reports
      // as implied.
      if (serverContainer.DataType == MapDataType.NONE)
      {
        availableSupportedTypes.AddRange(services[remoteProtocol].GetImpliedMapDataTypes());
      }
      else
      {
        availableSupportedTypes.Add(serverContainer.DataType);
      }

      // IMAGE implies IMG, and DEM implies DEM. Any other data type adds nothing, so such a
      // server passes only through its "modes" setting.
      foreach (var t in availableSupportedTypes)
      {
        switch (t)
        {
          case MapDataType.IMAGE:
            supportedExportModes.Add(ExportMode.IMG);
            break;
          case MapDataType.DEM:
            supportedExportModes.Add(ExportMode.DEM);
            break;
          default:
            break;
        }
      }

      // ANY among the configured modes admits the server under every export mode. Example: no
      // modes, data type DEM and export mode IMG give the set {DEM}, so the check fails.
      var pass =
        supportedExportModes.Contains(ExportMode.ANY) ||
        supportedExportModes.Contains(exportMode);
      if (!pass)
      {
        // Only DEM mode yields NotDemExportMode. Every other failing mode is reported as
        // NotImgExportMode.
        reason = exportMode == ExportMode.DEM
          ? UnsupportedMapContainerReason.NotDemExportMode
          : UnsupportedMapContainerReason.NotImgExportMode;
      }

      return pass;
    }
  }
}
