/*
 * Binds a ProjectMonitoringState to a bool, for example on a check box. Only Monitor reads as
 * true. Writing back turns true into Monitor and anything else into DoNotMonitor, so a None state
 * becomes DoNotMonitor after a round trip through false.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Jalsatro.WinClient.Converters
{
    public class ProjectMonitoringStateToBooleanConverter : IValueConverter
    {
        public static readonly ProjectMonitoringStateToBooleanConverter Default =
          new ProjectMonitoringStateToBooleanConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null throws, and a non-state value is treated as None and gives false.
            if (value == null)
            {
                throw new System.ComponentModel.InvalidEnumArgumentException();
            }

            // A boxed enum value casts to the nullable form, so a real state reaches the switch
            // unchanged.
            switch ((value as ProjectMonitoringState?) ?? ProjectMonitoringState.None)
            {
                case ProjectMonitoringState.None:
                case ProjectMonitoringState.DoNotMonitor:
                    return false;
                case ProjectMonitoringState.Monitor:
                    return true;
                default:
                    // Any other state value, including an undefined number cast to the enum,
                    // throws here.
                    throw new ArgumentOutOfRangeException();
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // False or a non-bool value maps back to DoNotMonitor, never to None.
            return ((value as bool?) ?? false)
                ? ProjectMonitoringState.Monitor
                : ProjectMonitoringState.DoNotMonitor;
        }
    }
}
