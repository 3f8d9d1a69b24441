/*
 * Two WPF binding converters: one narrows a width by a fixed margin, the other hides an element
 * when its bound flag is true.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Lanlevex.Companion.Controls;

/// A width less a 42-pixel margin, never below zero.
public sealed class LessMargin : IValueConverter {
    /// <summary>
    /// A non-double, or a width of 42 or less, yields 0. For example, 300 becomes 258.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is double width && width > 42 ? width - 42 : 0d;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// Collapsed for true, visible otherwise.
public sealed class InverseBoolVisibility : IValueConverter {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is true ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Only Collapsed maps back to true. Every other value, Hidden included, gives false.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value is Visibility visibility && visibility == Visibility.Collapsed;
}
