/*
 * Shows a TimeSpan as hours:minutes and parses typed text into a time of day from 00:00 to 23:59.
 * Blank or invalid input gives a zero TimeSpan.
 */
using System;
using System.Windows.Data;

namespace ECRNetManager.Model
{
    public class TimespanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
                                System.Globalization.CultureInfo culture)
        {
                // The escaped colon is needed in TimeSpan custom formats. "hh" shows only the
                // hours component, so 1.02:30 displays as "02:30".
                return string.Format("{0:hh\\:mm}", value);

        }

        public object ConvertBack(object value, Type targetType, object parameter,
                                    System.Globalization.CultureInfo culture)
        {
            if (string.IsNullOrWhiteSpace((string)value))
            {
                return new TimeSpan(0);
            }
            string sa = (string)value;
            sa = sa.Trim();
            string sb;
            // Turns each run of spaces into one colon, so "8 30" and "8  30" both become "8:30".
            int j = sa.IndexOf(" ");
            while (j >= 0)
            {
                sb = sa.Substring(j).Trim();
                sa = sa.Substring(0, j) + ":" + sb;
                j = sa.IndexOf(" ");
            }

            string[] ss = sa.Split(':');
            if (ss.Length == 0)
                return new TimeSpan(0);
            // A single number is read as an hour from 0 to 23, so "9" gives 09:00.
            if (ss.Length == 1)
            {
                int i;
                if (int.TryParse(ss[0], out i))
                {
                    if (i >= 0 && i <= 23)
                        return new TimeSpan(i, 0, 0);
                }
                return new TimeSpan(0);
            }
            else
            {
                // Only the first two parts are used, so "8:30:15" gives 08:30. Hours must be 0 to
                // 23 and minutes 0 to 59, or the result is zero.
                int h,m;
                if (int.TryParse(ss[0], out h))
                    if (int.TryParse(ss[1], out m))
                        if (h>=0 && h<=23 && m>=0 && m<=59)
                            return new TimeSpan(h, m, 0);
                return new TimeSpan(0);
            }
        }

    }
}
