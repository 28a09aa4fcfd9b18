/*
 * Binding converter that shows a double in the current culture and reads typed text back in the
 * current culture first, then in the invariant culture.
 */
using System;
using System.Windows.Controls;
using System.Windows.Data;
using System.Globalization;

namespace GeodeWPF.Utils
{
    [ValueConversion(typeof(string), typeof(double))]
	public class CultureAwareStringToDoubleConverter : IValueConverter
	{
	  public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	  {
	    // The bound value must be a boxed double, or the cast throws.
	    double d = (double) value;
	    return d.ToString(CultureInfo.CurrentCulture);
	  }

	  public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	  {
	    string v = (string) value;
	    // to avoid exceptions being thrown in Text Boxes such as "1.", returns ValidationResult instead of double
	    double d;
	    // Example: under a culture whose decimal separator is a comma, "1.5" fails the first parse
	    // because Float does not allow group separators, then yields 1.5 through the invariant
	    // culture.
	    if (double.TryParse(v, NumberStyles.Float, CultureInfo.CurrentCulture, out d) ||
	        double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
	      return d;

	    return new ValidationResult(false, "Invalid number format.");
	  }
	}
}
