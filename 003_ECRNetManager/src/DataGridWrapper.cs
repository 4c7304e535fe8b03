/*
 * Holds a DataGrid in a dependency property; ReturValidation reads it through its Grid wrapper to
 * find the selected row and the row above it.
 */
using System.Windows.Controls;
using System.Windows;

namespace ECRNetManager
{
    public class DataGridWrapper : DependencyObject
    {
        public static readonly DependencyProperty dataGridProperty = DependencyProperty.Register("dataGrid", typeof(DataGrid), typeof(DataGridWrapper), new FrameworkPropertyMetadata(null));

        public DataGrid dataGrid
        {
            get { return (DataGrid)GetValue(dataGridProperty); }
            set { SetValue(dataGridProperty, value); }
        }
    }
}
