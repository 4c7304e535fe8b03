using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ECRData;

namespace ECRNetManager
{
    /// <summary>
    /// Route editor: name, stops, runs and prices of one route. Edits go straight to the route;
    /// online btSave sends it to the web API, offline they mark the local file changed.
    /// </summary>
    public partial class TraseuWin : Window
    {
        Traseu traseul;
        int? idFirma;

        /// <summary>
        /// idFirma null means the offline file.
        /// </summary>
        public TraseuWin(Traseu traseu, int? idFirma)
        {
            InitializeComponent();
            traseul = traseu;
            this.idFirma = idFirma;
            TraseuWrapper tw = (TraseuWrapper)FindResource("traseuWrapper");
            tw.Traseul = traseu;
            tw.TraseuWindow = this;
            DataContext = traseu;
            Title = "Traseu " + traseu.Denumire;
            listaPLU.Traseul = traseu;
            listaPLU.Preturi = traseu.Preturi;
            // The route has a single price set, so there is no set to drop.
            listaPLU.btDelete.Visibility = Visibility.Collapsed;
            listaPLU.PLUChanged += new ucListaPLU.PLUChangedHandler(ListaPLU_PLUChanged);
            traseu.Localitati.CollectionChanged += new NotifyCollectionChangedEventHandler(Traseu_CollectionChanged);
            traseu.Curse.CollectionChanged += new NotifyCollectionChangedEventHandler(Traseu_CollectionChanged);
            traseu.PropertyChanged += new PropertyChangedEventHandler(Traseu_PropertyChanged);
            Closed += new EventHandler(TraseuWin_Closed);
            // Online btSave is enabled by the first change; offline it only adds a new route.
            btSave.IsEnabled = !idFirma.HasValue;
            CheckTraseuIsEmpty();
        }

        void TraseuWin_Closed(object sender, EventArgs e)
        {
            traseul.Localitati.CollectionChanged -= Traseu_CollectionChanged;
            traseul.Curse.CollectionChanged -= Traseu_CollectionChanged;
            traseul.PropertyChanged -= Traseu_PropertyChanged;
        }

        public int? IdFirma { get { return idFirma; } }

        public Traseu Traseul { get { return traseul; } }

        /// <summary>
        /// Marks the offline file as changed.
        /// </summary>
        public static void SetFileChanged()
        {
            if (App.mainWindow != null)
                App.mainWindow.IsFileChanged = true;
        }

        /// <summary>
        /// Online: false marks the route changed and not yet saved, which enables btSave; true
        /// after a save disables it.
        /// </summary>
        public void setFileChanged(bool salvat)
        {
            btSave.IsEnabled = !salvat;
        }

        private void Modificat()
        {
            if (idFirma.HasValue)
                setFileChanged(false);
            else
                SetFileChanged();
        }

        /// <summary>
        /// A route can be deleted only while it has no stops, runs or prices.
        /// </summary>
        public void CheckTraseuIsEmpty()
        {
            btSterge.IsEnabled = traseul.Localitati.Count == 0 && traseul.Curse.Count == 0 && traseul.Preturi.Count == 0;
        }

        void Traseu_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // A new run row is marked by CursaValidation when it commits.
            if (sender != traseul.Curse || e.Action != NotifyCollectionChangedAction.Add)
                Modificat();
            CheckTraseuIsEmpty();
        }

        void ListaPLU_PLUChanged(ucListaPLU sender, bool deleted)
        {
            Modificat();
            CheckTraseuIsEmpty();
        }

        void Traseu_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Denumire" || e.PropertyName == "Activ")
                Modificat();
        }

        private void btSave_Click(object sender, RoutedEventArgs e)
        {
            // Runs the name rules once more, so a new route cannot be saved without a name.
            txtDenumire.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            if (Validation.GetHasError(txtDenumire))
            {
                MessageBox.Show(Validation.GetErrors(txtDenumire)[0].ErrorContent.ToString());
                return;
            }
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                if (idFirma.HasValue)
                    traseul.ECRContext.SaveTraseu(traseul, idFirma.Value, false, false);
                if (!traseul.ECRContext.Trasee.Contains(traseul))
                {
                    // Offline a new route gets the next free Id, as a new town does.
                    if (!idFirma.HasValue) traseul.Id = traseul.ECRContext.Trasee.Select(x => x.Id).DefaultIfEmpty(0).Max() + 1;
                    traseul.ECRContext.Trasee.Add(traseul);
                }
                Mouse.OverrideCursor = null;
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show(ex.Message, "Eroare salvare date");
                return;
            }
            Title = "Traseu " + traseul.Denumire;
            if (idFirma.HasValue)
                setFileChanged(true);
            else
                SetFileChanged();
        }

        private void btSterge_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Se va sterge traseul " + traseul.Denumire + " ?", "ATENTIE",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // A route never saved has nothing to delete on the server.
                if (idFirma.HasValue && traseul.Id != 0)
                    traseul.ECRContext.SaveTraseu(traseul, idFirma.Value, true, false);
                Mouse.OverrideCursor = null;
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show(ex.Message, "Eroare stergere date");
                return;
            }
            traseul.State = ObjectState.Deleted;
            if (traseul.ECRContext.Trasee.Remove(traseul) && !idFirma.HasValue)
                SetFileChanged();
            Close();
        }

        #region Localitati
        /// <summary>
        /// Offline a new town gets the next free Id, so prices can tell the stops apart; online
        /// the web API gives it when LocalitateValidation saves the row.
        /// </summary>
        private void gridLocalitati_InitializingNewItem(object sender, InitializingNewItemEventArgs e)
        {
            Localitate loc = (Localitate)e.NewItem;
            if (!idFirma.HasValue)
                loc.Id = traseul.ECRContext.Localitati.Select(x => x.Id).DefaultIfEmpty(0).Max() + 1;
        }

        private void btLocAdauga_Click(object sender, RoutedEventArgs e)
        {
            Localitate loc = gridLocalitati.SelectedItem as Localitate;
            if (loc == null || loc.IsEditing) return;
            if (traseul.Localitati.Any(x => x.Id == loc.Id))
            {
                MessageBox.Show("Localitatea este deja in traseu.");
                return;
            }
            traseul.Localitati.Add(loc);
            gridLocTraseu.SelectedItem = loc;
        }

        private void btLocScoate_Click(object sender, RoutedEventArgs e)
        {
            Localitate loc = gridLocTraseu.SelectedItem as Localitate;
            if (loc != null)
                traseul.Localitati.Remove(loc);
        }

        private void btLocSus_Click(object sender, RoutedEventArgs e)
        {
            MutaLocalitate(-1);
        }

        private void btLocJos_Click(object sender, RoutedEventArgs e)
        {
            MutaLocalitate(1);
        }

        private void MutaLocalitate(int pas)
        {
            int i = gridLocTraseu.SelectedIndex;
            if (i < 0 || i + pas < 0 || i + pas >= traseul.Localitati.Count) return;
            traseul.Localitati.Move(i, i + pas);
            gridLocTraseu.SelectedIndex = i + pas;
        }
        #endregion
    }
}
