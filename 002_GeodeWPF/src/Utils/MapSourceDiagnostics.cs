using System.Collections.Concurrent;
using System.Threading;

namespace GeodeWPF.Utils
{
    /// <summary>
    /// Counts, for one map source, the tiles downloaded, reused from the cache and cancelled, and
    /// logs the totals. Safe to use from the tile loader's worker threads.
    /// </summary>
    public class MapSourceDiagnostics
    {
        private static readonly ConcurrentDictionary<string, MapSourceDiagnostics> sources =
            new ConcurrentDictionary<string, MapSourceDiagnostics>();

        private readonly string sourcePathName;
        private int downloadCount;
        private int tileReuseCount;
        private int canceledCount;

        private MapSourceDiagnostics(string sourcePathName)
        {
            this.sourcePathName = sourcePathName;
        }

        /// <summary>The one instance for the source of that path name.</summary>
        public static MapSourceDiagnostics Get(string sourcePathName)
        {
            return sources.GetOrAdd(sourcePathName, name => new MapSourceDiagnostics(name));
        }

        public void IncrementDownloadCount(int count)
        {
            GLog.LogVerbose("{0}: {1} tiles downloaded", sourcePathName, Interlocked.Add(ref downloadCount, count));
        }

        public void IncrementTileReuseCount(int count)
        {
            GLog.LogVerbose("{0}: {1} tiles reused from the cache", sourcePathName, Interlocked.Add(ref tileReuseCount, count));
        }

        public void IncrementCanceledCount(int count)
        {
            GLog.LogVerbose("{0}: {1} tile loads cancelled", sourcePathName, Interlocked.Add(ref canceledCount, count));
        }
    }
}
