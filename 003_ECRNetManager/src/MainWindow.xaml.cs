/*
 * Hosts the main window, which links a company selector to the embedded ucConfig control and the
 * vanzari view, in either an offline file-based mode or an online mode that calls a remote API
 * through ucConfig's context. In online mode, loading the window fetches the company list on a
 * background task. The result is marshalled back to the UI thread, which fills the combo box,
 * passes the list to ucConfig and restores the earlier selection. Choosing a company pushes it
 * into ucConfig and refreshes the views that depend on it. The title shows mode, version and
 * current file, and closing offline with unsaved changes asks whether to save.
 */
using ECRData;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Serialization;

namespace ECRNetManager
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        string sversion;
        public MainWindow()
        {
            InitializeComponent();
            App.mainWindow = this;
            General.GetWindowPos(this);
            Loaded += MainWindow_Loaded;
            Closed += MainWindow_Closed;
            Closing += MainWindow_Closing;
            cmbFirme.SelectionChanged += CmbFirme_SelectionChanged;
            cmbFirme.LostFocus += CmbFirme_LostFocus;
            this.tabRapoarte.Visibility = Visibility.Collapsed;
            this.tabAbo.Visibility = Visibility.Collapsed;
            ucConfig.FileNew += UcConfig_FileNew;
            ucConfig.FileOpen += UcConfig_FileOpen;
            ucConfig.FileSaved += UcConfig_FileSaved;
            ucConfig.FirmaDeleted += UcConfig_FirmaDeleted;
            GetAppVersion();

        }

        private void GetAppVersion()
        {
            sversion = General.AppVersion;
        }

        private void UcConfig_FileSaved()
        {
            // The title changes only when a file name exists and no company is selected. The path
            // is cut to its first three characters plus "..\" and the file name, so
            // "C:\data\x\cfg.xml" shows as "C:\..\cfg.xml".
            if (ucConfig.FileName != null && ucConfig.Firma == null)
            {
                string ss = Path.GetFullPath(ucConfig.FileName);
                this.Title = TitleECR + " - " + ss.Substring(0, 3) + "..\\" + Path.GetFileName(ucConfig.FileName);
            }
        }

        private void UcConfig_FileOpen()
        {
            // Opening a file uses the same title logic as saving.
            UcConfig_FileSaved();
        }

        private void UcConfig_FileNew()
        {
            this.Title = TitleECR + " - fiser nou";
        }

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The prompt appears only offline with unsaved changes. Yes saves and keeps the window
            // open if Save returns false, Cancel aborts the close, and No closes without saving.
            if (Offline && IsFileChanged)
            {
                MessageBoxResult mr = MessageBox.Show("Fisierul s-a modificat.\nSalvati modificarie ?", "ATENTIE", MessageBoxButton.YesNoCancel);
                if (mr == MessageBoxResult.Yes)
                {
                    if (ucConfig.Save(false) == false)
                        e.Cancel = true;
                }
                else if (mr == MessageBoxResult.Cancel)
                    e.Cancel = true;
            }
        }

        /// <summary>
        /// Forwards to ucConfig, which owns the changed flag.
        /// </summary>
        public bool IsFileChanged { get { return ucConfig.IsFileChanged; } set { ucConfig.IsFileChanged = value; } }
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            // Marks the window closed so a late StartupEFDone callback does nothing.
            isClosed = true;
            General.SaveWindowPos(this);
        }

        internal ECRContext ECRContext { get { return ucConfig.ECRContext; } }

        /// <summary>
        /// Static, and read both here in Loaded and in TitleECR, so its value decides both the
        /// layout and the title.
        /// </summary>
        public static bool Offline { get; set; }
        public string dbtoken { get; set; }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (Offline)
                this.stkDataBases.Visibility = Visibility.Collapsed;
            // Token and API URI must be on the context before the refresh below, whose background
            // task calls ECRContext.ListaFirme.
            ECRContext.token = dbtoken;
            ECRContext.UriApi = App.UriApi;
            this.Title = TitleECR;
            if (Offline)
            {
                this.cmbFirme.Visibility = Visibility.Collapsed;
                this.btRefreshFirme.Visibility = Visibility.Collapsed;
            }
            else
            {
                vanzari.DataContext = this.ECRContext;
                this.tabRapoarte.Visibility = Visibility.Visible;
                this.cmbFirme.Visibility = Visibility.Visible;
                this.btRefreshFirme.Visibility = Visibility.Visible;
                // Called directly so the company list loads as soon as the window opens.
                btRefreshFirme_Click(sender, e);
            }
            tabConfigurare.IsSelected = true;
        }

        private void btRefreshFirme_Click(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;

            // Builds a comma-separated list of the users' IdFirma values, but any user with
            // IdFirma 1 reduces it to "1" alone. Ids 3 and 5 give "3,5", and ids 3, 1 and 5 give
            // "1". Exceptions are stored in ers instead of being thrown from the task.
            Task ta = new Task(() =>
            {
                string ers = null;
                List<Firma> lsss = null;
                try
                {
                    string userlist = "";
                    foreach (UserInfo u in LoginWin.UserInfoList)
                    {
                        if (u.IdFirma == 1)
                        {
                            userlist = "1";
                            break;
                        }
                        if (userlist.Length > 0)
                            userlist += ",";
                        userlist += u.IdFirma;
                    }
                    lsss = ECRContext.ListaFirme(userlist);
                }
                catch (Exception ex)
                {
                    ers = ex.Message;
                }
                // Reached on success and on failure, so the wait cursor is always cleared.
                GetFirmeCompleted(lsss, ers);
            });
            ta.Start();
        }

        private delegate void GetFirmeCompletedDel(List<Firma> lss, string er);
        void GetFirmeCompleted(List<Firma> lss, string er)
        {
            // Called from the background task, so it re-enters itself on the UI thread through
            // Dispatcher.Invoke before touching controls.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new GetFirmeCompletedDel(GetFirmeCompleted), new object[] { lss, er });
            }
            else
            {
                Mouse.OverrideCursor = null;
                if (er != null)
                {
                    this.btFirmaNoua.Visibility = Visibility.Collapsed;
                    MessageBox.Show(er);
                }
                else
                {
                    // The new-company button is visible only when some user has IdFirma 1.
                    this.btFirmaNoua.Visibility = Visibility.Collapsed;
                    foreach (UserInfo u in LoginWin.UserInfoList)
                        if (u.IdFirma == 1)
                        {
                            this.btFirmaNoua.Visibility = Visibility.Visible;
                            break;
                        }
                    // The previous SelectedValue is saved before ItemsSource is replaced, then
                    // matched by Id in the new list. The cast requires SelectedValue to be an int.
                    object o = cmbFirme.SelectedValue;
                    cmbFirme.ItemsSource = lss;
                    ucConfig.Firmele(lss);
                    if (o != null)
                    {
                        Firma f1 = lss.FirstOrDefault(x => x.Id == (int)o);
                        if (f1 != null)
                            cmbFirme.SelectedItem = f1;
                        else
                            cmbFirme.SelectedItem = null;
                    }
                    // Falls back to the first company when there was no earlier selection or it is
                    // no longer in the list.
                    if (cmbFirme.SelectedItem == null && cmbFirme.Items.Count > 0)
                        cmbFirme.SelectedIndex = 0;
                }
            }
        }
        /// <summary>
        /// Drives the pgbWait bar. The IsEnabled check stops a second call, made while the timer
        /// runs, from adding another Tick handler.
        /// </summary>
        DispatcherTimer timerpbox = new System.Windows.Threading.DispatcherTimer();
        void StartTimerpbox()
        {
            if (timerpbox.IsEnabled)
                return;
            timerpbox.Interval = TimeSpan.FromMilliseconds(200);
            timerpbox.Tick += new EventHandler(Timer_Tick);
            timerpbox.Start();
        }
        /// <summary>
        /// Each 200 ms tick adds 5, clamps at Maximum, and resets to 0 on the next tick. With
        /// Maximum 100 the bar goes 95, 100, 0.
        /// </summary>
        void Timer_Tick(object sender, EventArgs e)
        {
            double d = pgbWait.Value;
            if (d == pgbWait.Maximum)
                pgbWait.Value = 0;
            else
            {
                d += 5;
                if (d >= pgbWait.Maximum)
                    pgbWait.Value = pgbWait.Maximum;
                else
                    pgbWait.Value = d;
            }
        }
        bool isClosed = false;
        private delegate void StartupEFDoneDel();
        void StartupEFDone()
        {
            // Skips UI changes if the window closed while the task was running.
            if (isClosed)
                return;
            Mouse.OverrideCursor = null;
            pgbWait.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Constructs a Sofer and a Traseu on a background task and stores any exception message.
        /// It then invokes StartupEFDone on the UI thread to clear the cursor and hide the progress
        /// bar.
        /// </summary>
        void StartupEF()
        {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            Task ta = new Task(() =>
            {
                string ers = null;
                try
                {
                    Sofer s = new Sofer();
                    Traseu t = new Traseu(null);
                }
                catch (Exception ex)
                {
                    ers = ex.Message;
                }
                this.Dispatcher.Invoke(new StartupEFDoneDel(StartupEFDone), null);
            });
            ta.Start();

        }



        /// <summary>
        /// Runs only when an item was added, so clearing the selection does not act. The company is
        /// set on ucConfig before its cash registers are refreshed and vanzari is notified. The
        /// cursor is reset after the catch, so it clears on errors too.
        /// </summary>
        private void CmbFirme_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                try
                {
                    Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                    ucConfig.Firma = (Firma)e.AddedItems[0];
                    ucConfig.CaseFirma.CaseRefresh();
                    vanzari.FirmaChanged();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
                Mouse.OverrideCursor = null;
            }
        }

        private void CmbFirme_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
           
        }

        private void Button2_Click(object sender, RoutedEventArgs e)
        {
           
        }

        /// <summary>
        /// The prefix depends on mode, and the version and a trailing space are added before any "
        /// - " suffix.
        /// </summary>
        string TitleECR {  get { if (Offline) return "ECR Manager " + sversion + " "; else return "ECR.Net Manager " + sversion + " "; } }
        /// <summary>
        /// An Id above 0 after the dialog means a company was created. ItemsSource is set to null
        /// while the same list is changed, then set again so the combo reloads. The list is
        /// re-sorted case-insensitively by Denumire, the new company is selected and ucConfig gets
        /// the updated list.
        /// </summary>
        private void btFirmaNoua_Click(object sender, RoutedEventArgs e)
        {
            FirmaNoua firmaNoua = new FirmaNoua();
            firmaNoua.ECRContext = ECRContext;
           firmaNoua.ShowDialog();
            firmaNoua.ECRContext = null;
            if (firmaNoua.Firma.Id > 0)
            {
                List<Firma> lf = (List<Firma>)cmbFirme.ItemsSource;
                cmbFirme.ItemsSource = null;
                lf.Add(firmaNoua.Firma);
                firmaNoua.Firma.Changing = true;
                lf.Sort(delegate (Firma x, Firma y)
                {
                    return string.Compare(x.Denumire, y.Denumire, true);
                });

                cmbFirme.ItemsSource = lf;
                cmbFirme.SelectedItem = firmaNoua.Firma;
                ucConfig.Firmele(lf);

            }
        }

        /// <summary>
        /// Removes the deleted company by Id if it is present, then selects the company with Id 1
        /// if the list has one. ItemsSource is detached and reattached so the combo shows the
        /// changed list, and ucConfig receives the same list.
        /// </summary>
        private void UcConfig_FirmaDeleted(Firma f)
        {
            List<Firma> lf = (List<Firma>)cmbFirme.ItemsSource;
            cmbFirme.ItemsSource = null;
            int i;
            for (i = 0; i < lf.Count; i++)
                if (lf[i].Id == f.Id)
                    break;
            if (i < lf.Count)
                lf.RemoveAt(i);
            for (i = 0; i < lf.Count; i++)
                if (lf[i].Id == 1)
                    break;
            cmbFirme.ItemsSource = lf;
            if (i < lf.Count)
                cmbFirme.SelectedItem = lf[i];
            ucConfig.Firmele(lf);
        }
    }
}
