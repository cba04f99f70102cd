/*
 * Turns a bound value into true when it is non-null and false when it is null. The shared Default
 * instance can be used from markup, and ConvertBack throws, so only one-way bindings work.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Jalsatro.WinClient.Converters
{
    public class NullToBooleanConverter : IValueConverter
    {
        public static readonly NullToBooleanConverter Default = new NullToBooleanConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
