/*
 * Shows cash registers in two grids over the same ECRContext.ToateCasele collection. gridDisp
 * lists registers with no IdFirma; gridAlocate lists allocated ones, either all of them or only
 * those of the firm chosen in cmbFirme. gridDispUp and gridAlocateDn, also reached by Space, set
 * or clear IdFirma on the selected registers and save each one through SaveCasaMarcat. They then
 * re-apply both filters and reselect rows in both grids. The views are built on the first Loaded
 * event and need the DataContext to be an ECRContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Data;

using ECRData;

namespace ECRNetManager
{
    /// <summary>
    /// Interaction logic for ucCaseToate.xaml
    /// </summary>
    public partial class ucCaseToate : UserControl
    {
        /// <summary>
        /// Null until the first Loaded event, so it also marks the views as not built yet;
        /// caseAlocateFilter returns early while it is null.
        /// </summary>
        ListCollectionView caseAlocate = null;
        ListCollectionView caseDisp;
        public ucCaseToate()
        {
            InitializeComponent();
            // The views are built in Loaded rather than here because they need the ECRContext that
            // comes from DataContext.
            this.Loaded += new RoutedEventHandler(UcCaseToate_Loaded);
        }
        private void UcCaseToate_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can be raised more than once, and this guard keeps the views from being
            // rebuilt.
            if (caseAlocate == null)
            {
                // Two views over one collection give each grid its own filter, selection and
                // position.
                caseDisp = new ListCollectionView(ECRContext.ToateCasele);
                caseDispFilter();
                gridDisp.ItemsSource = caseDisp;

                caseAlocate = new ListCollectionView(ECRContext.ToateCasele);
                caseAlocateFilter();
                gridAlocate.ItemsSource = caseAlocate;

                // Clears the firm selection and applies the allocated filter, so the grid starts
                // by showing all allocated registers.
                chkToate_Checked(sender, e);
            }
        }

        private void caseDispFilter()
        {
            // Setting Filter refreshes the view, which is why this is called again after IdFirma
            // changes, even though the predicate is the same.
            caseDisp.Filter = x => {
                CasaMarcat cm = x as CasaMarcat;
                return !cm.IdFirma.HasValue;
            };
        }
        private void caseAlocateFilter()
        {
            if (caseAlocate == null) return;
            // The selected firm's id is captured by value in the lambda, so the filter must be
            // reassigned whenever the combo changes. chkToate is still read for each item. With no
            // firm selected the id stays -1.
            int idFirma = -1;
            if (cmbFirme.SelectedIndex >= 0)
            {
                Firma firma = (Firma)cmbFirme.SelectedItem;
                idFirma = firma.Id;
            }
            caseAlocate.Filter = x => {
                CasaMarcat cm = x as CasaMarcat;
                // Only allocated registers pass; with chkToate checked, every firm's registers are
                // shown, otherwise only those whose IdFirma equals the captured id.
                return cm.IdFirma.HasValue && (chkToate.IsChecked.Value || cm.IdFirma.Value == idFirma);
            };
        }
        public void Firmele(List<Firma> lsf)
        {
            // Firms with Id 1 are left out of the combo's source.
            List<Firma> sa = new List<Firma>();
            foreach (Firma f in lsf)
                if (f.Id != 1) sa.Add(f);
            CollectionViewSource firme = FindResource("firme") as CollectionViewSource;
            firme.Source = sa;
            // After the firm list is replaced, the combo is cleared and the grid shows all
            // allocated registers.
            chkToate.IsChecked = true;
            cmbFirme.SelectedIndex = -1;
        }

        private ECRContext ECRContext
        {
            get
            {
                // Returns null when the DataContext is not an ECRContext.
                ECRContext context = DataContext as ECRContext;
                return context;
            }
        }

        private void gridDispDelKey(object sender, RoutedEventArgs e)
        {
            KeyEventArgs k = e as KeyEventArgs;
            if (k != null && k.Key == Key.Delete)
                gridDispDel(sender, e);
        }
        private void gridDispDel(object sender, RoutedEventArgs e)
        {
            if (ECRContext == null) return;
            // General.DataGridDelRows is given the confirmation text, the collection and
            // BeforeDelCasaMarcat as the per-register callback. When it returns any rows, the grid
            // is unbound, filtered again and rebound.
            General.BeforeDeleteObject<CasaMarcat> bdo = new General.BeforeDeleteObject<CasaMarcat>(BeforeDelCasaMarcat);
            List<CasaMarcat> ls = General.DataGridDelRows<CasaMarcat>(sender, e, "Se vor sterge casele selectate ?", ECRContext.ToateCasele, bdo);
            if(ls.Count > 0)
            {
                gridDisp.ItemsSource = null;
                caseDispFilter();
                gridDisp.ItemsSource = caseDisp;
            }
        }
        private bool BeforeDelCasaMarcat(CasaMarcat cm)
        {
            // The state is kept so it can be restored when SaveCasaMarcat with true returns a
            // non-empty message. In that case false is returned after the message is shown.
            ObjectState os = cm.State;
            string rez = ECRContext.SaveCasaMarcat(cm, true);
            if (rez != "")
            {
                cm.State = os;
                MessageBox.Show(rez);
                return false;
            }
            cm.State = ObjectState.Unchanged;
            return true;
        }
        private void gridDisp_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            // Row headers are 1-based, so the row at index 0 shows "1".
            e.Row.Header = (e.Row.GetIndex() + 1).ToString();
        }
        private void gridDispHd_Click(object sender, MouseEventArgs e)
        {
            General.DataGridRowHdErr_Click(sender, e);
        }
        private void gridAlocateDnKey(object sender, RoutedEventArgs e)
        {
            KeyEventArgs k = e as KeyEventArgs;
            if (k != null && k.Key == Key.Space)
                gridAlocateDn(sender, e);
        }
        private void gridAlocateDn(object sender, RoutedEventArgs e)
        {
            DataGridRow dr = General.CurrentDataGridRow(sender);
            // Acts only when the row under the sender is selected. A pending edit is committed
            // first, and if the row is still editing afterwards, the commit was rejected and
            // nothing is moved.
            if (dr == null || !dr.IsSelected) return;

            if (dr.IsEditing)
            {
                gridAlocate.CommitEdit(DataGridEditingUnit.Row, true);
                if (dr.IsEditing) return;
            }
            // The old position is used after the move to select a neighbour.
            int index = gridAlocate.SelectedIndex;
            CasaMarcat csS = null;
            foreach (object oi in gridAlocate.SelectedItems)
            {
                CasaMarcat cm = oi as CasaMarcat;
                if (cm != null)
                {
                    // Each register is edited and saved on its own. A failed save calls
                    // CancelEdit, restores the cursor, shows the message and goes on with the next
                    // selected item.
                    cm.BeginEdit();
                    cm.IdFirma = null;
                    try
                    {
                        Mouse.OverrideCursor = Cursors.Wait;
                        ECRContext.SaveCasaMarcat(cm, false);
                        cm.EndEdit();
                        // Holds the last register that saved successfully; it is selected in
                        // gridDisp once it has moved there.
                        csS = cm;
                    }
                    catch (Exception x)
                    {
                        cm.CancelEdit();
                        Mouse.OverrideCursor = null;
                        MessageBox.Show(x.Message);
                    }
                }
            }
            Mouse.OverrideCursor = null;
            // Re-applying both filters moves the freed registers from the allocated view to the
            // unallocated one.
            caseDispFilter();
            caseAlocateFilter();
            if (csS != null)
            {
                CasaMarcat rowSel = null;
                // Keeps the selection at the same position. For example, with index 3 and 3 items
                // left, Items[2], the last one, is selected.
                if (index < gridAlocate.Items.Count)
                    rowSel = gridAlocate.Items[index] as CasaMarcat;
                else if (gridAlocate.Items.Count > 0)
                    rowSel = gridAlocate.Items[gridAlocate.Items.Count - 1] as CasaMarcat;
                if (rowSel != null)
                {
                    gridAlocate.SelectedItem = rowSel;
                    gridAlocate.ScrollIntoView(rowSel);
                }
                gridDisp.SelectedItem = csS;
                gridDisp.ScrollIntoView(csS);
            }
        }
        private void gridDispUpKey(object sender, RoutedEventArgs e)
        {
            KeyEventArgs k = e as KeyEventArgs;
            if (k != null && k.Key == Key.Space)
                gridDispUp(sender, e);
        }
        private void gridDispUp(object sender, RoutedEventArgs e)
        {
            DataGridRow dr = General.CurrentDataGridRow(sender);
            if (dr == null || !dr.IsSelected) return;
            CasaMarcat cm = dr.DataContext as CasaMarcat;
            // A firm must be chosen before registers can be allocated.
            if (cm != null && cmbFirme.SelectedItem == null)
            {
                MessageBox.Show("Nu este selectata nici o firma");
                return;
            }
            if (dr.IsEditing)
            {
                gridDisp.CommitEdit(DataGridEditingUnit.Row, true);
                if (dr.IsEditing) return;
            }

            int index = gridDisp.SelectedIndex;
            Firma firma = (Firma) cmbFirme.SelectedItem;
            CasaMarcat csS = null;
            foreach (object oi in gridDisp.SelectedItems)
            {
                cm = oi as CasaMarcat;
                if (cm != null)
                {
                    cm.BeginEdit();
                    cm.IdFirma = firma.Id;
                    try
                    {
                        Mouse.OverrideCursor = Cursors.Wait;
                        ECRContext.SaveCasaMarcat(cm, false);
                        cm.EndEdit();
                        csS = cm;
                    }
                    catch (Exception x)
                    {
                        cm.CancelEdit();
                        Mouse.OverrideCursor = null;
                        MessageBox.Show(x.Message);
                    }
                }
            }
            Mouse.OverrideCursor = null;
            if (csS == null) return;

            caseDispFilter();
            caseAlocateFilter();
            cm = null;
            // The bounds here use Count - 1 and Count - 2. For example, with 5 items and index 4,
            // the index is not below 4, so Items[3] is selected.
            if (index < gridDisp.Items.Count - 1)
                cm = gridDisp.Items[index] as CasaMarcat;
            else if (gridDisp.Items.Count > 1)
                cm = gridDisp.Items[gridDisp.Items.Count - 2] as CasaMarcat;
            if (cm != null)
            {
                gridDisp.SelectedItem = cm;
                gridDisp.ScrollIntoView(cm);
            }
            // The last register that moved is selected and shown in the allocated grid.
            gridAlocate.SelectedItem = csS;
            gridAlocate.ScrollIntoView(csS);
        }

        private void gridDisp_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataGrid dg = sender as DataGrid;
        }
        /// <summary>
        /// Walks up the visual tree from the clicked element to its DataGridRow and returns that
        /// row's CasaMarcat, or null when the sender is not inside a row.
        /// </summary>
        private CasaMarcat curCasaMarcat(object sender, RoutedEventArgs e)
        {
            DependencyObject d = sender as DependencyObject;
            while (d != null && d is DataGridRow == false)
            {
                d = System.Windows.Media.VisualTreeHelper.GetParent(d);
            }
            if (d != null)
            {
                CasaMarcat te = (d as DataGridRow).DataContext as CasaMarcat;
                return te;
            }
            return null;
        }

        private void btbusPass_Click(object sender, RoutedEventArgs e)
        {
            CasaMarcat cm = curCasaMarcat(sender, e);
            if (cm == null)
            {
                // With no register under the button, the clipboard is set to an empty string.
                Clipboard.SetText("");
                return;
            }
            string spwd;
            // A null Pwd leaves the field empty, giving "NS;HTTP;busPass;;".
            if (cm.Pwd != null)
                spwd = "NS;HTTP;busPass;" + cm.Pwd + ";";
            else spwd = "NS;HTTP;busPass;;";
            Clipboard.SetText(spwd);
            spwd = Clipboard.GetText();
        }
        private void btbusSave_Click(object sender, RoutedEventArgs e)
        {
            CasaMarcat cm = curCasaMarcat(sender, e);
            if (cm == null)
            {
                Clipboard.SetText("");
                return;
            }
            string s = "NS;HTTP;SAVE;";
            Clipboard.SetText(s);
            s = Clipboard.GetText();
        }
        private void btbusRead_Click(object sender, RoutedEventArgs e)
        {
            CasaMarcat cm = curCasaMarcat(sender, e);
            if (cm == null)
            {
                Clipboard.SetText("");
                return;
            }
            string s = "NG;HTTP;busPass;"; 
            Clipboard.SetText(s);
            s = Clipboard.GetText();
        }

        private void cmbFirme_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The firm combo and chkToate are kept opposite: picking a firm unchecks "all", and
            // clearing the firm checks it.
            if (cmbFirme.SelectedItem != null)
                chkToate.IsChecked = false;
            else chkToate.IsChecked = true;
            caseAlocateFilter();
        }

        private void chkToate_Checked(object sender, RoutedEventArgs e)
        {
            // Guards calls made before the cmbFirme field is assigned.
            if (cmbFirme == null) return;
            // Clearing the combo can raise cmbFirme_SelectionChanged, which also keeps chkToate
            // checked and filters again.
            cmbFirme.SelectedIndex = -1;
            caseAlocateFilter();
        }

        private void bt2000_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string s;
                RandomNumberGenerator r = RandomNumberGenerator.Create();
                byte[] buf = new byte[4];
                for (int n = 1; n <= -1; n++)
                {
                    s = "SH" + string.Format("{0:00000000}", n);
                    CasaMarcat cm = ECRContext.ToateCasele.FirstOrDefault(x => General.StringCompare(x.Serie, s, true));
                    if (cm == null)
                    {
                        cm = new CasaMarcat() { State = ObjectState.Added, Serie = s };
                        string tro = "";
                        for (int i = 1; i <= 8; i++)
                        {
                            r.GetBytes(buf);
                            int a = (int)(BitConverter.ToUInt32(buf, 0) % 62);
                            if (a < 10)
                                tro += ((char)(48 + a)).ToString();
                            else if (a < 36)
                                tro += ((char)(65 + (a - 10))).ToString();
                            else tro += ((char)(97 + (a - 36))).ToString();
                        }
                        cm.Pwd = tro;
                        ECRContext.SaveCasaMarcat(cm, false);
                    }
                }
            }
            catch(Exception x)
            {
                // Any exception, including one from SaveCasaMarcat, is shown in a message box.
                MessageBox.Show(x.Message);
            }

        }
    }
}
