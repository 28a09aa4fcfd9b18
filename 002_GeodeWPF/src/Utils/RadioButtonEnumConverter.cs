/*
 * Binds an enum-valued source to a radio button's IsChecked: Convert gives true when the value
 * equals ConverterParameter, and ConvertBack writes the parameter back when checked and returns
 * Binding.DoNothing when unchecked, leaving the source as it was.
 */
using System;
using System.Windows.Data;

namespace GeodeWPF.Utils
{
    public class RadioButtonEnumConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value.Equals(parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value.Equals(true) ? parameter : Binding.DoNothing;
        }
    }
}
