/*
 * Mutable holder for licence fields, filled by a licensing provider and read when building gateway
 * tokens and checking map access.
 */
using System;

namespace GeodeWPF.Licensing
{
	public class LicensingInfo
	{
		public string Product { get; set; }
		public string ProductKey { get; set; }
		public string SupportCode { get; set; }
		public string LockingCode { get; set; }
		public string Version { get; set; }
		public string ActivationId { get; set; }
		public bool HasGoogleMapTilesGatewayEnablement { get; set; }
	}
}
