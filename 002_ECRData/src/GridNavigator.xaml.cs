/*
 * Tracks the row and column of an attached DataGrid and offers jumps to its first and last row.
 * Assigning DataGrid subscribes to the grid's current-cell and selection events, and both lead
 * into MGrid_CurrentCellChanged. That handler stores the column position in curColumn and
 * publishes the one-based row position through ItemIndex. MovePos jumps to the first or last item,
 * keeping the column of the first selected cell, and then GridFocus moves focus back to the
 * remembered column or the nearest visible one. The count label changes only when UpdateItemsCount
 * is called.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ECRData
{
   /// <summary>
   /// Interaction logic for GridNavigator.xaml
   /// </summary>
   public partial class GridNavigator : UserControl
   {
      private DataGrid mGrid;

      public GridNavigator()
      {
         InitializeComponent();
         curColumn = 0;
      }

      /// <summary>
      /// Change callback for LabelCountVisible; false gives Hidden rather than Collapsed, so the
      /// label keeps its space in the layout.
      /// </summary>
      private static void lbCountVisChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
      {
         GridNavigator gn = d as GridNavigator;
         if ((bool)e.NewValue)
            gn.lbCount.Visibility = Visibility.Visible;
         else
            gn.lbCount.Visibility = Visibility.Hidden;
      }

      public bool LabelCountVisible
      {
         get { return (bool)GetValue(LabelCountVisibleProperty); }
         set { SetValue(LabelCountVisibleProperty, value); }
      }

      public DataGrid DataGrid
      {
         get => mGrid;
         set
         {
            mGrid = value;
            if (value != null)
            {
               mGrid.CurrentCellChanged += MGrid_CurrentCellChanged;
               mGrid.SelectionChanged += MGrid_SelectionChanged;
               var csv = this.FindResource("items") as CollectionViewSource;
            }
         }
      }

      /// <summary>
      /// Selection changes reuse the current-cell handler so that ItemIndex also follows the
      /// selection; that handler never reads its event args, so passing null works.
      /// </summary>
      private void MGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
      {
         MGrid_CurrentCellChanged(sender, null);
      }

      private int curColumn;
      /// <summary>
      /// Takes the row from CurrentItem, or from SelectedItem when there is no current item; e.g.
      /// an item at position 4 in Items gives ItemIndex 5. When neither is set, ItemIndex keeps its
      /// previous value.
      /// </summary>
      private void MGrid_CurrentCellChanged(object sender, EventArgs e)
      {
         var item = mGrid.CurrentCell;
         // Remembers the column that GridFocus returns to, by its position in Columns (not its
         // DisplayIndex, which changes when the user reorders the columns).
         if (mGrid.CurrentCell.Column != null)
            curColumn = mGrid.Columns.IndexOf(mGrid.CurrentCell.Column);
         object curobj = null;
         if (mGrid.CurrentItem != null)
            curobj = mGrid.CurrentItem;
         else
            curobj = mGrid.SelectedItem;

         if (curobj != null)
         {
            int i = mGrid.Items.IndexOf(curobj);
            ItemIndex = i + 1;
         }
      }

      /// <summary>
      /// The binding has no source, so it reads SelectedIndex from lbCurrent's DataContext.
      /// </summary>
      private static void OnSetDataGrid(DependencyObject d, DependencyPropertyChangedEventArgs e)
      {
         GridNavigator sender = d as GridNavigator;
         // setting a simple binding on Text for lbCurrent
         // to display the current grid row index - no special code required
         Binding binding = new Binding("SelectedIndex");
         sender.lbCurrent.SetBinding(TextBlock.TextProperty, binding);
      }

      /// <summary>
      /// Turns a zero-based index into a one-based number for display, e.g. 0 becomes 1;
      /// ConvertBack returns null, so it only works one way.
      /// </summary>
      public class SelectedIndex1 : IValueConverter
      {
         public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
         {
            return (int)value + 1;
         }

         public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
         {
            return null;
         }
      }

      /// <summary>
      /// One-based position of the current row; the default of 0 means no row has been reported
      /// yet.
      /// </summary>
      public static readonly DependencyProperty ItemIndexProperty =
            DependencyProperty.Register("ItemIndex", typeof(int), typeof(GridNavigator), new FrameworkPropertyMetadata(0));

      public static readonly DependencyProperty LabelCountVisibleProperty =
            DependencyProperty.Register("LabelCountVisible", typeof(bool), typeof(GridNavigator),
               new FrameworkPropertyMetadata(false,  new PropertyChangedCallback(lbCountVisChanged)));

      public int ItemIndex
      {
         get { return (int)GetValue(ItemIndexProperty); }
         set { SetValue(ItemIndexProperty, value); }
      }

      /// <summary>
      /// Shows "0" when no grid is attached.
      /// </summary>
      public void UpdateItemsCount()
      {
         if (mGrid == null || mGrid.Items == null)
            lbCount.Content = "0";
         else
            lbCount.Content = mGrid.Items.Count.ToString();
      }

      /// <summary>
      /// Needs DataGrid to be set, because mGrid is read without a null check; it does nothing when
      /// the grid has no current or selected row.
      /// </summary>
      public void GridFocus()
      {
         if (mGrid.SelectedItem == null && mGrid.CurrentItem == null)
            return;
         // The search runs forward from the remembered column first; e.g. with five columns,
         // curColumn 3 and columns 3 and 4 hidden, the forward pass ends at 5, and the backward
         // pass below then finds column 2.
         int indx = curColumn;
         if (indx < 0)
            indx = 0;
         // find the first visible cell
         while (indx < mGrid.Columns.Count)
            if (mGrid.Columns[indx].Visibility != Visibility.Visible)
               indx++;
            else
               break;
         // if the cell wasn't found,
         // start from the end
         if (indx >= mGrid.Columns.Count)
         {
            indx = curColumn;
            while (indx >= 0)
               if (mGrid.Columns[indx].Visibility != Visibility.Visible)
                  indx--;
               else
                  break;
         }
         // finally if we have a cell that is visible and valid
         if (indx >= 0 && indx < mGrid.Columns.Count)
         {
            General.DataGridFocus(mGrid, indx);
         }
      }

      /// <summary>
      /// pLast chooses the last item over the first. IndexOf returns -1 when there is no selected
      /// cell column, and in that case the current cell is left unchanged.
      /// </summary>
      private void MovePos(bool pLast)
      {
         if (mGrid == null || mGrid.Items.Count == 0)
            return;
         int indx = 0;
         if (mGrid.SelectedCells.Count > 0)
            indx = mGrid.Columns.IndexOf(mGrid.SelectedCells[0].Column);
         object item;
         if (pLast)
            item = mGrid.Items[mGrid.Items.Count - 1];
         else
            item = mGrid.Items[0];
         // Full-row grids move by SelectedItem; other grids move CurrentItem and replace
         // SelectedCells with the single new cell.
         if (mGrid.SelectionUnit != DataGridSelectionUnit.FullRow)
            mGrid.CurrentItem = item;
         else
            mGrid.SelectedItem = item;
         if (item != null && indx >= 0)
         {
            mGrid.CurrentCell = new DataGridCellInfo(item, mGrid.Columns[indx]);
            if (mGrid.SelectionUnit != DataGridSelectionUnit.FullRow)
            {
               mGrid.SelectedCells.Clear();
               mGrid.SelectedCells.Add(mGrid.CurrentCell);
            }
            // Scrolls the target row and column into view before GridFocus moves focus to it.
            mGrid.ScrollIntoView(item, mGrid.Columns[indx]);
         }
         GridFocus();
      }

      private void btFirst_Click(object sender, RoutedEventArgs e)
      {
         MovePos(false);
      }

      private void btLast_Click(object sender, RoutedEventArgs e)
      {
         MovePos(true);
      }
   }
}
