/*
 * Adorner that draws a translucent copy of element e, through a VisualBrush filling a rectangle of
 * e's render size, centered on the Center point.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace GeodeWPF.Utils
{
  public class DragAdorner : Adorner
  {
    private readonly UIElement adornment;
    private readonly VisualBrush brush;
    private UIElement owner;
    private System.Windows.Point center;
    private Size offset;

    // e = element used to provide visualsof the dragged item
    // opacity - overall opacity
    public DragAdorner(UIElement owner, UIElement e, double opacity) : base(owner)
    {      
      this.owner = owner;
      this.brush = new VisualBrush(e) { Opacity = opacity };

      var colAdorner = new Rectangle {
        Width  = e.RenderSize.Width,
        Height = e.RenderSize.Height
      };

      // Half the size, so the copy is centered on Center instead of hanging from its top-left
      // corner.
      offset.Width  = colAdorner.Width / 2.0;
      offset.Height = colAdorner.Height / 2.0;

      colAdorner.Fill = brush;
      adornment = colAdorner;
    }

    public System.Windows.Point Center
    {
      get
      {
        return center;
      }
      set
      {
        center.X = value.X;
        center.Y = value.Y;

        // Parent is null until the adorner is added to a layer; once it is, Update makes the layer
        // query GetDesiredTransform again.
        var layer = (AdornerLayer)Parent;
        if (layer != null)
          layer.Update(AdornedElement);
      }
    }

    #region Adorner members

    protected override int VisualChildrenCount { get { return 1; } }

    /// <summary>
    /// The single child is returned for any index, matching the count of 1.
    /// </summary>
    protected override Visual GetVisualChild(int index) { return adornment; }

    protected override Size MeasureOverride(Size constraint)
    {
      adornment.Measure(constraint);
      return adornment.DesiredSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
      // Arranged at the origin; GetDesiredTransform applies the actual placement.
      adornment.Arrange(new Rect(adornment.DesiredSize));
      return finalSize;
    }

    public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
    {
      var result = new GeneralTransformGroup();
      result.Children.Add(base.GetDesiredTransform(transform));
      // Example: a 100 by 40 copy with Center at (200, 150) is shifted by (150, 130).
      result.Children.Add(new TranslateTransform(center.X-offset.Width, center.Y-offset.Height));
      return result;
    }
    #endregion
  }
}
