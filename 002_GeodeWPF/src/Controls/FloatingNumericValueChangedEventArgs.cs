/*
 * Carries the new numeric value of a direct ValueChanged routed event to its handlers.
 */
using System.Windows;

namespace GeodeWPF.Controls
{
  public class FloatingNumericValueChangedEventArgs : RoutedEventArgs
  {
    public FloatingNumericValueChangedEventArgs(RoutedEvent id, double num)
    {
      Value = num;
      RoutedEvent = id;
    }

    public double Value { get; }
  }
}
