/*
 * Gives the previewer a RemoteServerInfo whose URI is the XYZ tile request template of a current
 * Map Tiles session, taken from the shared MapTilesSessionManager.
 */
using GeodeWPF.Common;
using GeodeWPF.Model;
using System;
using System.Threading.Tasks;

namespace GeodeWPF.Google
{
	internal class MapTilesRemoteServerInfoProvider: IRemoteServerInfoProvider
	{
		private MapTilesApiSession currentSession;

		private readonly MapTilesSessionManager sessionManager;

		public MapTilesRemoteServerInfoProvider(MapTilesSessionManager sessionManager)
		{
			this.sessionManager = sessionManager ?? throw new ArgumentNullException("sessionManager");
		}

		/// <summary>
		/// Blocks the caller until a session is available.
		/// </summary>
		public RemoteServerInfo RemoteServerInfo => GetRemoteServerInfo().Result;

		private async Task<RemoteServerInfo> GetRemoteServerInfo()
		{
			// Keeps its own session and refreshes it when ten minutes or less remain, matching the
			// manager's overlap.
			if (currentSession == null || !currentSession.HasTimeLeft(TimeSpan.FromMinutes(10)))
			{
				currentSession = await sessionManager.GetApiSessionAsync();
			}

			return new RemoteServerInfo
			{
				URI = currentSession.GetXyzTilesFormattedRequestUri().ToString()
			};
		}
	}
}
