/*
 * Holds a DataGridRow in a dependency property, so XAML can bind a row into objects such as
 * validation rules that are not in the visual tree.
 */
using System.Windows.Controls;
using System.Windows;

namespace ECRNetManager
{
    public class DataGridRowWrapper : DependencyObject
    {
        public static readonly DependencyProperty RowProperty = DependencyProperty.Register("Row", typeof(DataGridRow), typeof(DataGridRowWrapper), new FrameworkPropertyMetadata(null));

        public DataGridRow Row
        {
            get { return (DataGridRow)GetValue(RowProperty); }
            set { SetValue(RowProperty, value); }
        }
    }
}
