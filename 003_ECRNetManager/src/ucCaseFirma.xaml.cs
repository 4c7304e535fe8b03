/*
 * A WPF user control that lists the CasaMarcat items of the current ECRContext and edits the
 * Traseu and User lists assigned to the selected one. Selecting a row in gridCase loads the
 * assigned lists through ECRContext.GetCasaTraseeUsers into gridCasaTras and gridCasaSoferii. The
 * "trasee" and "soferi" CollectionViewSource resources show the unassigned candidates through two
 * filters. The assign and remove handlers build a comma-separated list of the whole intended
 * assignment and upload it, and change the local collections only after the upload returns.
 * CaseRefresh loads dbparams, which sets the per-case user limit and the sort checkbox, and the
 * sortTrasee flag keeps the checkbox handler idle while code changes the box.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;

using ECRData;

namespace ECRNetManager {
    /// <summary>
    /// Interaction logic for ucCaseFirma.xaml
    /// </summary>
    public partial class ucCaseFirma : UserControl {
        public delegate void SelectionCasaChangedEvent(CasaMarcat cm);
        /// <summary>
        /// Raised after every gridCase selection change with the selected CasaMarcat, or with null
        /// when nothing usable is selected or the context has no IdFirma.
        /// </summary>
        public event SelectionCasaChangedEvent SelectionCasaChanged;
        public delegate void ShowTraseuWinEvent(Traseu tr);
        /// <summary>
        /// Raised on a double-click of a route row; the control hands the Traseu to its host and
        /// opens nothing itself.
        /// </summary>
        public event ShowTraseuWinEvent ShowTraseuWin;
        /// <summary>
        /// First DBParams row for the firm, set by CaseRefresh; it stays null when there are no
        /// rows or loading fails, and then gridSoferUp applies no user limit.
        /// </summary>
        private DBParams dbparams;
        /// <summary>
        /// While false, chkTraseeCasaSortTrasee_Click returns at once, so state changes made by
        /// code in CaseRefresh and in the click rollback are not posted.
        /// </summary>
        private bool sortTrasee = true;

        public ucCaseFirma() {
            InitializeComponent();

            // Resource binding waits for Loaded, when DataContext may already hold the ECRContext.
            this.Loaded += UcCaseFirma_Loaded;
            navGridCase.DataGrid = gridCase;
        }

        /// <summary>
        /// Yields null both when DataContext is unset and when it is some other type, so callers
        /// only need to test for null.
        /// </summary>
        private ECRContext ECRContext {
            get {
                if(DataContext == null)
                    return null;
                return DataContext as ECRContext;
            }
        }

        /// <summary>
        /// Rebinds the "case" view to the context's CaseMarcat collection and reloads the firm
        /// parameters. It does nothing if the resource or the context is missing.
        /// </summary>
        public void CaseRefresh() {
            CollectionViewSource cvs;

            cvs = FindResource("case") as CollectionViewSource;
            if(cvs != null && ECRContext  != null) {
                cvs.Source = ECRContext.CaseMarcat;
                cvs.View.Refresh();
                // Kept false while the checkbox is set below and restored afterwards, even after a
                // failure, so the click handler ignores anything raised in between.
                sortTrasee = false;
                dbparams = null;
                try {
                    // If IdFirma is null, .Value throws here, and the catch only disables the
                    // checkbox.
                    List<DBParams> lst = ECRContext.GetDBParams(ECRContext.IdFirma.Value);
                    chkTraseeCasaSortTrasee.IsEnabled = true;
                    // With no parameter rows the checkbox is disabled and dbparams stays null.
                    if(lst.Count == 0)
                        chkTraseeCasaSortTrasee.IsEnabled = false;
                    else {
                        // A null TraseeCasaSortTrasee counts as unchecked.
                        if(lst[0].TraseeCasaSortTrasee.HasValue && lst[0].TraseeCasaSortTrasee.Value)
                            chkTraseeCasaSortTrasee.IsChecked = true;
                        else
                            chkTraseeCasaSortTrasee.IsChecked = false;
                        dbparams = lst[0];
                    }
                }
                catch(Exception) {
                    // On any failure dbparams keeps the null set above, so no user limit applies.
                    chkTraseeCasaSortTrasee.IsEnabled = false;
                }
                sortTrasee = true;
            }
        }

        /// <summary>
        /// The selected gridCase row, or null when there is none or it is not a CasaMarcat.
        /// </summary>
        public CasaMarcat CasaCurenta {
            get {
                if(gridCase.SelectedItem == null)
                    return null;
                return gridCase.SelectedItem as CasaMarcat;
            }
        }

        /// <summary>
        /// Each resource is bound only while its Source is still null. Loaded can fire more than
        /// once, and this check stops a second Filter handler from being attached.
        /// </summary>
        private void UcCaseFirma_Loaded(object sender, RoutedEventArgs e) {
            CollectionViewSource cvs2;
            CollectionViewSource cvst;
            CollectionViewSource cvss;

            cvs2 = FindResource("case") as CollectionViewSource;
            if(cvs2 != null && cvs2.Source == null && ECRContext != null) {
                // CaseRefresh may already have set this source, and then it is left alone.
                cvs2.Source = ECRContext.CaseMarcat;
            }

            cvst = FindResource("trasee") as CollectionViewSource;
            if(cvst != null && cvst.Source == null && ECRContext != null) {
                cvst.Source = ECRContext.Trasee;
                // Vcst_Filter needs a gridCase selection, so this view is refreshed from the
                // selection handler.
                cvst.Filter += Vcst_Filter;
            }
            cvss = FindResource("soferi") as CollectionViewSource;
            if(cvss != null && cvss.Source == null && ECRContext != null) {
                cvss.Source = ECRContext.Users;
                cvss.Filter += Vcss_Filter;
            }
        }

        private void gridCase_SelectionChanged(object sender, SelectionChangedEventArgs e) {


            // Cleared first so that an early return or a failed load does not leave the previous
            // case's lists on screen.
            gridCasaTras.ItemsSource = null;
            gridCasaSoferii.ItemsSource = null;
            if(ECRContext == null || ECRContext.IdFirma.HasValue == false) {
                if(SelectionCasaChanged != null)
                    SelectionCasaChanged(null);
                return;
            }

            CasaMarcat cm;
            cm = null;

            if(gridCase.SelectedItem != null) {
                cm = gridCase.SelectedItem as CasaMarcat;
                if(cm != null) {
                    try {
                        Mouse.OverrideCursor = Cursors.Wait;
                        ObservableCollection<Traseu> traseeCasa = new ObservableCollection<Traseu>();
                        ObservableCollection<User> soferiCasa = new ObservableCollection<User>();
                        // Fills both new collections through ref for the firm and the case id.
                        ECRContext.GetCasaTraseeUsers(ECRContext.IdFirma.Value, cm.Id, ref traseeCasa, ref soferiCasa);
                        this.gridCasaTras.ItemsSource = traseeCasa;
                        this.gridCasaSoferii.ItemsSource = soferiCasa;

                        // labellocRefresh reads gridCasaTras.ItemsSource, so it must run after the
                        // assignment above.
                        labellocRefresh();
                        Mouse.OverrideCursor = null;
                    }
                    catch(Exception ex) {
                        Mouse.OverrideCursor = null;
                        // After a failure both grids stay empty, but SelectionCasaChanged is still
                        // raised with the case.
                        MessageBox.Show(ex.Message, "Eroare acces date");
                    }
                }
            }
            if(SelectionCasaChanged != null)
                SelectionCasaChanged(cm);
            // Refreshing runs both candidate filters again; they depend only on gridCase having a
            // selection, not on which case it is.
            if(gridCase.SelectedItem != null) {
                CollectionViewSource cvs;
                cvs = FindResource("trasee") as CollectionViewSource;
                cvs.View.Refresh();
                cvs = FindResource("soferi") as CollectionViewSource;
                cvs.View.Refresh();
            }
            // Preselects the first row of each grid when it has one.
            if(gridCasaTras.Items.Count > 0)
                gridCasaTras.SelectedIndex = 0;
            if(gridToateTras.Items.Count > 0)
                gridToateTras.SelectedIndex = 0;

            if(gridCasaSoferii.Items.Count > 0)
                gridCasaSoferii.SelectedIndex = 0;
            if(gridTotiSoferii.Items.Count > 0)
                gridTotiSoferii.SelectedIndex = 0;


        }

        /// <summary>
        /// Accepts a route only if it is active and not assigned to any case (IdCasa null); with no
        /// case selected it accepts nothing.
        /// </summary>
        private void Vcst_Filter(object sender, FilterEventArgs e) {
            if(gridCase.SelectedItem == null) {
                e.Accepted = false;
                return;
            }
            Traseu tr = e.Item as Traseu;
            if(tr == null) {
                e.Accepted = false;
                return;
            }
            e.Accepted = tr.Activ && (tr.IdCasa == null);
        }

        /// <summary>
        /// Accepts a user who is Actual, is Sofer or Casier, and has no IdCasa; with no case
        /// selected it accepts nothing.
        /// </summary>
        private void Vcss_Filter(object sender, FilterEventArgs e) {
            if(gridCase.SelectedItem == null) {
                e.Accepted = false;
                return;
            }
            User us = e.Item as User;
            if(us == null) {
                e.Accepted = false;
                return;
            }
            e.Accepted = us.Actual && ((us.Sofer) || (us.Casier)) && (us.IdCasa == null);
        }

        /// <summary>
        /// Sets labelloc to the route count of the case and the locality count returned by the
        /// GetNrLocCasa call. For example, 3 routes and a reply of "12" give "Trasee: 3;
        /// Localitati: 12".
        /// </summary>
        void labellocRefresh() {

            try {
                Mouse.OverrideCursor = Cursors.Wait;
                string result;
                if(gridCase.SelectedItem == null)
                    result = "Trasee: 0; Localitati: 0";
                else {
                    CasaMarcat cm = gridCase.SelectedItem as CasaMarcat;
                    // Taken from gridCasaTras, so the count is that of the list loaded by the
                    // selection handler.
                    ObservableCollection<Traseu> tract = this.gridCasaTras.ItemsSource as ObservableCollection<Traseu>;

                    HttpApi h = new HttpApi();
                    h.AddParameter("token", this.ECRContext.token);
                    h.AddParameter("idFirma", this.ECRContext.IdFirma.Value.ToString());
                    h.AddParameter("idcasa", cm.Id.ToString());
                    result = h.Get(ECRContext.UriApi, "GetNrLocCasa");
                    // A reply starting with "eroare" in any letter case becomes an exception, and
                    // the catch shows its text. Other non-numeric replies count as 0 localities.
                    if(result.Length >= 6 && String.Compare(result.Substring(0, 6), "eroare", true) == 0)
                        throw new Exception(result);
                    int r;
                    if(!int.TryParse(result, out r))
                        r = 0;
                    result = "Trasee: " + tract.Count.ToString() + "; Localitati: " + r.ToString();
                }
                this.labelloc.Text = result;
                Mouse.OverrideCursor = null;
            }
            catch(Exception ex) {
                Mouse.OverrideCursor = null;
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Joins the assigned users as id-slot pairs. For example, user 7 in slot 1 and user 9 with
        /// no IdUserCasa give "7-1,9-".
        /// </summary>
        string GetListaUsers() {
            string sUsers = "";
            foreach(var it in gridCasaSoferii.Items) {
                User us = it as User;
                if(us != null) {
                    if(sUsers.Length > 0)
                        sUsers += ",";
                    sUsers += us.Id.ToString() + "-";
                    if(us.IdUserCasa.HasValue) {
                        sUsers += us.IdUserCasa.Value.ToString();
                    }
                }
            }
            return sUsers;
        }

        /// <summary>
        /// Only the Space key forwards to the assign action; other keys are ignored.
        /// </summary>
        private void gridSoferUpKey(object sender, RoutedEventArgs e) {
            var arg = e as KeyEventArgs;
            if(arg != null && arg.Key == Key.Space)
                gridSoferUp(sender, e);
        }

        /// <summary>
        /// Adds the selected candidate users to the case. Each new user gets the lowest free
        /// IdUserCasa slot, and the whole list is then uploaded.
        /// </summary>
        private void gridSoferUp(object sender, RoutedEventArgs e) {
            if(gridCase.SelectedItem == null) {
                MessageBox.Show("Nu este selectata nici o casa");
                return;
            }
            CasaMarcat cm = gridCase.SelectedItem as CasaMarcat;
            if(cm == null) {
                MessageBox.Show("Nu este selectata nici o casa");
                return;
            }
            // Acts only when the row found from sender is itself selected.
            DataGridRow r = General.CurrentDataGridRow(sender);
            if(r == null || r.IsSelected == false)
                return;

            List<User> lstUsers = new List<User>();
            foreach(object obj in gridCasaSoferii.Items)
                lstUsers.Add((User)obj);
            // Ascending slot order with null slots first; the gap search below relies on this
            // order.
            lstUsers.Sort((x, y) => nullableintcompare(x.IdUserCasa, y.IdUserCasa));

            string sUsers = GetListaUsers();

            List<User> lstToUpload = new List<User>();
            foreach(object it in gridTotiSoferii.SelectedItems) {
                User us = it as User;
                if(us != null) {
                    // The count includes users added earlier in this loop. For example, with a
                    // limit of 3, two assigned users and two selected, the first is added and the
                    // second stops the loop with the message. Users already added are still
                    // uploaded.
                    if((dbparams != null) && (dbparams.MaxUserCasa.HasValue) && (lstUsers.Count >= dbparams.MaxUserCasa)) {
                        MessageBox.Show("Nr maxim de user este " + dbparams.MaxUserCasa.ToString());
                        break;
                    }

                    if(sUsers.Length > 0)
                        sUsers += ",";
                    // Finds the first gap in the slots. Slots 1,2,4 give nCrtId 1, then 2, then
                    // break at 4 (4-2>1), so the new slot is 3. Slots 1,2,3 give 4, and an empty
                    // list gives 1. Null slots are skipped.
                    int nCrtId = 0;
                    for(int i = 0; i < lstUsers.Count; i++) {
                        if((lstUsers[i].IdUserCasa.HasValue) && (lstUsers[i].IdUserCasa.Value - nCrtId > 1)) {
                            break;
                        }
                        if(lstUsers[i].IdUserCasa.HasValue)
                            nCrtId = lstUsers[i].IdUserCasa.Value;
                    }
                    // The slot is written onto the candidate User object before the upload.
                    us.IdUserCasa = nCrtId + 1;
                    sUsers += us.Id.ToString() + "-" + us.IdUserCasa;
                    lstToUpload.Add(us);
                    lstUsers.Add(us);
                    // Re-sorted so the next candidate in this loop sees the slot just taken.
                    lstUsers.Sort((x, y) => nullableintcompare(x.IdUserCasa, y.IdUserCasa));
                }
            }
            try {
                Mouse.OverrideCursor = Cursors.Wait;

                // Sends the full assignment, existing users plus new ones, not only the additions.
                ECRContext.UploadCasaMarcatUsers(ECRContext.IdFirma.Value, cm.Id, sUsers);
                Mouse.OverrideCursor = null;
                ObservableCollection<User> t = (ObservableCollection<User>)gridCasaSoferii.ItemsSource;
                User crt = null;
                // Local collections change only after the upload returns. Setting IdCasa makes
                // Vcss_Filter drop these users from the candidate view on the refresh below.
                foreach(User us in lstToUpload) {
                    us.IdCasa = cm.Id;
                    t.Add(us);
                    crt = us;
                }
                CollectionViewSource cvs;
                cvs = FindResource("soferi") as CollectionViewSource;
                cvs.View.Refresh();
                // The last added user is selected and scrolled into view.
                if(crt != null) {
                    gridCasaSoferii.SelectedItem = crt;
                    gridCasaSoferii.ScrollIntoView(crt);
                }
            }
            catch(Exception ex) {
                Mouse.OverrideCursor = null;
                MessageBox.Show(ex.Message, "Eroare salvare date");
            }
        }

        /// <summary>
        /// Orders nullable ints with nulls before any value; two nulls are equal.
        /// </summary>
        private int nullableintcompare(int? x, int? y) {
            if((!x.HasValue) && (!y.HasValue))
                return 0;
            if(!x.HasValue)
                return -1;
            if(!y.HasValue)
                return 1;
            if(x.Value < y.Value)
                return -1;
            else if(x.Value == y.Value)
                return 0;
            else
                return 1;
        }

        /// <summary>
        /// Only Space forwards to the remove action.
        /// </summary>
        private void gridSoferDnKey(object sender, RoutedEventArgs e) {
            var arg = e as KeyEventArgs;
            if(arg != null && arg.Key == Key.Space)
                gridSoferDn(sender, e);
        }

        /// <summary>
        /// Removes the selected users from the case by uploading the list of the users that are not
        /// selected.
        /// </summary>
        private void gridSoferDn(object sender, RoutedEventArgs e) {
            if(gridCase.SelectedItem == null) {
                MessageBox.Show("Nu este selectata nici o casa");
                return;
            }
            CasaMarcat cm = gridCase.SelectedItem as CasaMarcat;
            if(cm == null) {
                MessageBox.Show("Nu este selectata nici o casa");
                return;
            }
            DataGridRow r = General.CurrentDataGridRow(sender);
            if(r == null || r.IsSelected == false)
                return;

            // Only Yes goes on; both No and Cancel abort.
            if(MessageBox.Show("Se vor sterge din casa soferii/casierii selectati ?", "Atentie", MessageBoxButton.YesNoCancel) != MessageBoxResult.Yes)
                return;

            string sUsers = "";
            List<User> lstUsersTodelete = new List<User>();
            // The kept users keep their current slots and are not renumbered. Gaps left here are
            // filled later by the gap search in gridSoferUp.
            foreach(object obj in gridCasaSoferii.Items) {
                User u = obj as User;
                if(u != null) {
                    if(gridCasaSoferii.SelectedItems.Contains(obj) == false) {
                        if(sUsers.Length > 0)
                            sUsers += ",";
                        sUsers += u.Id.ToString() + "-";
                        if(u.IdUserCasa.HasValue)
                            sUsers += u.IdUserCasa.Value.ToString();
                    }
                    else
                        lstUsersTodelete.Add(u);
                }
            }
            try {
                Mouse.OverrideCursor = Cursors.Wait;
                ECRContext.UploadCasaMarcatUsers(ECRContext.IdFirma.Value, cm.Id, sUsers);
                Mouse.OverrideCursor = null;
                ObservableCollection<User> t = (ObservableCollection<User>)gridCasaSoferii.ItemsSource;
                User crt = null;
                // Clearing IdCasa and IdUserCasa lets these users pass Vcss_Filter again. The last
                // removed user is then selected in gridTotiSoferii.
                foreach(User u in lstUsersTodelete) {
                    u.IdCasa = null;
                    u.IdUserCasa = null;
                    t.Remove(u);
                    crt = u;
                }
                CollectionViewSource cvs;
                cvs = FindResource("soferi") as CollectionViewSource;
                cvs.View.Refresh();
                if(crt != null) {
                    gridTotiSoferii.SelectedItem = crt;
                    gridTotiSoferii.ScrollIntoView(crt);
                }
            }
            catch(Exception ex) {
                Mouse.OverrideCursor = null;
                MessageBox.Show(ex.Message, "Eroare salvare date");
            }
        }

        /// <summary>
        /// Uploads the current order of gridCasaTras for the case. On failure it shows the error,
        /// and the local order stays as moved.
        /// </summary>
        private void SaveTraseeCasa(int idCasa) {
            string sTrasee = GetListaTrasee();
            try {
                Mouse.OverrideCursor = Cursors.Wait;
                ECRContext.UploadCasaMarcatTrasee(ECRContext.IdFirma.Value, idCasa, sTrasee);
                Mouse.OverrideCursor = null;
            }
            catch(Exception ex) {
                Mouse.OverrideCursor = null;
                MessageBox.Show(ex.Message, "Eroare salvare date");
            }
        }

        /// <summary>
        /// Moves the selected assigned route up one place and saves the new order. For example,
        /// index 2 is removed and reinserted at 1, and the selection follows it.
        /// </summary>
        private void btTrasUp_Click(object sender, RoutedEventArgs e) {
            if(gridCase.SelectedItem == null) {
                MessageBox.Show("Nu este selectata nici o casa");
                return;
            }
            CasaMarcat cm = gridCase.SelectedItem as CasaMarcat;
            if(cm == null) {
                MessageBox.Show("Nu este selectata nici o casa");
                return;
            }
            // No selection, or the first row, leaves nothing to move.
            if(gridCasaTras.SelectedItem == null || gridCasaTras.SelectedIndex == 0)
                return;
            ObservableCollection<Traseu> lstTrasee = (ObservableCollection<Traseu>)gridCasaTras.ItemsSource;
            int nCrt = gridCasaTras.SelectedIndex;
            Traseu t = lstTrasee[nCrt];
            lstTrasee.RemoveAt(nCrt);
            lstTrasee.Insert(nCrt - 1, t);
            gridCasaTras.SelectedIndex = nCrt - 1;
            SaveTraseeCasa(cm.Id);
        }

        private void btTrasDn_Click(object sender, RoutedEventArgs e) {
            if(gridCase.SelectedItem == null) {
                MessageBox.Show("Nu este selectata nici o casa");
                return;
            }
            CasaMarcat cm = gridCase.SelectedItem as CasaMarcat;
            if(cm == null) {
                MessageBox.Show("Nu este selectata nici o casa");
                return;
            }
            // The last row cannot move down.
            if(gridCasaTras.SelectedItem == null || gridCasaTras.SelectedIndex >= gridCasaTras.Items.Count - 1)
                return;
            ObservableCollection<Traseu> lstTrasee = (ObservableCollection<Traseu>)gridCasaTras.ItemsSource;
            int nCrt = gridCasaTras.SelectedIndex;
            Traseu t = lstTrasee[nCrt];
            lstTrasee.RemoveAt(nCrt);
            lstTrasee.Insert(nCrt + 1, t);
            gridCasaTras.SelectedIndex = nCrt + 1;
            SaveTraseeCasa(cm.Id);
        }

        /// <summary>
        /// Joins route ids in the order gridCasaTras shows them, for example "5,8,2". That order is
        /// what the up and down buttons save.
        /// </summary>
        string GetListaTrasee() {
            string sTrasee = "";
            foreach(var it in gridCasaTras.Items) {
                Traseu us = it as Traseu;
                if(us != null) {
                    if(sTrasee.Length > 0)
                        sTrasee += ",";
                    sTrasee += us.Id;
                }
            }
            return sTrasee;
        }

        /// <summary>
        /// Only Space forwards to the add-route action.
        /// </summary>
        private void gridTrasUpKey(object sender, RoutedEventArgs e) {
            var arg = e as KeyEventArgs;
            if(arg != null && arg.Key == Key.Space)
                gridTrasUp(sender, e);

        }

        /// <summary>
        /// Appends the selected candidate routes after the existing ones and uploads the combined
        /// list; routes have no count limit.
        /// </summary>
        private void gridTrasUp(object sender, RoutedEventArgs e) {
            if(gridCase.SelectedItem == null) {
                MessageBox.Show("Nu este selectata nici o casa");
                return;
            }
            CasaMarcat cm = gridCase.SelectedItem as CasaMarcat;
            if(cm == null) {
                MessageBox.Show("Nu este selectata nici o casa");
                return;
            }
            DataGridRow r = General.CurrentDataGridRow(sender);
            if(r == null || r.IsSelected == false)
                return;

            string sTrasee = GetListaTrasee();
            List<Traseu> lstTraseeUploaded = new List<Traseu>();
            foreach(var it in gridToateTras.SelectedItems) {
                Traseu t = it as Traseu;
                if(t != null) {
                    if(sTrasee.Length > 0)
                        sTrasee += ",";
                    sTrasee += t.Id;
                    lstTraseeUploaded.Add(t);
                }
            }
            try {
                Mouse.OverrideCursor = Cursors.Wait;
                ECRContext.UploadCasaMarcatTrasee(ECRContext.IdFirma.Value, cm.Id, sTrasee);
                Mouse.OverrideCursor = null;

                ObservableCollection<Traseu> lstTrasee = (ObservableCollection<Traseu>)gridCasaTras.ItemsSource;
                Traseu crtTrasee = null;
                // Setting IdCasa makes Vcst_Filter hide these routes from the candidate view after
                // the refresh.
                foreach(Traseu t in lstTraseeUploaded) {
                    t.IdCasa = cm.Id;
                    lstTrasee.Add(t);
                    crtTrasee = t;
                }
                CollectionViewSource cvs;
                cvs = FindResource("trasee") as CollectionViewSource;
                cvs.View.Refresh();
                if(crtTrasee != null) {
                    gridCasaTras.SelectedItem = crtTrasee;
                    gridCasaTras.ScrollIntoView(crtTrasee);
                }
                // Recounts routes and localities after the change.
                labellocRefresh();
            }
            catch(Exception ex) {
                Mouse.OverrideCursor = null;
                MessageBox.Show(ex.Message, "Eroare salvare date");
            }
        }

        /// <summary>
        /// Only Space forwards to the remove-route action.
        /// </summary>
        private void gridTrasDnKey(object sender, RoutedEventArgs e) {
            var arg = e as KeyEventArgs;
            if(arg != null && arg.Key == Key.Space)
                gridTrasDn(sender, e);
        }

        /// <summary>
        /// Removes the selected routes from the case by uploading the ids of the routes that are
        /// not selected, in their current order.
        /// </summary>
        private void gridTrasDn(object sender, RoutedEventArgs e) {

            if(gridCase.SelectedItem == null) {
                MessageBox.Show("Nu este selectata nici o casa");
                return;
            }
            CasaMarcat cm = gridCase.SelectedItem as CasaMarcat;
            if(cm == null) {
                MessageBox.Show("Nu este selectata nici o casa");
                return;
            }
            DataGridRow r = General.CurrentDataGridRow(sender);
            if(r == null || r.IsSelected == false)
                return;

            // Only Yes goes on; both No and Cancel abort.
            if(MessageBox.Show("Se vor sterge din casa traseele selectate ?", "Atentie", MessageBoxButton.YesNoCancel) != MessageBoxResult.Yes)
                return;

            string sTrasee = "";
            List<Traseu> lstTraseeTodelete = new List<Traseu>();
            foreach(object obj in gridCasaTras.Items) {
                Traseu t = obj as Traseu;
                if(t != null) {
                    if(gridCasaTras.SelectedItems.Contains(obj) == false) {
                        if(sTrasee.Length > 0)
                            sTrasee += ",";
                        sTrasee += t.Id;
                    }
                    else
                        lstTraseeTodelete.Add(t);
                }
            }
            try {
                Mouse.OverrideCursor = Cursors.Wait;
                ECRContext.UploadCasaMarcatTrasee(ECRContext.IdFirma.Value, cm.Id, sTrasee);
                Mouse.OverrideCursor = null;
                ObservableCollection<Traseu> t = (ObservableCollection<Traseu>)gridCasaTras.ItemsSource;
                Traseu crt = null;
                foreach(Traseu tr in lstTraseeTodelete) {
                    // With IdCasa cleared the route passes Vcst_Filter again, and the last one
                    // removed is selected in gridToateTras.
                    tr.IdCasa = null;
                    t.Remove(tr);
                    crt = tr;
                }
                CollectionViewSource cvs;
                cvs = FindResource("trasee") as CollectionViewSource;
                cvs.View.Refresh();
                if(crt != null) {
                    gridToateTras.SelectedItem = crt;
                    gridToateTras.ScrollIntoView(crt);
                }
                labellocRefresh();
            }
            catch(Exception ex) {
                Mouse.OverrideCursor = null;
                MessageBox.Show(ex.Message, "Eroare salvare date");
            }
        }

        /// <summary>
        /// Works from the clicked row's DataContext, so it only raises ShowTraseuWin for rows bound
        /// to a Traseu.
        /// </summary>
        private void GridTrasee_DoubleClick(object sender, MouseButtonEventArgs e) {
            DataGridRow dr = sender as DataGridRow;
            if(dr == null)
                return;
            Traseu tr = dr.DataContext as Traseu;
            if(tr != null)
                if(ShowTraseuWin != null)
                    ShowTraseuWin(tr);
        }

        /// <summary>
        /// Posts the new checkbox state to UpdateTraseeCasaSortTrasee as "True" or "False". A reply
        /// starting with "eroare", in any case, counts as a failure.
        /// </summary>
        private void chkTraseeCasaSortTrasee_Click(object sender, RoutedEventArgs e) {
            if(!sortTrasee)
                return;
            try {
                var h = new HttpApi();
                h.AddParameter("token", ECRContext.token);
                h.AddParameter("idFirma", ECRContext.IdFirma.Value.ToString());
                h.AddParameter("pval", chkTraseeCasaSortTrasee.IsChecked.Value.ToString());
                string result = h.Post(ECRContext.UriApi, "UpdateTraseeCasaSortTrasee", "");
                if(result.Length >= 6 && String.Compare(result.Substring(0, 6), "eroare", true) == 0)
                    throw new Exception(result);
            }
            catch(Exception ex) {
                // On failure the checkbox is toggled back while sortTrasee is false, so the
                // display again matches the last saved value, and the error is then shown.
                sortTrasee = false;
                chkTraseeCasaSortTrasee.IsChecked = !chkTraseeCasaSortTrasee.IsChecked;
                sortTrasee = true;
                MessageBox.Show(ex.Message);
            }
        }
    }
}
