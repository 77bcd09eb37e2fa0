/*
 * Turns a bound boolean into a WPF Visibility for one-way bindings. true shows the element. false,
 * a null value or any non-bool value hides it. Hiding keeps the element's layout space. Converting
 * back always yields null, so two-way bindings cannot push a Visibility back into the source.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TDPManager.MVVM
{
    /// <summary>
    /// Converts a bool to a Visibility.
    /// </summary>
    [ValueConversion(typeof(bool), typeof(Visibility))]
    public sealed class BoolToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Converts:
        /// true to Visibility.Visible
        /// false to Visibility.Hidden
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool ret = false;
            // A null value fails both type tests, so ret keeps its default and the element ends up
            // Hidden.
            if (value is bool)
                ret = (bool)value;
            else if (value is bool?)
            {
                bool? vnullable = (bool?)value;
                ret = vnullable.HasValue ? vnullable.Value : false;
            }

            return (ret) ? Visibility.Visible : Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
