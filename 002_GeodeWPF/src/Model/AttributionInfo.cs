using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace GeodeWPF.Model
{
  /// <summary>
  /// Provides a list of AttributionText objects and an ImageSource
  /// for supplying attribution text for a MapContainer.
  /// </summary>
  public class AttributionInfo
  {
    public AttributionInfo(ImageSource watermarkImageSource, IEnumerable<AttributionText> textItems)
    {
      // Copies the input into a read-only list, so later changes to the caller's sequence are not
      // seen.
      this.TextItems = new ReadOnlyCollection<AttributionText>(new List<AttributionText>(textItems));
      this.WatermarkImageSource = watermarkImageSource;
    }

    public IList<AttributionText> TextItems { get; private set; }

    public ImageSource WatermarkImageSource { get; private set; }
  }
}
