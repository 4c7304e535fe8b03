/*
 * Shows the route's price entries (PLU), one per departure/arrival pair of localities, in a
 * DataGrid backed by the Preturi collection. Route order rewrites Preturi itself into pair order,
 * while the departure and arrival sorts bind the grid to a separate sorted List. PreturiSortTraseu
 * records which of these is shown, and deletion is allowed only in route order. Generation adds
 * missing pairs, and PLUChanged reports generation, row deletion and a request to drop the whole
 * price set. Loaded and Unloaded attach and detach the grid's ItemsSource and the navigator's
 * DataGrid.
 */
namespace ECRNetManager
{
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Linq;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Input;
  using System.Windows.Media;
  using System.Windows.Data;
  using ECRData;

  /// <summary>
  /// Interaction logic for ucListaPLU.xaml
  /// </summary>
  public partial class ucListaPLU : UserControl
  {
    #region Members
    private Traseu mTraseul;
    private ObjectCollection<PLU> mPreturi;

    #region Dependency Property: PreturiSortTraseu
    /// <summary>
    /// Defaults to true, matching the route-order view that Preturi shows when it is assigned.
    /// </summary>
    public static readonly DependencyProperty PreturiSortTraseuProperty =
      DependencyProperty.Register("PreturiSortTraseu", typeof(bool), typeof(ucListaPLU), new PropertyMetadata(true));
    public bool PreturiSortTraseu
    {
      get { return (bool)GetValue(PreturiSortTraseuProperty); }
      set { SetValue(PreturiSortTraseuProperty, value); }
    }
    #endregion
    #endregion

    #region Constructor/(s)
    public ucListaPLU()
    {
      InitializeComponent();
      this.gridPreturi.Loaded += new RoutedEventHandler(GridPreturi_Loaded);
      this.gridPreturi.Unloaded += new RoutedEventHandler(GridPreturi_Unloaded);
    }
    #endregion
    #region Public/Private Methods

    void GridPreturi_Loaded(object sender, RoutedEventArgs e)
    {
      this.gridNavPreturi.DataGrid = this.gridPreturi;
      if (mPreturi != null)
      {
        gridPreturi.ItemsSource = mPreturi;
        // Count is one past the last PLU, so the selection goes to whatever row follows them, if
        // any; ScrollIntoView is guarded because SelectedItem may then be null.
        this.gridPreturi.SelectedIndex = this.mPreturi.Count;
        if (this.gridPreturi.SelectedItem != null)
          this.gridPreturi.ScrollIntoView(this.gridPreturi.SelectedItem);
      }
    }
    void GridPreturi_Unloaded(object sender, RoutedEventArgs e)
    {
      this.gridPreturi.ItemsSource = null;
      this.gridNavPreturi.DataGrid = null;
    }
    #region Traseu Changed
    public Traseu Traseul
    {
      get { return mTraseul; }
      set
      {
        mTraseul = value;
        if (mTraseul != null)
        {
          // The "loctraseu" resource is pointed at the route's localities; FindResource throws if
          // the key is not found.
          CollectionViewSource loctraseu = (CollectionViewSource)this.FindResource("loctraseu");
          loctraseu.Source = this.Traseul.Localitati;
        }
      }
    }
    #endregion

    #region Preturi changed
    public ObjectCollection<PLU> Preturi
    {
      get { return mPreturi; }
      set
      {
        mPreturi = value;
        if (mPreturi != null)
        {
          gridPreturi.ItemsSource = mPreturi;
          this.gridPreturi.SelectedIndex = this.mPreturi.Count;
        }
        else
          gridPreturi.ItemsSource = null;
      }
    }
    #endregion

    public void rbTraseuClick()
    {
      rbTraseu_Click(null, null);
    }

    private void rbTraseu_Click(object sender, RoutedEventArgs e)
    {
      PreturiSortTraseu = true;
      Mouse.OverrideCursor = Cursors.Wait;
      ObservableCollection<Localitate> localitati = this.Traseul.Localitati;
      PLU plu;
      List<PLU> preturiVizibile = new List<PLU>();
      // Visits pairs i < j in route order; with localities A, B, C this gives A-B, A-C, B-C, that
      // is n(n-1)/2 pairs, and only existing prices are collected, so no entries are created here.
      for (int i = 0; i < localitati.Count - 1; i++)
        for (int j = i + 1; j < localitati.Count; j++)
        {
          plu = Preturi.FirstOrDefault(p => p.IdPlec == localitati[i].Id && p.IdSos == localitati[j].Id);
          if (plu != null)
          {
            preturiVizibile.Add(plu);
          }
        }
      // A price that is missing, reversed or off the route makes the counts differ.
      // PreturiSortTraseu is already true at this point, so the grid goes back to Preturi itself
      // (not a sorted copy), where added rows are kept.
      if (preturiVizibile.Count != Preturi.Count)
      {
        this.gridPreturi.ItemsSource = this.Preturi;
        Mouse.OverrideCursor = null;
        System.Windows.MessageBox.Show("Preturile nu sunt sincronizate cu localitatile. Dati Generare.");
        return;
      }
      // Stays true only when every price already sits at its route-order position; if any position
      // differs, Preturi is cleared and refilled in pair order.
      bool modificat = true;
      for (int i = 0; i < preturiVizibile.Count; i++)
        if (!object.ReferenceEquals(preturiVizibile[i], Preturi[i])) 
        { 
          modificat = false; 
          break; 
        }
      if (!modificat)
      {
        // The grid is detached while Preturi is emptied and refilled, and reattached after.
        this.gridPreturi.ItemsSource = null;
        this.Preturi.Clear();
        foreach (PLU p in preturiVizibile)
          this.Preturi.Add(p);
      }
      this.gridPreturi.ItemsSource = this.Preturi;
      Mouse.OverrideCursor = null;
    }

    private void rbPlecare_Click(object sender, RoutedEventArgs e)
    {
      // Inner joins drop any price whose departure or arrival id is not among the route's
      // localities, so this view can hold fewer rows than Preturi.
      var res = from prt in Preturi
                           join lp in Traseul.Localitati on prt.IdPlec equals lp.Id
                           join lss in Traseul.Localitati on prt.IdSos equals lss.Id
                           select new { p = prt, lp = lp, lss = lss } into d
                orderby d.lp.Denumire, d.lss.Denumire
                select d.p;
      this.gridPreturi.ItemsSource = null;
      List<PLU> list = res.ToList();
      // The grid now shows a copy, not Preturi; PreturiSortTraseu false records this, and
      // gridPreturiDel refuses to delete in this state.
      this.gridPreturi.ItemsSource = list;
      PreturiSortTraseu = false;
    }

    private void rbSosire_Click(object sender, RoutedEventArgs e)
    {
      var res = from prt in Preturi
                           join lp in Traseul.Localitati on prt.IdPlec equals lp.Id
                           join lss in Traseul.Localitati on prt.IdSos equals lss.Id
                           select new { p = prt, lp = lp, lss = lss } into d
                orderby d.lss.Denumire, d.lp.Denumire
                select d.p;
      this.gridPreturi.ItemsSource = null;
      List<PLU> list = res.ToList();
      this.gridPreturi.ItemsSource = list;
      PreturiSortTraseu = false;
    }

    /// <summary>
    /// Adds a PLU for each pair i &lt; j that has none, with only the two ids set; new entries are
    /// appended at the end of Preturi, so existing entries keep their positions.
    /// </summary>
    private void btPreturiGen_Click(object sender, RoutedEventArgs e)
    {
      ObservableCollection<Localitate> localitati = this.Traseul.Localitati;
      PLU plu;
      Mouse.OverrideCursor = Cursors.Wait;
      for (int i = 0; i < localitati.Count - 1; i++)
        for (int j = i + 1; j < localitati.Count; j++)
        {
          plu = Preturi.FirstOrDefault(p => p.IdPlec == localitati[i].Id && p.IdSos == localitati[j].Id);
          if (plu == null)
          {
            plu = new PLU();
            plu.IdPlec = localitati[i].Id;
            plu.IdSos = localitati[j].Id;
            Preturi.Add(plu);
          }
        }
      // Resetting ItemsSource to null and back makes the grid rebuild from Preturi.
      this.gridPreturi.ItemsSource = null;
      this.gridPreturi.ItemsSource = Preturi;
      this.rbTraseu.IsChecked = true;
      PreturiSortTraseu = true;
      Mouse.OverrideCursor = null;
      if (PLUChanged != null)
        PLUChanged(this, false);
    }

    private void gridPreturi_LoadingRow(object sender, DataGridRowEventArgs e)
    {
      // Row headers are 1-based, so the first row shows "1".
      e.Row.Header = (e.Row.GetIndex() + 1).ToString();
    }

    private void gridPreturiDelKey(object sender, RoutedEventArgs e)
    {
      KeyEventArgs kvs = e as KeyEventArgs;
      if (kvs != null && kvs.Key == Key.Delete)
        gridPreturiDel(sender, e);
    }

    /// <summary>
    /// Runs from a cell or key event, climbs to the containing DataGridRow, and acts only when that
    /// row is part of the selection.
    /// </summary>
    private void gridPreturiDel(object sender, RoutedEventArgs e)
    {
      DataGridCell cell = sender as DataGridCell;
      DependencyObject tmpObj = sender as DependencyObject;

      while (tmpObj != null && !(tmpObj is DataGridRow))
        tmpObj = VisualTreeHelper.GetParent(tmpObj);

      if (tmpObj != null)
      {
        DataGridRow row = (DataGridRow)tmpObj;
        if (gridPreturi.SelectedItems.Count == 0 || !row.IsSelected) return;
        // A single selected item that is not a PLU ends the method, which keeps a one-item
        // selection that holds no price from reaching the dialogs.
        if (gridPreturi.SelectedItems.Count == 1)
        {
          object item = gridPreturi.SelectedItems[0];
          if (item.GetType() != typeof(PLU))
            return;
        }

        // Deletion removes from Preturi, which the grid shows only in route order; the sorted
        // views show a separate List.
        if (!rbTraseu.IsChecked.HasValue || !rbTraseu.IsChecked.Value)
        {
          System.Windows.MessageBox.Show("Selectati ordonare dupa traseu.");
          return;
        }
        bool del = true;
        if (System.Windows.MessageBox.Show("Stergeti preturile selectate ?", "ATENTIE", MessageBoxButton.YesNoCancel) != MessageBoxResult.Yes)
            del = false;
        if (del)
        {
          List<PLU> todel = new List<PLU>();
          foreach (Object o in gridPreturi.SelectedItems)
          {
            if (o.GetType() == typeof(PLU))
              todel.Add((PLU)o);
          }
          // The old selected index is clamped after removal; with 5 rows and index 4 deleted, 4
          // rows remain, 4 is not below 4, so index 3 is selected.
          int ixsel = gridPreturi.SelectedIndex;
          gridPreturi.ItemsSource = null;
          foreach (PLU p in todel)
            Preturi.Remove(p);
          gridPreturi.ItemsSource = Preturi;
          if (ixsel < gridPreturi.Items.Count)
            gridPreturi.SelectedIndex = ixsel;
          else
            gridPreturi.SelectedIndex = gridPreturi.Items.Count - 1;
          this.gridPreturi.ScrollIntoView(this.gridPreturi.SelectedItem, this.gridPreturi.Columns[2]);
          if (PLUChanged != null)
            PLUChanged(this, false);
        }
        // Focus returns to the grid also when the user answers No or Cancel.
        General.DataGridFocus(this.gridPreturi, 2);
      }
    }
    
    private void gridPreturiHd_Click(object sender, MouseEventArgs e)
    {
      General.DataGridRowHdErr_Click(sender, e);
    }

    /// <summary>
    /// deleted is true only from btDelete_Click and false after generation or row deletion.
    /// </summary>
    public event PLUChangedHandler PLUChanged;
    public delegate void PLUChangedHandler(ucListaPLU sender, bool deleted);
    #endregion

    /// <summary>
    /// Refuses while any price exists; after a Yes answer it only raises PLUChanged with deleted
    /// true, and the handler decides what to remove.
    /// </summary>
    private void btDelete_Click(object sender, RoutedEventArgs e)
    {
      if (Preturi.Count > 0)
      {
        System.Windows.MessageBox.Show("Lista de preturi nu este vida.");
        return;
      }
      MessageBoxResult res = System.Windows.MessageBox.Show("Se va sterge setul 2 de preturi ?", "", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
      if (res != MessageBoxResult.Yes) return;
      if (PLUChanged != null)
        PLUChanged(this, true);
    }
  }
}
