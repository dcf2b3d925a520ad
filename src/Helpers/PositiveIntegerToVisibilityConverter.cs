using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SchoolBell.Windows.Helpers;

/// <summary>
/// Shows the element when the bound integer is greater than zero, otherwise collapses it.
/// </summary>
public sealed class PositiveIntegerToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed int counts; long, string or null collapse the element even if positive.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is int i && i > 0 ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
