/*
 * Exposes one read-only RemoteServerInfo value for callers to query.
 */
using GeodeWPF.Model;

namespace GeodeWPF.Common
{
    public interface IRemoteServerInfoProvider
    {
        RemoteServerInfo RemoteServerInfo { get; }
    }
}
