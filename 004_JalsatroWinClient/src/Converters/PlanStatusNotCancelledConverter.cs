/*
 * Returns false only when the bound value's text, lowercased, equals "cancelled". Null and every
 * other value give true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Jalsatro.WinClient.Converters
{
    public class PlanStatusNotCancelledConverter : IValueConverter
    {
        public static PlanStatusNotCancelledConverter Instance = new PlanStatusNotCancelledConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return true;
            }
            // Any type works because its ToString result is compared, so "Cancelled" and
            // "CANCELLED" both give false.
            return value.ToString().ToLower() != "cancelled";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
