/*
 * Turns a bool into a delete icon for display: true loads delete.png, false loads deleteno.png,
 * and other types give null. The conversion is one-way.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ECRNetManager.Model
{
    public class DelImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            string ss;
            if (value.GetType() == typeof(bool))
            {
                bool s = (bool)value;
                if (s)
                    ss = "delete.png";
                else
                    ss = "deleteno.png";
            }
            else
                return null;
            System.Windows.Media.Imaging.BitmapImage imageSource = new System.Windows.Media.Imaging.BitmapImage();
            imageSource.BeginInit();
            // The pack URI loads the image from the application's image resource folder.
            imageSource.UriSource = new Uri("pack://application:,,,/image/" + ss, UriKind.Absolute);
            imageSource.EndInit();
            return imageSource;
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            // Icons cannot be turned back into bools.
            throw new NotImplementedException();
        }
    }

}
