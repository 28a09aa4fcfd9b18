/*
 * A numeric up/down control for double values. Typing, pasting and dropping are filtered so each
 * edit leaves either a parseable number or an allowed partial entry, and every change to Value is
 * clamped to LowerBound..UpperBound before a direct ValueChanged event is raised. Holding a repeat
 * button moves Value at a velocity that starts at Velocity and, after AccelerationDelay seconds,
 * grows by Acceleration per second up to MaxVelocity; a mouse-down handler resets that state for
 * each press. Controls sharing a PastingClusterGroup name are tracked in a static weak-reference
 * registry, so pasting a list such as "(1, 2, 3)" into one control fills the live members of its
 * group in priority order, starting from the pasting control's own priority.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.TextFormatting;

namespace GeodeWPF.Controls
{
  /// <summary>
  /// Interaction logic for FloatingNumericUpDown.xaml
  /// </summary>
  public partial class FloatingNumericUpDown : UserControl
  {
    /// <summary>
    /// RepeatButton.Interval is in milliseconds; this converts each tick to seconds for the
    /// velocity math.
    /// </summary>
    private const double SECONDS_PER_MILLISECOND = 0.001;
    /// <summary>
    /// The defaults span the whole double range, so clamping has no effect until a bound is set.
    /// These are plain fields, not dependency properties, so they can't be binding targets.
    /// </summary>
    private double lowerBound = Double.MinValue;
    private double upperBound = Double.MaxValue;

    public FloatingNumericUpDown()
    {
      InitializeComponent();

      // These are set as local values after InitializeComponent. The registrations give no
      // defaults, so without these lines each property would read 0.0.
      Step = 1.0;
      Velocity = 30.0;
      MaxVelocity = 1000.0;
      AccelerationDelay = 2.0;
      Acceleration = 200.0;
    }

    public static readonly DependencyProperty StepProperty =
      DependencyProperty.Register("Step",
        typeof(double),
        typeof(FloatingNumericUpDown));

    public static readonly DependencyProperty VelocityProperty =
      DependencyProperty.Register("Velocity",
        typeof(double),
        typeof(FloatingNumericUpDown));

    public static readonly DependencyProperty MaxVelocityProperty =
      DependencyProperty.Register("MaxVelocity",
        typeof(double),
        typeof(FloatingNumericUpDown));

    public static readonly DependencyProperty AccelerationProperty =
      DependencyProperty.Register("Acceleration",
        typeof(double),
        typeof(FloatingNumericUpDown));

    public static readonly DependencyProperty AccelerationDelayProperty =
      DependencyProperty.Register("AccelerationDelay",
        typeof(double),
        typeof(FloatingNumericUpDown));

    /// <summary>
    /// Only Value has a change callback. The other properties are read when a press or tick
    /// happens, so changing them takes effect on the next one.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
      DependencyProperty.Register("Value",
        typeof(double),
        typeof(FloatingNumericUpDown),
        new PropertyMetadata(ValueChangedCallback)
      );

    public event EventHandler<FloatingNumericValueChangedEventArgs> ValueChanged
    {
      add { AddHandler(ValueChangedEvent, value); }
      remove { RemoveHandler(ValueChangedEvent, value); }
    }

    /// <summary>
    /// Direct routing raises the event on this control only, with no bubbling, so handlers must
    /// attach to the control itself.
    /// </summary>
    public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent("ValueChanged"
      , RoutingStrategy.Direct
      , typeof(EventHandler<FloatingNumericValueChangedEventArgs>), typeof(FloatingNumericUpDown)
    );

    public double Value
    {
      get => (double)GetValue(ValueProperty);
      set
      {
        // Clamps into [LowerBound, UpperBound]: with bounds 0..10, a value of 12.5 stores 10.
        // Writes that bypass this setter, such as bindings, are clamped in ValueChangedCallback.
        var clampedValue = Math.Max(LowerBound, Math.Min(UpperBound, value));
        SetValue(ValueProperty, clampedValue);
      }
    }

    public double Step
    {
      get => (double)GetValue(StepProperty);
      set => SetValue(StepProperty, value);
    }

    public double Velocity
    {
      get => (double)GetValue(VelocityProperty);
      set => SetValue(VelocityProperty, value);
    }

    public double MaxVelocity
    {
      get => (double)GetValue(MaxVelocityProperty);
      set => SetValue(MaxVelocityProperty, value);
    }

    public double Acceleration
    {
      get => (double)GetValue(AccelerationProperty);
      set => SetValue(AccelerationProperty, value);
    }

    public double AccelerationDelay
    {
      get => (double)GetValue(AccelerationDelayProperty);
      set => SetValue(AccelerationDelayProperty, value);
    }

    public double LowerBound
    {
      get => lowerBound;
      set
      {
        // The check comes before storing, so a rejected bound leaves both bounds and Value
        // unchanged.
        if (value > UpperBound)
          throw new ArgumentException("LowerBound must be <= UpperBound");
        // Re-assigning Value re-clamps the current value. With Value 8, setting UpperBound to 5
        // later changes Value to 5 and raises ValueChanged.
        lowerBound = value;
        // force constraint
        Value = Value;
      }
    }

    public double UpperBound
    {
      get => upperBound;
      set
      {
        // This mirrors LowerBound: setting an upper bound below the current Value pulls Value down
        // to it.
        if (value < LowerBound)
          throw new ArgumentException("UpperBound must be >= LowerBound");
        upperBound = value;
        // force constraint
        Value = Value;
      }
    }

    /// <summary>
    /// The property system calls this for every change of Value, including SetValue calls and
    /// bindings that skip the CLR setter, which is why clamping is repeated here.
    /// </summary>
    private static void ValueChangedCallback(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
      var upDown = (FloatingNumericUpDown)obj;
      // Re-assigning through the clamping setter may change the value again and re-enter this
      // callback; the nested call sees an already clamped value, stops and raises the event, so
      // the outer call raises it only when the value was not clamped.
      upDown.Value = (double)args.NewValue;
      if (upDown.Value == (double)args.NewValue)
        upDown.RaiseEvent(new FloatingNumericValueChangedEventArgs(ValueChangedEvent, upDown.Value));
    }

    private void UpButton_OnClick(object sender, RoutedEventArgs e)
    {
      // The repeat interval is passed as the elapsed time per tick, so the distance moved per
      // second doesn't depend on the button's Interval.
      UpdateStepsPerInterval(Step, SECONDS_PER_MILLISECOND * UpButton.Interval);
    }

    private void DownButton_OnClick(object sender, RoutedEventArgs e)
    {
      UpdateStepsPerInterval(-Step, SECONDS_PER_MILLISECOND * DownButton.Interval);
    }

    private void UpdateStepsPerInterval(double step, double secondsPassed)
    {
      // Moves Value by step × velocity × seconds. With Step 1, Velocity 30 and a 50 ms Interval,
      // each tick adds 1 × 30 × 0.05 = 1.5, which is 30 steps per second. The result goes through
      // the clamping setter.
      Value += step * currentVelocity * secondsPassed;

      // Now update velocity
      accelerateCounter -= secondsPassed;
      // accelerateCounter counts down from AccelerationDelay. Once it is negative, each tick adds
      // Acceleration × seconds to the velocity, for example 200 × 0.05 = 10, capped at
      // MaxVelocity. With a 2 s delay and 50 ms ticks, this starts after about 40 ticks.
      if (accelerateCounter < 0)
        currentVelocity = Math.Min(currentVelocity + Acceleration * secondsPassed, MaxVelocity);
    }

    /// <summary>
    /// Empty text, a lone sign and a lone decimal separator are accepted as partial entries so a
    /// number can be typed step by step. Anything else must parse under NumberStyles.Number in the
    /// current culture, which allows signs, a decimal point and group separators but not exponents,
    /// so "1e3" is rejected.
    /// </summary>
    private bool IsTextValidInput(string text)
    {
      text = text ?? "";
      text = text.Trim();
      if (text.Length == 0) return true;
      if (text == "-" || text == "+") return true;
      if (text == CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator) return true;

      return Double.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out _);
    }

    private void NumericText_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
      // Builds the text as it would read after this input replaces the selection. Marking the
      // event handled rejects the input before the text box applies it.
      var newCandidateValue = NumericText.Text.Remove(NumericText.SelectionStart, NumericText.SelectionLength)
        .Insert(NumericText.CaretIndex, e.Text);
      e.Handled = !IsTextValidInput(newCandidateValue);
    }

    // Pasting cluster support

    public int PastingClusterPriority { get; set; }

    private string pastingClusterGroup = null;

    /// <summary>
    /// The dictionary is static, so group names are shared by every instance, and each name maps to
    /// one set of members.
    /// </summary>
    private static readonly Dictionary<string, PastingClusterTargetSet> pastingClusterTargetSets = new Dictionary<string, PastingClusterTargetSet>();

    /// <summary>
    /// The set holds weak references, so group membership doesn't keep a control alive. Entries
    /// whose control has been collected are dropped lazily by GetActiveTargets.
    /// </summary>
    private class PastingClusterTargetSet
    {
      readonly List<WeakReference<FloatingNumericUpDown>> items = new List<WeakReference<FloatingNumericUpDown>>();

      public void Add(FloatingNumericUpDown upDown)
      {
        items.Add(new WeakReference<FloatingNumericUpDown>(upDown));
      }

      /// <summary>
      /// Searches only live entries and removes the first match. It returns false when the control
      /// isn't in the set.
      /// </summary>
      public bool Remove(FloatingNumericUpDown upDown)
      {
        for (int i = 0; i < items.Count; i++)
        {
          if (items[i].TryGetTarget(out FloatingNumericUpDown item))
          {
            if (item == upDown)
            {
              items.RemoveAt(i);
              return true;
            }
          }
        }
        return false;
      }

      public List<FloatingNumericUpDown> GetActiveTargets()
      {
        List<FloatingNumericUpDown> result = new List<FloatingNumericUpDown>();
        int idx = 0;
        // idx advances only past a live entry, because RemoveAt shifts the next entry into the
        // current slot.
        while (idx < items.Count)
        {
          if (items[idx].TryGetTarget(out FloatingNumericUpDown item))
          {
            result.Add(item);
            ++idx;
          }
          else 
          {
            items.RemoveAt(idx);
          }
        }
        return result;
      }
    }

    public string PastingClusterGroup
    {
      get => pastingClusterGroup;
      set
      {
        // The control leaves its old group before joining the new one, so it is in at most one
        // set. Re-assigning the same name moves it to the end of that set's list.
        if (pastingClusterGroup != null && pastingClusterTargetSets.TryGetValue(pastingClusterGroup, out var currGroup))
        {
          currGroup.Remove(this);
        }
        pastingClusterGroup = value;
        if (pastingClusterGroup != null)
        {
          // The set for a name is created the first time the name is used.
          if (!pastingClusterTargetSets.TryGetValue(pastingClusterGroup, out var newGroup))
            pastingClusterTargetSets[pastingClusterGroup] = newGroup = new PastingClusterTargetSet();
          newGroup.Add(this);
        }
      }
    }

    private List<FloatingNumericUpDown> GetPastingClusterTargets()
    {
      var result = new List<FloatingNumericUpDown>();
      if (PastingClusterGroup != null && pastingClusterTargetSets.TryGetValue(PastingClusterGroup, out var g))
      {
        result = g.GetActiveTargets();
      }
      // Ordering is cyclic, starting from this control's priority. With base 2 and priorities 0,
      // 1, 2, 3, the unsigned differences are 4294967294, 4294967295, 0 and 1, giving the order 2,
      // 3, 0, 1.
      var priorityBase = (uint)PastingClusterPriority;
      result.Sort((a, b) =>
      {
        return ((uint)(a.PastingClusterPriority - priorityBase)) < 
          ((uint)(b.PastingClusterPriority - priorityBase))
          ? -1
          : 1;
      });
      return result;
    }

    private bool TryClusterPasting(string pastedValue)
    {
      // With no group the target list is empty. Because a split always yields at least one part,
      // this method then returns false.
      pastedValue = (pastedValue ?? "").Trim();

      // The Length > 1 checks stop a lone quote, which both starts and ends with itself, from
      // reaching Substring with length -1.
      if (
        (pastedValue.StartsWith("(") && pastedValue.EndsWith(")"))
        || (pastedValue.StartsWith("{") && pastedValue.EndsWith("}"))
        || (pastedValue.StartsWith("[") && pastedValue.EndsWith("]"))
        || (pastedValue.StartsWith("<") && pastedValue.EndsWith(">"))
        || (pastedValue.StartsWith("\"") && pastedValue.EndsWith("\"") && pastedValue.Length > 1)
        || (pastedValue.StartsWith("'") && pastedValue.EndsWith("'") && pastedValue.Length > 1)
        )
      {
        // Strip off the first and last char
        pastedValue = pastedValue.Substring(1, pastedValue.Length-2);
      }

      var targets = GetPastingClusterTargets();
      // Try to split the string, using a few separator candidates
      var separatorCandidates = new char[] { ',', ' ', '\t', '\n', '/', ';', '\\', '|', ':' };
      var numberSep = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
      // The decimal separator is removed from the candidates. In a culture that writes 1,5, the
      // text "1,5;2,5" therefore splits on ';' instead of breaking the numbers at commas.
      if (numberSep.Length == 1)
      {
        char numberSepAsChar = numberSep[0];
        separatorCandidates = separatorCandidates.Where(c => c != numberSepAsChar).ToArray();
      }

      // The first separator whose split gives exactly as many parts as there are targets, with
      // every part parsing, wins. For "1, 2" and two targets, ',' is tried first and yields "1"
      // and "2" after trimming.
      foreach (var separator in separatorCandidates)
      {
        var result = pastedValue.Split(separator).Select(s => s.Trim()).ToList();
        if (result.Count == targets.Count && !result.Any(s => !Double.TryParse(s, NumberStyles.Number, CultureInfo.CurrentCulture, out _)))
        {
          for (int i=0; i<result.Count; i++)
          {
            // Part i goes to target i in sorted order through that target's clamping setter, which
            // may raise its ValueChanged.
            targets[i].Value = Double.Parse(result[i], NumberStyles.Number, CultureInfo.CurrentCulture);
          }
          return true;
        }
      }

      return false;
    }

    private void NumericText_Pasting(object sender, DataObjectPastingEventArgs e)
    {
      if (e.DataObject.GetDataPresent(typeof(String)))
      {
        string text = (string)e.DataObject.GetData(typeof(String));
        text = (text ?? "").Trim();
        // Cluster pasting is tried first. Only if it fails is the text taken as a single number
        // for this control, and invalid text leaves Value unchanged.
        if (!TryClusterPasting(text))
        {
          if (IsTextValidInput(text) && Double.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out var value))
          {
            this.Value = value;
          }
        }
      }
      // The built-in paste is always cancelled, so pasted text never enters the text box directly;
      // any change arrives through Value.
      e.CancelCommand();
    }

    private void NumericText_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
      // Disallow spaces
      if (e.Key == Key.Space)
        e.Handled = true;
    }

    private void NumericText_OnPreviewDrop(object sender, DragEventArgs e)
    {
      string remainingText = this.NumericText.Text.Remove(
        this.NumericText.SelectionStart, this.NumericText.SelectionLength);
      var pos = e.GetPosition(this.NumericText);
      int posIndex = this.NumericText.GetCharacterIndexFromPoint(pos, true);
      // Shifts the drop index to account for moving the selected text out; a drop before the
      // selection keeps its index. Dragged text is used, not the drop's data.
      posIndex = (this.NumericText.SelectionStart < posIndex)
        ? posIndex - this.NumericText.SelectionLength
        : posIndex;
      string newValue = remainingText.Insert(posIndex, this.NumericText.SelectedText);
      // Handling the event when the result would be invalid stops the text box from performing the
      // drop.
      e.Handled = !this.IsTextValidInput(newValue);
    }

    #region Repeat Button Velocity Variables

    /// <summary>
    /// This is per-press state: it is reset on mouse-down and then advanced on every repeat tick by
    /// UpdateStepsPerInterval.
    /// </summary>
    private double currentVelocity;
    private double accelerateCounter;

    private void RepeatButton_OnMouseDown(object sender, MouseButtonEventArgs e)
    {
      currentVelocity = Velocity;
      accelerateCounter = AccelerationDelay;
    }

    #endregion
  }
}
