/*
 * Runs the users grid, limiting what a non-admin sees and edits. Loaded binds the "users"
 * CollectionViewSource to ECRContext.Users, attaches the navigator and subscribes to context
 * changes, and Unloaded undoes the last two. RefreshCanUpdate sets gridUsers.CanUserAddRows from
 * the logged-in user's Admin flag. That property doubles as the admin flag read by the row filter,
 * the delete handlers and the column read-only setup. A key filter keeps the PIN column to digits
 * for drivers and cashiers. Deletion goes through General.DataGridDelRows, with BeforeDelUser
 * saving each removal first.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ECRData;
using System.Windows.Input;
using System.ComponentModel;


namespace ECRNetManager
{
    public partial class ucUsers
    {
        public ucUsers()
        {
            InitializeComponent();
            Loaded += UcUsers_Loaded;
            Unloaded += UcUsers_Unloaded;
            gridUsers.PreviewKeyDown += GridUsers_PreviewKeyDown;
        }

        private void GridUsers_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (gridUsers.CurrentCell == null) return; // daca e verificarea SelectedItem va fi null oricum si mai jos verificam selecteditem==null 
            if (gridUsers.CurrentCell.Column == null) return;
            User u = gridUsers.SelectedItem as User;
            if (u == null) return;
            // Users who are neither driver nor cashier get no key restriction.
            if ((!u.Sofer) && (!u.Casier)) return;

            string n = "CodPIN";
            string hd = gridUsers.CurrentCell.Column.Header as string;
            if (hd != null)
            {
                // Spaces and case are ignored in the header, so "Cod PIN" matches.
                if (string.Compare(n, hd.Replace(" ", ""), true) == 0)
                {
                    // digits 
                    if ((e.Key >= Key.D0) && (e.Key <= Key.D9)) return;
                    // numpad digits 
                    if ((e.Key >= Key.NumPad0) && (e.Key <= Key.NumPad9)) return;

                    // editing keys
                    if ((e.Key == Key.Tab) || (e.Key == Key.Return) || (e.Key == Key.Escape)
                        || (e.Key == Key.Left) || (e.Key == Key.Right) || (e.Key == Key.Back) || (e.Key == Key.Delete)
                        ) return;

                    // scroll
                    if ((e.Key == Key.Up) || (e.Key == Key.Down) || (e.Key == Key.PageUp) || (e.Key == Key.PageDown)) return;
                    // Any key not let through above is swallowed before the cell sees it.
                    e.Handled = true;
                }
            }
        }

        private void UcUsers_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaching here pairs with the attach in Loaded, so repeated load/unload cycles do
            // not stack subscriptions.
            navUsers.DataGrid = null;
            if (ECRContext != null) ECRContext.PropertyChanged -= ECRContext_PropertyChanged;
        }

        private void UcUsers_Loaded(object sender, RoutedEventArgs e)
        {
            CollectionViewSource cvs = FindResource("users") as CollectionViewSource;
            // The Source is set only on the first load, which also keeps the Filter handler from
            // being added twice.
            if ((cvs.Source == null) && (ECRContext != null))
            {
                cvs.Filter += Cvs_Filter;
                cvs.Source = ECRContext.Users;
            }
            navUsers.DataGrid = gridUsers;
            if (ECRContext != null) ECRContext.PropertyChanged += ECRContext_PropertyChanged;

            // Rights are recomputed on every load, since the firm may have changed while unloaded.
            RefreshCanUpdate();
        }

        private void Cvs_Filter(object sender, FilterEventArgs e)
        {
            User user = e.Item as User;
            // CanUserAddRows is the admin flag set by RefreshCanUpdate.
            if (gridUsers.CanUserAddRows) // this is admin, can see all users
            {
                e.Accepted = true;
                return;
            }
            // A non-admin with no firm selected sees no users.
            if ((ECRContext == null) || (!ECRContext.IdFirma.HasValue)) { e.Accepted = false; return; }

            UserInfo ui = LoginWin.GetUserInfo(ECRContext.IdFirma.Value);
            // A non-admin sees only the row whose Id matches their own login.
            e.Accepted = ((ui != null) && (ui.IdUser == user.Id));
        }

        private void RefreshCanUpdate()
        {
            // Resetting first means a null context or a missing firm leaves the grid in non-admin
            // mode.
            gridUsers.CanUserAddRows = false;
            if (ECRContext == null) return;

            if (ECRContext.IdFirma.HasValue)
            {
                UserInfo ui = LoginWin.GetUserInfo(ECRContext.IdFirma.Value);
                if (ui == null)
                {
                    // With no login for the current firm, the login stored under firm id 1 decides
                    // admin rights.
                    ui = LoginWin.GetUserInfo(1);
                    if (ui != null) gridUsers.CanUserAddRows = ui.Admin;
                }
                else
                    gridUsers.CanUserAddRows = ui.Admin;
            }

            CollectionViewSource cvs = FindResource("users") as CollectionViewSource;
            if (cvs != null)
            {
                if (cvs.View != null)
                {
                    // Refresh reruns Cvs_Filter so the visible rows follow the new admin flag.
                    cvs.View.Refresh();
                }
            }

            DataGridColumn col = null;
            for (int i = 0; i < gridUsers.Columns.Count; i++)
            {
                col = gridUsers.Columns[i];
                string hd = "";
                if (col.Header != null)
                {
                    hd = (string)col.Header;
                    hd = hd.Replace(" ", "");
                }
                // The PIN column stays editable for everyone; every other column is editable only
                // for admins.
                if ((string.Compare(hd, "codpin", true) == 0) || gridUsers.CanUserAddRows)
                    col.IsReadOnly = false;
                else
                    col.IsReadOnly = !gridUsers.CanUserAddRows;
            }
            // After the loop col holds the last column, which is shown only to admins.
            if (gridUsers.CanUserAddRows) col.Visibility = Visibility.Visible;
            else col.Visibility = Visibility.Collapsed;
        }

        private void ECRContext_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A firm change can change the login and therefore the rights.
            if (e.PropertyName == "IdFirma") RefreshCanUpdate();
        }

        private ECRContext ECRContext
        {
            get
            {
                if (this.DataContext == null) return null;
                // A DataContext that is not an ECRContext yields null, and callers treat that as
                // having no context.
                return this.DataContext as ECRContext;
            }
        }

        private void gridUsersDelKey(object sender, RoutedEventArgs e)
        {
            KeyEventArgs key = e as KeyEventArgs;
            // The Delete key goes through the same admin-checked path as the delete command.
            if ((key != null) && (key.Key == Key.Delete)) gridUsersDel(sender, e);
        }

        private void gridUsersDel(object sender, RoutedEventArgs e)
        {
            // Only admins may delete.
            if (!gridUsers.CanUserAddRows)
                return;

            General.BeforeDeleteObject<User> bdu = new ECRData.General.BeforeDeleteObject<User>(BeforeDelUser);
            List<User> rz = General.DataGridDelRows<User>(sender, e, "Se vor sterge utilizatorii selectati ?", ECRContext.Users, bdu);
        }

        /// <summary>
        /// Called for each row before removal: SaveUser with true persists the deletion, and a
        /// non-empty result is an error message. On error the previous state is restored and false
        /// keeps the row; on success the state becomes None.
        /// </summary>
        private bool BeforeDelUser(User u)
        {
            ECRData.ObjectState state = u.State;
            string rez = ECRContext.SaveUser(u, true);
            if (rez != "")
            {
                u.State = state;
                MessageBox.Show(rez);
                return false;
            }
            else
            {                
                u.State = ECRData.ObjectState.None;
                return true;
            }
        }

        private void gridUsers_LoadingRow(object sender, DataGridRowEventArgs e)
        {           
            // Row headers are 1-based, so the row at index 0 shows 1.
            e.Row.Header = e.Row.GetIndex() + 1;
        }

        private void gridUsers_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {

        }

        private void gridUsersHd_Click(object sender, MouseEventArgs e)
        {
            ECRData.General.DataGridRowHdErr_Click(sender, e);
        }

        /// <summary>
        /// Turns a checkbox click into a proper grid edit of its own row. The method climbs the
        /// visual tree from the checkbox to its DataGridRow, remembering the cell passed on the
        /// way. It then focuses the row's first cell so BeginEdit targets this row.
        /// </summary>
        private void chkActual_Click(object sender, RoutedEventArgs e)
        {
            DependencyObject d = sender as DependencyObject;
            DataGridCell hgc = null;
            // Stops at the row; hgc ends as the cell that contains the checkbox.
            while ((d != null) && (!(d is DataGridRow)))
            {
                if (d is DataGridCell) hgc = d as DataGridCell;
                d = System.Windows.Media.VisualTreeHelper.GetParent(d);
            }
            DataGridRow dgr = d as DataGridRow;
            User u1 = dgr.DataContext as User;
            if (u1 == null) return;
            System.Windows.Controls.Primitives.DataGridCellsPresenter dcp = ECRData.General.GetVisualChild<System.Windows.Controls.Primitives.DataGridCellsPresenter>(dgr, "");
            DataGridCell ff = dcp.ItemContainerGenerator.ContainerFromIndex(0) as DataGridCell;
            if (ff != null)
            {
                ff.Focus();
                // If editing starts, the click is marked handled and committed below.
                if (gridUsers.BeginEdit())
                {
                    e.Handled = true;
                }
                else
                {
                    CheckBox chk1 = sender as CheckBox;
                    // Click is raised after a CheckBox has already toggled, so flipping it back
                    // undoes the click when the row cannot enter edit mode.
                    if (chk1 != null) chk1.IsChecked = !chk1.IsChecked;
                }
                if (hgc != null) hgc.Focus();
                // Committing right away writes the checked value to the User, so the row's
                // validation and save run.
                if (e.Handled) gridUsers.CommitEdit();
            }
        }
    }
}
