using System;
using System.Globalization;
using System.Windows.Data;

namespace ECRData
{
   public class DecimalConverter : IValueConverter
   {
      /// <summary>
      /// Converts decimal to string value
      /// convert parameter can be a number format
      /// like 0.00 - then result is formatted as 
      /// 0.00 - otherwise '0.00' is used as
      /// default
      /// </summary>
      /// <param name="value"></param>
      /// <param name="targetType"></param>
      /// <param name="parameter"></param>
      /// <param name="culture"></param>
      /// <returns></returns>
      public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      {
         // A null value gives null, so the bound text shows nothing.
         if (value == null)
            return null;
         if (parameter != null)
         {
            string format;
            try
            {
               // The parameter becomes a composite format item, e.g. "0.00" gives "{0:0.00}"; if
               // formatting throws, the default format below is used.
               format = string.Format("{{0:{0}}}", parameter);
               return string.Format(format, value);
            }
            catch (Exception)
            {
            }
         }

         // No provider is passed, so the current thread culture picks the decimal separator.
         return string.Format("{0:0.00}", value);
      }

      public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
      {
         string strValue = (string)value;
         // Empty text gives zero for a plain decimal target and null for a nullable one.
         if (string.IsNullOrWhiteSpace(strValue) && targetType != null)
         {
            Type u = Nullable.GetUnderlyingType(targetType);
            if (u == null)
               return decimal.Zero;
            else
               return null;
         }
         bool perc = false;
         strValue = strValue.Trim();
         // A trailing % marks a percentage, so "12.5%" gives 0.125. A parameter ending in %
         // applies the same scaling to text typed without the sign.
         if (strValue.EndsWith("%"))
         {
            perc = true;
            strValue = strValue.Substring(0, strValue.Length - 1);
         }
         else
            if (parameter != null && parameter.GetType() == typeof(string))
            {
               string parValue = (string)parameter;
               parValue = parValue.Trim();
               if (parValue.EndsWith("%"))
                  perc = true;
            }

         // this does the necessary conversion from a localized format to a standard format
         int last = strValue.Length - 1;
         // Skip trailing digits to find the last non-digit. A final ',' or '.' is the decimal
         // separator and any earlier ones are thousands separators. "1.234,56" and "1,234.56" both
         // become "1234.56", and "1,234" becomes "1.234".
         for (; last >= 0; last--)
         {
            if (!char.IsDigit(strValue[last]))
               break;
         }
         // if it has , or . as the last char BUT there's no more chars after that then
         // it adds proper conversion here
         if (last >= 0 && (strValue[last] == ',' || strValue[last] == '.'))
         {
            // remove decimals from the base value
            string baseValue = strValue.Substring(0, last);

            // remove any thousands , or . that are
            // still part of the numeric value
            baseValue = baseValue.Replace(",", "");
            baseValue = baseValue.Replace(".", "");

            string decStr = strValue.Substring(last + 1);

            // reconstruct a decimal value that's usable in .NET
            strValue = baseValue + "." + decStr;
         }
         // now try to parse it back
         decimal dec;
         // After normalization the text parses with the invariant culture. The percent scaling
         // applies only when parsing succeeds.
         if (decimal.TryParse(strValue, System.Globalization.NumberStyles.Number,
             System.Globalization.CultureInfo.InvariantCulture, out dec))
         {
            if (perc)
               dec = dec / 100;
            return dec;
         }

         // Unparseable text yields zero, even for nullable targets.
         return decimal.Zero;
      }
   }
}
