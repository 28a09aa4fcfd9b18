using System;
using System.Linq;
using GeodeWPF.Model;
using GeodeWPFInterop.CoordLib;

namespace GeodeWPF.WMS
{
	/// <summary>
	/// Contains a WMS server capabilities.
	/// </summary>
	public class WMSServerCapabilities : MapServerInfo
	{
		/// <summary>
		/// Is true if this capabilities is valid according to the OGC WMS specification
		/// </summary>
		public bool IsValid { get { return this.GlobalOutputFormats.Count > 0 && this.DataSets.Count > 0; } }

		/// <summary>
		/// The maximum number of layers that can be on a map.
		/// Set to 0 if unknown.
		/// </summary>
		public uint LayerLimit { get; set; }

		/// <summary>
		/// The maximum width of a GetMap request.
		/// Set to 0 if unknown.
		/// </summary>
		public uint MaxWidth { get; set; }

		/// <summary>
		/// The maximum height of a GetMap request.
		/// Set to 0 if unknown.
		/// </summary>
		public uint MaxHeight { get; set; }

		/// <summary>
		/// The GetMap href Uri from the capabilities (Operations.GetMap.DCPType.HTTP.Get.OnlineResource)
		/// </summary>
		public string GetMapHRef { get; set; }

		/// <summary>
		/// Holds an error met while reading the capabilities, if one was stored.
		/// </summary>
		public Exception Exception { get; set; }
	}
}
