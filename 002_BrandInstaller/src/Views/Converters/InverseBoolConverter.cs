/*
 * Negates a bound bool in both directions; any other value, null included, is returned unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace BrandInstaller.Views.Converters;

public class InverseBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is bool b ? !b : value;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is bool b ? !b : value;
    }
}
