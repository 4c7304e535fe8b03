/*
 * Binding converter that returns true when the bound value is not a boxed int, null included, and
 * false for any int; ConvertBack always returns false.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows;

namespace ECRNetManager
{
    public class TraseuFaraCasa : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var wim = value as int? ;
            return wim == null ? true : false;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return false;
        }
    }
}
