/*
 * Exposes attribution info as a current value, a change event, and an asynchronous fetch that
 * takes a cancellation token.
 */
using GeodeWPF.Model;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GeodeWPF.Common
{
    public interface IAttributionProvider
    {
        AttributionInfo Attribution { get; }

        event EventHandler<AttributionChangeEventArgs> AttributionChanged;

        Task<AttributionInfo> GetAttributionAsync(CancellationToken cancellationToken);
    }
}
