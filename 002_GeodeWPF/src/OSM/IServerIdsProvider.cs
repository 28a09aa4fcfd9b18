/*
 * Exposes a collection of server ID strings; the interface is internal to its assembly.
 */
using System.Collections.Generic;

namespace GeodeWPF.OSM
{
    interface IServerIdsProvider
    {
        ICollection<string> ServerIds { get; }
    }
}
