/*
 * Attached behavior that lets the user widen or narrow a target element by dragging a handle
 * horizontally. Setting ResizeControlEnabled to true hooks mouse handlers on the handle; the
 * ResizeControlTarget value receives the new Width, and a ResizeControlStopper, if set, can block
 * changes. All drag state is static, so one drag is tracked at a time across every element using
 * the behavior. A drag runs as button down, which captures the mouse, then moves, then button up.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace GeodeWPF.Utils
{
  public static class DragResizeBehavior
  {
    public static readonly DependencyProperty ResizeControlEnabledProperty =
      DependencyProperty.RegisterAttached("ResizeControlEnabled", typeof(bool),
        typeof(DragResizeBehavior), new UIPropertyMetadata(false, OnResizeControlEnabledChanged));

    public static readonly DependencyProperty ResizeControlTargetProperty =
      DependencyProperty.RegisterAttached("ResizeControlTarget", typeof(UIElement),
        typeof(DragResizeBehavior), new UIPropertyMetadata(null));

    public static readonly DependencyProperty ResizeControlStopperProperty =
      DependencyProperty.RegisterAttached("ResizeControlStopper", typeof(UIElement),
        typeof(DragResizeBehavior), new UIPropertyMetadata(null));

    private static Point? initialPosition = null;
    private static Point? lastPosition = null;
    private static FrameworkElement curTarget = null;
    private static FrameworkElement curStopper = null;

    /// <summary>
    /// Set to -1 on button down when the handle's screen top lies above the target's top, which
    /// reverses the drag direction.
    /// </summary>
    private static int curScale = 1;
    /// <summary>
    /// Running width the drag aims for; lowered by each move's delta even on moves where the target
    /// is not resized.
    /// </summary>
    private static double setWidth = 0;

    public static bool GetResizeControlEnabled(FrameworkElement element)
    {
      return (bool)element.GetValue(ResizeControlEnabledProperty);
    }

    public static void SetResizeControlEnabled(FrameworkElement element, bool value)
    {
      element.SetValue(ResizeControlEnabledProperty, value);
    }

    public static FrameworkElement GetResizeControlTarget(FrameworkElement element)
    {
      return (FrameworkElement)element.GetValue(ResizeControlTargetProperty);
    }

    public static void SetResizeControlTarget(FrameworkElement element, FrameworkElement value)
    {
      element.SetValue(ResizeControlTargetProperty, value);
    }

    public static FrameworkElement GetResizeControlStopper(FrameworkElement element)
    {
      return (FrameworkElement)element.GetValue(ResizeControlStopperProperty);
    }

    public static void SetResizeControlStopper(FrameworkElement element, FrameworkElement value)
    {
      element.SetValue(ResizeControlStopperProperty, value);
    }

    private static void OnResizeControlEnabledChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
    {
      FrameworkElement element = depObj as FrameworkElement;
      if (element == null)
        return;

      if (!(e.NewValue is bool))
        return;

      if ((bool)e.NewValue)
      {
        element.MouseLeftButtonDown += new MouseButtonEventHandler(element_MouseLeftButtonDown);
        element.MouseLeftButtonUp   += new MouseButtonEventHandler(element_MouseLeftButtonUp);
        element.MouseMove           += new MouseEventHandler(element_MouseMove);
      }
      else
      {
        // Removal works with new delegate instances because delegates to the same static method
        // compare equal.
        element.MouseLeftButtonDown -= new MouseButtonEventHandler(element_MouseLeftButtonDown);  
        element.MouseLeftButtonUp   -= new MouseButtonEventHandler(element_MouseLeftButtonUp);
        element.MouseMove           -= new MouseEventHandler(element_MouseMove);          
      }
    }

    static void element_MouseMove(object sender, MouseEventArgs e)
    {
      if (curTarget == null)
        return;

      Point curPosition = e.GetPosition(curTarget);

      if (initialPosition != null)
      {
        // Resizing starts only after the pointer has moved at least the system drag distance
        // horizontally; until then, moves do nothing.
        if (Math.Abs(curPosition.X - initialPosition.Value.X) >= System.Windows.SystemParameters.MinimumHorizontalDragDistance)
        {
          lastPosition     = initialPosition;
          initialPosition  = null;
        }
      }

      if (lastPosition != null)
      {
        // Example: curScale 1, width 300, pointer moves from X 50 to 60: deltaX is 10, setWidth
        // becomes 290 and the target narrows to 290.
        double deltaX = (curPosition.X - lastPosition.Value.X) * curScale;
        bool bWidthMatch = Math.Abs(curTarget.ActualWidth - setWidth) < 8; //(tolerance) to fix some flickering

        setWidth -= deltaX;
        bool bCanChange = true;
        // While the target narrows (positive deltaX), the width changes only if the stopper is
        // still wider than its MinWidth.
        if (curStopper != null && deltaX > 0)
        {
          bCanChange = curStopper.ActualWidth > curStopper.MinWidth;
        }

        if (bWidthMatch && bCanChange)
        {
          curTarget.Width = setWidth;
        }
        
        lastPosition = curPosition;
      }
    }

    static void element_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      (sender as UIElement).ReleaseMouseCapture();
      // Clearing curTarget makes later moves return at once; curStopper, curScale and setWidth are
      // reset on the next button down.
      initialPosition = null;
      lastPosition = null;
      curTarget = null;
    }

    static void element_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      FrameworkElement element = sender as FrameworkElement;
      curTarget = GetResizeControlTarget(element);
      // No target means no drag; curTarget stays null, so moves are ignored.
      if (curTarget == null)
        return;

      curStopper = GetResizeControlStopper(element);

      Point dragCurrentPos = element.PointToScreen(new Point(0, 0));
      Point targetPos = curTarget.PointToScreen(new Point(0, 0));
      if (dragCurrentPos.Y < targetPos.Y)
      {
        curScale = -1;
      }
      else
      {
        curScale = 1;
      }

      // If capture fails, initialPosition stays null and later moves cannot start a resize.
      if (element.CaptureMouse())
      {
        initialPosition = e.GetPosition(curTarget);
        setWidth = curTarget.ActualWidth;
      }
    } 
  }
}
