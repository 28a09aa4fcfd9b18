using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using GeodeWPF.Common;
using GeodeWPF.Model;

namespace GeodeWPFCommon
{
    /// <summary>
    /// An attribution that is fixed for a map, such as the text of an INI file's attribution key.
    /// </summary>
    public interface IStaticAttributionProvider : IAttributionProvider
    {
    }

    /// <summary>
    /// A legend that is fixed for a map, such as the INI file's legendN keys.
    /// </summary>
    public interface IStaticLegendProvider : ILegendProvider
    {
    }

    [Serializable]
    public class BasicStaticAttributionProvider : IStaticAttributionProvider
    {
        [NonSerialized]
        private readonly AttributionInfo attribution;

        /// <param name="attributionSource">the attribution text as AttributionText.Parse reads it</param>
        public BasicStaticAttributionProvider(ImageSource watermark, string attributionSource)
        {
            attribution = new AttributionInfo(watermark, AttributionText.Parse(attributionSource ?? ""));
        }

        public AttributionInfo Attribution => attribution;

        /// <summary>A static attribution never changes.</summary>
        public event EventHandler<AttributionChangeEventArgs> AttributionChanged { add { } remove { } }

        public Task<AttributionInfo> GetAttributionAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(attribution);
        }
    }

    [Serializable]
    public class BasicStaticLegendProvider : IStaticLegendProvider
    {
        private readonly List<MapLegendInfo> legend;

        public BasicStaticLegendProvider(List<MapLegendInfo> legend)
        {
            this.legend = legend;
        }

        public IEnumerable<MapLegendInfo> Legend => legend;

        /// <summary>A static legend never changes.</summary>
        public event EventHandler<LegendChangeEventArgs> LegendChanged { add { } remove { } }

        public Task<IEnumerable<MapLegendInfo>> GetLegendAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult<IEnumerable<MapLegendInfo>>(legend);
        }
    }
}
