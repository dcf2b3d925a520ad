/*
 * A one-way WPF converter that collapses the element for true and shows it for false, null or any
 * value that is not a bool.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SchoolBell.Windows.Helpers;

/// <summary>Inverse of <see cref="System.Windows.Controls.BooleanToVisibilityConverter"/>.</summary>
public sealed class InverseBooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
