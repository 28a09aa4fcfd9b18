/*
 * Models a WCS server as the root container of its coverage layers and as the owner that those
 * layers ask for server-wide settings. It is built from a title and server info, or from persisted
 * parameters, which also rebuild one WCSMapLayer per stored child. GetPersistentParameters writes
 * the same keys back and repeats Favorite, OutputFormat and InterpolationMethod once per value.
 * LoadChildren fetches the capabilities, applies them to this server, then requests coverage
 * descriptions and merges them into the layers, adding new ones and dropping those that no longer
 * come back. Layers keep the favorite identifier set current through UpdateFavorites.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using GeodeWPF.Model;
using GeodeWPF.Utils;

namespace GeodeWPF.WCS
{
	[Serializable]
	public class WCSMapServer : WCSMapContainer, IWCSMapLayerOwner
	{
		/* Persisted properties */
		private const string FAVORITE_KEY = "Favorite";
		private const string GET_COVERAGE_REQUEST_URI_KEY = "GetCoverageUri";
		private const string DESCRIBE_COVERAGE_REQUEST_URI_KEY = "RequestCoverageUri";
		private const string OUTPUT_FORMAT_KEY = "OutputFormat";
		private const string CANSCALE_KEY = "CanScaleGrid";
		private const string INTERPOLATION_KEY = "InterpolationMethod";

		private MMRVersion wcsVersion;
		private MMRVersion prefVersion;
		/// <summary>
		/// Only ever reset to Complete, which happens when the server address changes.
		/// </summary>
		private MapCoverageInfo coverageInfo = MapCoverageInfo.Complete;

		private readonly List<string> outputFormats = new List<string>();

		/// <summary>
		/// Coverage identifiers marked as favorite; because it is a set, adding an identifier twice
		/// has no effect.
		/// </summary>
		private readonly ISet<string> favoriteCoverages = new HashSet<string>();

		/// <summary>
		/// When false, both Processed addresses ignore what the capabilities announced and use the
		/// server's base URI.
		/// </summary>
		public bool AllowRedirects { get; set; } = true;

		public WCSMapServer(string title, RemoteServerInfo rsi) : base(title)
		{

			RemoteServerInfo = new RemoteServerInfo(rsi);
		}

		public WCSMapServer(PersistentMapContainer pmc) : base(pmc)
		{
			RemoteServerInfo = new RemoteServerInfo(pmc.GetParameterValue<string>("url"));

			wcsVersion = pmc.GetMMRVersion("WCSVersion");
			prefVersion = pmc.GetMMRVersion("pref_proto_ver");

			var favorites = pmc.Parameters
				.Where(kvp => kvp.Name == FAVORITE_KEY)
				.Select(kvp => kvp.Value)
				.ToList();
			// The stored favorites replace the empty initial set only when some were saved or the
			// server itself is a favorite.
			if (favorites.Count > 0 || base.IsFavorite)
			{
				favoriteCoverages = new HashSet<string>(favorites);
			}

			// A stored address that is not a valid absolute URI makes the Uri constructor throw; an
			// absent one (not yet read from the server) stays null.
			GetCoverageUrl = pmc.GetParameterValueAs(GET_COVERAGE_REQUEST_URI_KEY, x => new Uri(x), null);
			// Each of these stays null when the key is absent, and the Processed properties then
			// fall back to the base URI.
			DescribeCoverageUrl = pmc.GetParameterValueAs(DESCRIBE_COVERAGE_REQUEST_URI_KEY, x => new Uri(x), null);

			outputFormats.AddRange(
				pmc.Parameters
				.Where(kvp => kvp.Name == OUTPUT_FORMAT_KEY)
				.Select(kvp => kvp.Value)
				.ToList()
				);

			CanScale = pmc.GetParameterValue(CANSCALE_KEY, false);
			// Every stored interpolation value is kept in a read-only list, which is empty when
			// none were saved; SupportedCRS is not restored and stays null until LoadChildren
			// runs.
			SupportedInterpolations = pmc.Parameters
				.Where(kvp => kvp.Name == INTERPOLATION_KEY)
				.Select(kvp => kvp.Value)
				.ToList()
				.AsReadOnly();

			AllowRedirects = pmc.GetParameterValue("allow_redirects", true);

			// Each persisted child is rebuilt as a WCSMapLayer owned by this server.
			foreach (var child in pmc.Children)
			{
				var layer = new WCSMapLayer(child, this);
				AddChildContainer(layer);
			}
		}

		public override MapContainerType ContainerType => MapContainerType.SERVER;

		public override MapDataType DataType => MapDataType.NONE;

		public override RemoteServerInfo RemoteServerInfo { get; }

		public override string ProtocolVersion
		{
			get {
				// Reads "Unknown" until a version is stored or loaded from the capabilities.
				return wcsVersion?.ToString() ?? "Unknown";
			}
		}

		public MMRVersion WCSVersion => wcsVersion;

		public MMRVersion PreferredWCSVersion => prefVersion;

		public MapCoverageInfo MapCoverage => coverageInfo;

		public override LatLonBounds GeoBounds => coverageInfo?.Bounds;

		public override ICollection<string> OutputFormats
		{
			get {
				return outputFormats.AsReadOnly();
			}
		}

		public Uri GetCoverageUrl { get; set; }

		public Uri DescribeCoverageUrl { get; set; }

		public Uri ProcessedGetCoverageUrl
		{
			get {
				// Example: with redirects off, a GetCoverage address announced by the server on
				// another host is ignored, and requests go to RemoteServerInfo.URI.
				if (!AllowRedirects)
				{
					return new Uri(RemoteServerInfo.URI);
				}
				return GetCoverageUrl ?? new Uri(RemoteServerInfo.URI);
			}
		}

		public Uri ProcessedDescribeCoverageUrl
		{
			get {
				if (!AllowRedirects)
				{
					return new Uri(RemoteServerInfo.URI);
				}
				return DescribeCoverageUrl ?? new Uri(RemoteServerInfo.URI);
			}
		}

		protected override void UpdateFromData(PersistentMapContainer pmc)
		{
			base.UpdateFromData(pmc);
			var newUrl = pmc.GetParameterValue<string>("url", null);
			wcsVersion = pmc.GetMMRVersion("WCSVersion");
			prefVersion = pmc.GetMMRVersion("pref_proto_ver");
			// Addresses are compared ignoring case. On a real change, every value learned from the
			// old server is cleared, including the version just read above, and the children are
			// dropped so they get reloaded from the new address.
			if (newUrl != null && !RemoteServerInfo.URI.Equals(newUrl, StringComparison.InvariantCultureIgnoreCase))
			{
				RemoteServerInfo.URI = newUrl;
				wcsVersion = null;
				outputFormats.Clear();
				coverageInfo = MapCoverageInfo.Complete;
				GetCoverageUrl = null;
				DescribeCoverageUrl = null;
				OnPropertyChanged(nameof(RemoteServerInfo));
				OnPropertyChanged(nameof(ProtocolVersion));
				OnPropertyChanged(nameof(OutputFormats));
				OnPropertyChanged(nameof(MapCoverage));
				OnPropertyChanged(nameof(GetCoverageUrl));
				OnPropertyChanged(nameof(DescribeCoverageUrl));
				//Prompt update of the children so they don't point to the wrong server.
				ChildContainers.Clear();
			}
			AllowRedirects = pmc.GetParameterValue("allow_redirects", true);
		}

		protected override ICollection<PersistentMapParam> GetPersistentParameters()
		{
			var parameters = new List<PersistentMapParam>();
			parameters.AddParam("url", RemoteServerInfo.URI);
			parameters.AddOptionalParam("WCSVersion", wcsVersion?.ToString());
			parameters.AddOptionalParam("pref_proto_ver", prefVersion?.ToString());
			parameters.AddOptionalParam(GET_COVERAGE_REQUEST_URI_KEY, GetCoverageUrl?.ToString());
			parameters.AddOptionalParam(DESCRIBE_COVERAGE_REQUEST_URI_KEY, DescribeCoverageUrl?.ToString());
			// Each favorite identifier becomes its own Favorite entry, which the constructor
			// collects again by key.
			if (favoriteCoverages != null)
			{
				foreach (var id in favoriteCoverages)
				{
					parameters.AddParam(FAVORITE_KEY, id);
				}
			}
			if ((OutputFormats?.Count ?? 0) > 0)
			{
				foreach (var format in OutputFormats)
				{
					parameters.AddParam(OUTPUT_FORMAT_KEY, format);
				}
			}
			// Written as "True" or "False" and read back with false as the default.
			parameters.AddParam(CANSCALE_KEY, CanScale.ToString());
			if ((SupportedInterpolations?.Count ?? 0) > 0)
			{
				foreach (var interp in SupportedInterpolations)
				{
					parameters.AddParam(INTERPOLATION_KEY, interp);
				}
			}
			parameters.AddParam("allow_redirects", AllowRedirects.ToString());
			return parameters;
		}

		public override bool CanLoadChildren => true;

		public override void LoadChildren(CancellationToken cancelToken)
		{
			// The capabilities must be applied first, because UpdateCoverages uses the WCSVersion
			// and the describe address set by UpdateMapServerProps. Cancellation is checked
			// between each stage.
			var sc = WCSUtils.GetServerCapabilities(RemoteServerInfo, PreferredWCSVersion, cancelToken);
			cancelToken.ThrowIfCancellationRequested();
			UpdateMapServerProps(sc);
			cancelToken.ThrowIfCancellationRequested();
			UpdateCoverages(sc.DataSets, cancelToken);
			// When the server itself is a favorite, the identifiers of all favorite child layers
			// are added to the set.
			if (IsFavorite)
			{
				foreach (WCSMapLayer child in Children)
				{
					if (child.IsFavorite) favoriteCoverages.Add(child.Identifier);
				}
			}
		}

		public bool IsFavoriteCoverage(WCSMapLayer layer) {
			return favoriteCoverages.Contains(layer.Identifier);
		}

		public void UpdateFavorites(WCSMapLayer layer) {
			if (layer.IsFavorite)
			{
				favoriteCoverages.Add(layer.Identifier);
			}
			else
			{
				favoriteCoverages.Remove(layer.Identifier);
			}
		}

		public ICollection<string> SupportedCRS { get; private set; }

		public ICollection<string> SupportedInterpolations { get; private set; }

		public bool CanScale { get; private set; }

		private void UpdateMapServerProps(WCSServerCapabilities caps)
		{
			// SetProperty raises a change for ProtocolVersion. An address that is not a
			// well-formed absolute URI becomes null, so requests fall back to the base URI.
			SetProperty(ref wcsVersion, caps.ProtocolVersion, nameof(ProtocolVersion));
			GetCoverageUrl = Uri.IsWellFormedUriString(caps.GetCoverageUrl, UriKind.Absolute) ? new Uri(caps.GetCoverageUrl) : null;
			DescribeCoverageUrl = Uri.IsWellFormedUriString(caps.DescribeCoverageUrl, UriKind.Absolute) ? new Uri(caps.DescribeCoverageUrl) : null;
			DescDictionary[ONLINE_TITLE_KEY] = caps.Title;
			DescDictionary[KEYWORDS_KEY] = string.Join(", ", caps.Keywords);
			DescDictionary[DESCRIPTION_KEY] = caps.Abstract;
			DescDictionary[FEES_KEY] = caps.Fees;
			DescDictionary[ACCESS_KEY] = caps.AccessConstraints;
			// The server-wide formats are replaced, not merged, on each load.
			outputFormats.Clear();
			outputFormats.AddRange(caps.GlobalOutputFormats);
			SupportedCRS = caps.GlobalSRS.ToList().AsReadOnly();
			SupportedInterpolations = caps.SupportedInterpolation.AsReadOnly();
			CanScale = caps.Scaling;
		}

		/// <summary>
		/// Filtering happens in two stages: first on the capabilities entries, then on the returned
		/// descriptions. It throws NotSupportedException when no coverage passes the first stage.
		/// </summary>
		private void UpdateCoverages(ICollection<MapDataSetInfo> contents, CancellationToken cancelToken)
		{
			//First filter to only the IDs we can display.
			var supported = contents.Where(cov => WCSUtils.IsSupportedCoverage(cov as WCSCoverage))
				.Select(cov => cov.ID).ToList();
			if (supported.Count == 0)
			{
				throw new NotSupportedException("This server does not contain any supported coverages.");
			}

			// A copy of the server info with only the URI changed, so the describe request uses
			// the describe address without altering this server's own info.
			var descUrl = new RemoteServerInfo(RemoteServerInfo)
			{
				URI = ProcessedDescribeCoverageUrl.ToString()
			};

			var coverages = WCSUtils.GetCoverageDescriptions(WCSVersion, descUrl, supported, cancelToken).
				Where(c => WCSUtils.IsSupportedCoverage(c));
			supported = coverages.Select(c => c.ID).ToList(); //Update to correspond with what we actually got.

			foreach (var spec in coverages)
			{
				//Take the lat/lon bounds from the capabilities for particularly lousy servers.
				if (spec.GeoBounds == null || spec.CRSBounds.Count == 0)
				{
					// Missing bounds are copied from the capabilities entry that has the same ID,
					// skipping null CRS bounds.
					var specDataSet = contents.FirstOrDefault(c => c.ID == spec.ID);
					if (specDataSet != null)
					{
						spec.GeoBounds = specDataSet.GeoBounds;
						spec.CRSBounds.Clear();
						foreach (var bounds in specDataSet.CRSBounds)
						{
							if (bounds != null) spec.CRSBounds.Add(bounds);
						}
					}
				}
				// Existing layers are updated in place and unknown IDs get new layers;
				// SingleOrDefault throws if two children share an identifier.
				var cov = ChildContainers.Where(child => (child as WCSMapLayer).Identifier == spec.ID)
					.Select(child => child as WCSMapLayer)
					.SingleOrDefault();
				if (cov != null)
				{
					cov.UpdateProperties(spec);
				}
				else
				{
					var cont = new WCSMapLayer(spec, this);
					AddChildContainer(cont);
				}
				cancelToken.ThrowIfCancellationRequested();
			}

			// Drops every child whose identifier was not among the descriptions that passed the
			// filter.
			ChildContainers.RemoveAll(item => !supported.Contains((item as WCSMapLayer).Identifier));
		}
	}
}
