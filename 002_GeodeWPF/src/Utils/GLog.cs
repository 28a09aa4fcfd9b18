/*
 * Routes all program logging through one shared TraceSource named Geode, whose switch level and
 * listeners come from the application configuration.
 */
using System.Diagnostics;

namespace GeodeWPF.Utils
{
  public static class GLog
  {
    public const int MAX_LOG_DATA_LENGTH = 1024;
    public const string GEODE_LOG_SOURCE = "Geode";

    public static TraceSource Log = new TraceSource(GEODE_LOG_SOURCE);

    /// <summary>
    /// Because of Conditional("TRACE"), calls to these methods, argument evaluation included, are
    /// removed from callers compiled without the TRACE symbol.
    /// </summary>
    [Conditional("TRACE")]
    public static void LogVerbose(string msg) { Log.TraceEvent(TraceEventType.Verbose, 0, msg); }

    [Conditional("TRACE")]
    public static void LogVerbose(string fmt, params object[] args) { Log.TraceEvent(TraceEventType.Verbose, 0, fmt, args); }

    [Conditional("TRACE")]
    public static void LogInfo(string msg) { Log.TraceEvent(TraceEventType.Information, 0, msg); }

    [Conditional("TRACE")]
    public static void LogInfo(string fmt, params object[] args) { Log.TraceEvent(TraceEventType.Information, 0, fmt, args); }    

    [Conditional("TRACE")]
    public static void LogWarning(string msg) { Log.TraceEvent(TraceEventType.Warning, 0, msg); }

    [Conditional("TRACE")]
    public static void LogWarning(string fmt, params object[] args) { Log.TraceEvent(TraceEventType.Warning, 0, fmt, args); }

    [Conditional("TRACE")]
    public static void LogError(string msg) { Log.TraceEvent(TraceEventType.Error, 0, msg); }

    [Conditional("TRACE")]
    public static void LogError(string fmt, params object[] args) { Log.TraceEvent(TraceEventType.Error, 0, fmt, args); }

    [Conditional("TRACE")]
    public static void LogCritical(string msg) { Log.TraceEvent(TraceEventType.Critical, 0, msg); }

    [Conditional("TRACE")]
    public static void LogCritical(string fmt, params object[] args) { Log.TraceEvent(TraceEventType.Critical, 0, fmt, args); }


  }
}
