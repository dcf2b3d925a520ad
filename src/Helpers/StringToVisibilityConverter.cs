using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SchoolBell.Windows.Helpers;

/// <summary>Visible when the bound string has non-whitespace text; collapsed otherwise (the inline error row).</summary>
public sealed class StringToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Non-string values, including null, collapse the element.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
