/*
 * The opposite of the collection visibility mapping. An enumerable of reference-type items with at
 * least one element collapses the target; null, an empty sequence, or a value that does not cast
 * to such an enumerable shows it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Jalsatro.WinClient.Converters
{
    public class InverseCollectionToVisibiltyConverter : IValueConverter
    {
        public static InverseCollectionToVisibiltyConverter Instance = new InverseCollectionToVisibiltyConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            IEnumerable<object> list = value as IEnumerable<object>;
            if (list == null)
            {
                return Visibility.Visible;
            }

            // For example, an empty list gives Visible and a one-item list gives Collapsed.
            return list.Any() ? Visibility.Collapsed: Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
