/*
 * Shows numbers as percentages with two decimals and parses typed text back into a decimal
 * fraction, accepting a comma or a period as the decimal separator.
 */
using System.Globalization;
using System.Windows.Data;

namespace ECRNetManager.Model
{
    public class PercentConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            // The "%" format multiplies by 100, so 0.125 shows as "12.50%".
            return string.Format("{0:0.00%}", value);
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            string ss = (string)value;
            // Blank text is read as zero.
            if (string.IsNullOrWhiteSpace(ss))
                return decimal.Zero;
            bool percentage = false;

            ss = ss.Trim();
            if (ss.EndsWith("%"))
            {
                percentage = true;
                ss = ss.Substring(0, ss.Length - 1);
            }
            decimal d;
            // Scans back over the trailing digits to the last non-digit. If that is a comma or
            // period it becomes the decimal point and other separators before it are dropped, so
            // "1.234,5" becomes "1234.5".
            int i = ss.Length - 1;
            while (i >= 0)
            {
                if (!char.IsDigit(ss[i]))
                {

                    break;
                }
                --i;
            }
            if (i >= 0 && (ss[i] == ',' || ss[i] == '.'))
            {
                string sl = ss.Substring(0, i);
                sl = sl.Replace(",", "");
                sl = sl.Replace(".", "");
                string sc = ss.Substring(i + 1);
                ss = sl + "." + sc;


            }

            if (decimal.TryParse(ss, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out d))
            {
                // Divides by 100 when a "%" was typed or the number is 1 to 100 inclusive. So
                // "12.5" gives 0.125, while "0.5" and "150" stay as they are. Text that does not
                // parse gives zero.
                if (percentage || (d >= 1 && d <= 100))
                    d /= 100;
                return d;
            }
            else
                return decimal.Zero;
        }
    }

}
