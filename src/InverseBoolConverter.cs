/*
 * Negates a bool in both directions. A non-bool value gives true when converting and false when
 * converting back.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace InsulationResistanceOnlineMonitor
{
    public class InverseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool) return !(bool)value;
            return true;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool) return !(bool)value;
            return false;
        }
    }
}
