/*
 * Shows a bound collection only when it has items. The value gets Visible only if it casts to an
 * enumerable of reference-type items and holds at least one element; null, empty sequences and
 * other values collapse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Jalsatro.WinClient.Converters
{
    public class CollectionToVisibilityConverter : IValueConverter
    {
        public static CollectionToVisibilityConverter Instance = new CollectionToVisibilityConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var list = value as IEnumerable<object>;
            if (list == null)
            {
                return Visibility.Collapsed;
            }

            // Any() stops at the first element, so a long sequence is not walked in full.
            return list.Any() ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // ConvertBack throws, so this converter only works on one-way bindings.
            throw new NotImplementedException();
        }
    }
}
