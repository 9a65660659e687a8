/*
 * Maps a bound bool to Visible or Collapsed and back, never to Hidden. A value that is not a bool,
 * null included, counts as false.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BrandInstaller.Views.Converters;

/// <summary>
/// Converts bool to Visibility. Supports "Invert" in parameter to flip behavior.
/// </summary>
public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var boolValue = value is bool b && b;
        var invert = parameter is string s && s.Equals("Invert", StringComparison.OrdinalIgnoreCase);
        if (invert) boolValue = !boolValue;
        return boolValue ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Both Hidden and Collapsed read back as false; the Invert parameter is matched without
        // regard to case.
        var visible = value is Visibility v && v == Visibility.Visible;
        var invert = parameter is string s && s.Equals("Invert", StringComparison.OrdinalIgnoreCase);
        return invert ? !visible : visible;
    }
}
