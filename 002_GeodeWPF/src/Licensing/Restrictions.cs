/*
 * Holds the app-wide licensing info and decides whether a map container's remote server needs a
 * licence. GetMapContainerAccess parses the container's URI, looks up its host in a table of
 * per-host rules and runs the matching rule against the current info. An empty or unparsable URI,
 * or a host with no rule, gives NotCovered. Setting LicensingInfo raises LicensingInfoChanged.
 */
using System;
using System.Collections.Generic;
using GeodeWPF.Model;
using GeodeWPF.Utils;

namespace GeodeWPF.Licensing
{
	[Serializable]
	public class RestrictedException : Exception
	{
		public RestrictedException() {}
		public RestrictedException(string message) : base(message) {}
	}

	public static class Restrictions
	{
		public enum Access
		{
			NotCovered = 0, // Not restricted in any way
			Denied = 1, // User has a licensing issue - bad, hopefully we have another license type that works
			Granted = 2, // User has a licensing grant - WAHOO!
		}

		private delegate Access MapContainerAccessDelegate(MapContainer mapContainer, LicensingInfo licensingInfo);

		public static event EventHandler<EventArgs<LicensingInfo>> LicensingInfoChanged;

		private static LicensingInfo _licensingInfo;

		public static LicensingInfo LicensingInfo
		{
			get { return _licensingInfo; }
			set
			{
				_licensingInfo = value;
				// The sender is the type because the class is static; the event fires on every
				// set, even when the value is unchanged.
				LicensingInfoChanged?.Invoke(typeof(Restrictions), new EventArgs<LicensingInfo>(_licensingInfo));
			}
		}

		public static Access GetMapContainerAccess(MapContainer mapContainer)
		{
			if (string.IsNullOrEmpty(mapContainer?.RemoteServerInfo?.URI))
				return Access.NotCovered;

			Uri uri;

			try
			{
				uri = new Uri(mapContainer.RemoteServerInfo.URI.ToLowerInvariant());
			}
			catch (Exception)
			{
				return Access.NotCovered;
			}

			MapContainerAccessDelegate accessDelegate;
			if (AccessDelegatesByHost.TryGetValue(uri.Host, out accessDelegate))
				return accessDelegate(mapContainer, _licensingInfo);

			return Access.NotCovered;
		}

		/// <summary>
		/// Each entry maps a lower-case host to its rule; the single rule grants access only when
		/// the gateway enablement flag is set and denies it otherwise.
		/// </summary>
		private static readonly IDictionary<string, MapContainerAccessDelegate> AccessDelegatesByHost = new Dictionary<string, MapContainerAccessDelegate>
		{
			{
				"gmapsgeodeapi.example", (mapContainer, licensingInfo) =>
				{
					// A null LicensingInfo makes this comparison false, so access is Denied.
					if (licensingInfo?.HasGoogleMapTilesGatewayEnablement == true)
						return Access.Granted;
					return Access.Denied;
				}
			},
		};
	}
}
