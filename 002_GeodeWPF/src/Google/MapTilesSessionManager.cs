/*
 * Holds one shared MapTilesApiSession and creates it on demand. Concurrent callers reuse either a
 * session with enough time left or a single creation already in progress. The session and pending
 * task are read and written only under the monitor on this instance, while creation itself runs on
 * a pool thread outside the lock.
 */
using GeodeWPF.Licensing;
using GeodeWPF.Utils;
using System;
using System.Runtime.Caching;
using System.Threading.Tasks;

namespace GeodeWPF.Google
{
	internal class MapTilesSessionManager
	{
		/// <summary>
		/// A session with ten minutes or less left counts as expired and is replaced early.
		/// </summary>
		public const double EXPIRED_SESSION_OVERLAP_MINUTES = 10.0;

		private readonly string baseUrl;

		private readonly string apiKey;

		private readonly MapTilesSessionRequest sessionRequest;

		private MapTilesApiSession apiSession;

		private Task<MapTilesApiSession> pendingSessionTask;

		private readonly FileCache sessionFileCache;

		private readonly ILicensingProvider licensingProvider;

		public MapTilesSessionManager(string baseUrl, string apiKey, MapTilesSessionRequest sessionRequest, FileCache sessionFileCache = null, ILicensingProvider licensingProvider = null)
		{
			this.baseUrl = baseUrl;
			this.apiKey = apiKey;
			this.sessionRequest = sessionRequest;
			this.sessionFileCache = sessionFileCache;
			this.licensingProvider = licensingProvider;
		}

		public async Task<MapTilesApiSession> GetApiSessionAsync()
		{
			bool performUpdate = false;
			Task<MapTilesApiSession> pendingTaskToWaitFor;
			lock (this)
			{
				// Example: a session expiring in 15 minutes is returned; one expiring in 5 minutes
				// leads to a new creation.
				if (apiSession != null && apiSession.HasTimeLeft(TimeSpan.FromMinutes(EXPIRED_SESSION_OVERLAP_MINUTES)))
				{
					return apiSession;
				}
				else if (pendingSessionTask != null && !pendingSessionTask.IsFaulted)
				{
					pendingTaskToWaitFor = pendingSessionTask;
				}
				else
				{
					// A null baseUrl selects the Create overload that takes no base URL.
					pendingTaskToWaitFor = pendingSessionTask = Task.Run(() => baseUrl == null
						? MapTilesApiSession.Create(apiKey, sessionRequest, sessionFileCache, licensingProvider)
						: MapTilesApiSession.Create(baseUrl, apiKey, sessionRequest, sessionFileCache, licensingProvider));
					performUpdate = true;
				}
			}

			// If creation throws, the exception reaches every waiter; a later caller finds the
			// failed task and starts a new creation.
			var retSession = await pendingTaskToWaitFor;
			// Only the caller that started creation stores the result and clears the pending task.
			if (performUpdate)
			{
				lock (this)
				{
					apiSession = retSession;
					pendingSessionTask = null;
				}
			}

			return retSession;
		}
	}
}
