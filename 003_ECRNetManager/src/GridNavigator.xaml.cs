/*
 * Navigation bar tied to a DataGrid: assigning DataGrid binds ItemIndex one-way to the grid's
 * SelectedIndex through a converter that adds one, and listens to CurrentCellChanged to remember
 * the user's column. The first and last buttons move the grid's selection, then GridFocus puts
 * keyboard focus back into the selected row at the remembered column, or the nearest visible one,
 * through General.DataGridFocus.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Globalization;
using ECRData;

namespace ECRNetManager
{
    /// <summary>
    /// Interaction logic for GridNavigator.xaml
    /// </summary>
    public partial class GridNavigator : UserControl
    {
        /// <summary>
        /// Position in mGrid.Columns of the last current cell; starts at 0 and only changes when a
        /// cell that has a column becomes current.
        /// </summary>
        int curColumn;

        System.Windows.Controls.DataGrid mGrid;

        public static readonly DependencyProperty ItemsCountProperty =
            DependencyProperty.Register("ItemsCount", typeof(int), typeof(GridNavigator),
                new FrameworkPropertyMetadata((int)0));
        public static readonly DependencyProperty ItemIndexProperty =
            DependencyProperty.Register("ItemIndex", typeof(int), typeof(GridNavigator),
                new FrameworkPropertyMetadata((int)0));

        public GridNavigator()
        {
            InitializeComponent();
            curColumn = 0;
        }

        public DataGrid DataGrid
        {
            get
            {
                return mGrid;
            }
            set
            {
                mGrid = value;
                if (value != null)
                {
                    // The binding finds the grid by its Name, so the grid must carry a name this
                    // control can resolve; the converter turns the 0-based index into a 1-based
                    // one, e.g. SelectedIndex 4 shows as 5.
                    Binding myBinding = new Binding("SelectedIndex");
                    myBinding.ElementName = value.Name;
                    myBinding.Mode = BindingMode.OneWay;
                    myBinding.Converter = new SelectedIndex1();
                    SetBinding(GridNavigator.ItemIndexProperty, myBinding);

                    mGrid.CurrentCellChanged += new EventHandler<EventArgs>(MGrid_CurrentCellChanged);
                }
            }
        }
        void MGrid_CurrentCellChanged(object sender, EventArgs e)
        {
            DataGridCellInfo selCellInfo = mGrid.CurrentCell;
            // The column's position in Columns, which GridFocus indexes (not its DisplayIndex,
            // which changes when the user reorders the columns).
            if (selCellInfo.Column != null)
                curColumn = mGrid.Columns.IndexOf(selCellInfo.Column);
        }

        private static void OnSetDataGrid(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GridNavigator gridNavigator = d as GridNavigator;
            Binding myBinding = new Binding("SelectedIndex");

            gridNavigator.lbCount.SetBinding(TextBlock.TextProperty, myBinding);
        }

        public int ItemIndex
        {
            get { return (int)GetValue(GridNavigator.ItemIndexProperty); }
            set { SetValue(GridNavigator.ItemIndexProperty, value); }
        }


        public int ItemsCount
        {
            get { return (int)GetValue(GridNavigator.ItemsCountProperty); }
            set { SetValue(GridNavigator.ItemsCountProperty, value); }
        }

        public void GridFocus()
        {
            // Without a selected row there is nothing to focus; mGrid must already be assigned,
            // since it is dereferenced here.
            if (mGrid.SelectedItem == null)
                return;

            // Scans right from the remembered column for the first visible one; if that runs off
            // the end, scans left from the remembered column instead. Example: columns [visible,
            // hidden, hidden] with curColumn 1 give a right scan ending at 3, then a left scan
            // from 1 that stops at 0.
            int ix = curColumn;
            if (ix < 0)
                ix = 0;
            while (ix < mGrid.Columns.Count)
            {
                if (mGrid.Columns[ix].Visibility != Visibility.Visible)
                    ix++;
                else
                    break;
            }
            if (!(ix < mGrid.Columns.Count))
            {
                ix = curColumn;
                while (!(ix < 0))
                {
                    if (mGrid.Columns[ix].Visibility != Visibility.Visible)
                        ix--;
                    else
                        break;
                }
            }
            // ix is -1 here when every column is hidden, and then focus is left alone.
            if (ix >= 0 && ix < mGrid.Columns.Count)
            {
                General.DataGridFocus(mGrid, ix);
            }
        }

        void btFirst_Click(object sender, RoutedEventArgs e)
        {
            if (mGrid == null)
                return;
            mGrid.SelectedIndex = 0;
            GridFocus();
        }

        void btLast_Click(object sender, RoutedEventArgs e)
        {
            if (mGrid == null)
                return;
            // On an empty grid this is -1, which clears the selection, so GridFocus returns
            // without doing anything.
            int ix = mGrid.Items.Count - 1;
            mGrid.SelectedIndex = ix;
            GridFocus();
        }

        public class SelectedIndex1 : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // Shifts the 0-based SelectedIndex to a 1-based position for display; a cleared
                // selection of -1 shows as 0.
                return (int)value + 1;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return null;
            }
        }
    }
}
