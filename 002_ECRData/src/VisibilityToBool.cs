/*
 * Turns a bool into a Visibility: true gives Visible, while false or null gives Hidden, so the
 * element keeps its layout space. ConvertBack throws, so it works one way only.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ECRData
{
   public class VisibilityToBool : IValueConverter
   {
      public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      {
         if (value == null)
            return Visibility.Hidden;
         if ((bool)value)
            return Visibility.Visible;
         return Visibility.Hidden;
      }

      public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
      {
         throw new NotSupportedException();
      }
   }
}
