using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using ECRData;

namespace ECRNetManager
{
    /// <summary>
    /// The configuration tab. It owns the ECRContext: online it edits the company chosen in
    /// MainWindow (Firma), offline the local XML file (FileName).
    /// </summary>
    public partial class ucConfig : UserControl
    {
        ECRContext ecrContext = new ECRContext();
        Firma firma;
        string fileName;

        public delegate void FileEventHandler();
        public event FileEventHandler FileNew;
        public event FileEventHandler FileOpen;
        public event FileEventHandler FileSaved;
        public delegate void FirmaDeletedHandler(Firma f);
        public event FirmaDeletedHandler FirmaDeleted;

        public ucConfig()
        {
            InitializeComponent();
            // Every hosted control takes the context by inheritance.
            this.DataContext = ecrContext;
            ((DataGridWrapper)FindResource("traseeWrapper")).dataGrid = gridTrasee;
            ucFirma.Saved += new ucFirma.SavedHandler(UcFirma_Saved);
            caseFirma.ShowTraseuWin += new ucCaseFirma.ShowTraseuWinEvent(ShowTraseuWin);
            ecrContext.Soferi.CollectionChanged += new NotifyCollectionChangedEventHandler(Offline_CollectionChanged);
            ecrContext.Discounts.CollectionChanged += new NotifyCollectionChangedEventHandler(Offline_CollectionChanged);
            this.Loaded += new RoutedEventHandler(UcConfig_Loaded);
        }

        /// <summary>
        /// Offline changes no rule marks: a driver removed with the Delete key, and the discounts
        /// ucConfigAltele writes back. Opening a file clears the mark again.
        /// </summary>
        void Offline_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (sender == ecrContext.Discounts || e.Action == NotifyCollectionChangedAction.Remove)
                TraseuWin.SetFileChanged();
        }

        private void UcConfig_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshTabs();
        }

        public ECRContext ECRContext { get { return ecrContext; } }

        public ucCaseFirma CaseFirma { get { return caseFirma; } }

        /// <summary>
        /// Path of the offline file; null for a new file that was never saved.
        /// </summary>
        public string FileName { get { return fileName; } }

        public bool IsFileChanged
        {
            get { return ecrContext.FileChanged; }
            set { ecrContext.FileChanged = value; }
        }

        /// <summary>
        /// The company being edited (null offline). Setting it loads the company's data.
        /// </summary>
        public Firma Firma
        {
            get { return firma; }
            set
            {
                if (value != null)
                    ecrContext.SetFirma(value.Id);
                firma = value;
                ucFirma.Firma = firma;
                configAltele.RefreshDiscounts();
                RefreshTabs();
            }
        }

        /// <summary>
        /// The company list MainWindow shows; the all-registers tab offers it for allocation.
        /// </summary>
        public void Firmele(List<Firma> firme)
        {
            caseToate.Firmele(firme);
        }

        /// <summary>
        /// Online the company tabs show once a company is chosen, and all registers only to a user
        /// of company 1. Offline only routes, drivers and the other settings show, with the file
        /// buttons.
        /// </summary>
        private void RefreshTabs()
        {
            bool offline = MainWindow.Offline;
            bool online = !offline && firma != null;
            stkFisier.Visibility = offline ? Visibility.Visible : Visibility.Collapsed;
            tabFirma.Visibility = online ? Visibility.Visible : Visibility.Collapsed;
            tabCase.Visibility = tabFirma.Visibility;
            tabUsers.Visibility = tabFirma.Visibility;
            tabToateCasele.Visibility = (online && LoginWin.UserInfoList.Any(x => x.IdFirma == 1)) ? Visibility.Visible : Visibility.Collapsed;
            tabTrasee.Visibility = (offline || online) ? Visibility.Visible : Visibility.Collapsed;
            tabAltele.Visibility = tabTrasee.Visibility;
            tabSoferi.Visibility = stkFisier.Visibility;
            configAltele.Enable(offline || (online && Admin()));
            if (tabConfig.SelectedItem == null || ((TabItem)tabConfig.SelectedItem).Visibility != Visibility.Visible)
                tabConfig.SelectedItem = tabConfig.Items.Cast<TabItem>().FirstOrDefault(x => x.Visibility == Visibility.Visible);
        }

        /// <summary>
        /// As in ucUsers: the user's entry for the company decides, or else the one for company 1.
        /// </summary>
        private bool Admin()
        {
            UserInfo ui = LoginWin.GetUserInfo(firma.Id);
            if (ui == null) ui = LoginWin.GetUserInfo(1);
            return ui != null && ui.Admin;
        }

        void UcFirma_Saved(bool firmanoua, bool firmadel)
        {
            if (firmadel && FirmaDeleted != null)
                FirmaDeleted(firma);
        }

        #region Trasee
        void ShowTraseuWin(Traseu tr)
        {
            TraseuWin tw = new TraseuWin(tr, ecrContext.IdFirma);
            tw.Owner = Window.GetWindow(this);
            tw.ShowDialog();
        }

        private void gridTrasee_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            DataGridRow dr = sender as DataGridRow;
            if (dr == null) return;
            Traseu tr = dr.DataContext as Traseu;
            if (tr != null)
                ShowTraseuWin(tr);
        }

        private void btTraseuNou_Click(object sender, RoutedEventArgs e)
        {
            ShowTraseuWin(new Traseu(ecrContext));
        }
        #endregion

        #region Fisier
        /// <summary>
        /// Asks to save a changed file first. False means the user cancelled or the save failed.
        /// </summary>
        private bool CheckSave()
        {
            if (!IsFileChanged) return true;
            MessageBoxResult mr = MessageBox.Show("Fisierul s-a modificat.\nSalvati modificarile ?", "ATENTIE", MessageBoxButton.YesNoCancel);
            if (mr == MessageBoxResult.Cancel) return false;
            if (mr == MessageBoxResult.Yes) return Save(false);
            return true;
        }

        private void btNou_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckSave()) return;
            ecrContext.New();
            fileName = null;
            configAltele.RefreshDiscounts();
            if (FileNew != null) FileNew();
        }

        private void btDeschide_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckSave()) return;
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "Fisiere xml (*.xml)|*.xml|Toate fisierele (*.*)|*.*";
            if (dlg.ShowDialog() != true) return;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                ecrContext.Open(dlg.FileName);
                fileName = dlg.FileName;
                configAltele.RefreshDiscounts();
                Mouse.OverrideCursor = null;
                if (FileOpen != null) FileOpen();
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show(ex.Message, "Eroare citire fisier");
            }
        }

        private void btSalveaza_Click(object sender, RoutedEventArgs e)
        {
            Save(false);
        }

        /// <summary>
        /// Writes the offline file. alt asks for a new name; a file never saved asks anyway.
        /// Returns false when the user cancels or the write fails.
        /// </summary>
        public bool Save(bool alt)
        {
            string fn = fileName;
            if (alt || fn == null)
            {
                SaveFileDialog dlg = new SaveFileDialog();
                dlg.Filter = "Fisiere xml (*.xml)|*.xml";
                dlg.FileName = fn == null ? "setup.xml" : System.IO.Path.GetFileName(fn);
                if (dlg.ShowDialog() != true) return false;
                fn = dlg.FileName;
            }
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                ecrContext.Save(fn);
                fileName = fn;
                Mouse.OverrideCursor = null;
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show(ex.Message, "Eroare salvare fisier");
                return false;
            }
            if (FileSaved != null) FileSaved();
            return true;
        }
        #endregion
    }
}
