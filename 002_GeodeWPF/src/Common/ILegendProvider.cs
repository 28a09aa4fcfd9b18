/*
 * Exposes a map legend as a current sequence of entries, a change event, and an asynchronous fetch
 * that takes a cancellation token.
 */
using GeodeWPF.Model;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GeodeWPF.Common
{
    public interface ILegendProvider
    {
        IEnumerable<MapLegendInfo> Legend { get; }

        event EventHandler<LegendChangeEventArgs> LegendChanged;

        Task<IEnumerable<MapLegendInfo>> GetLegendAsync(CancellationToken cancellationToken);
    }
}
