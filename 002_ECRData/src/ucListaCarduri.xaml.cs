/*
 * A WPF user control that lists cards from an ECRContext in a filtered, navigable grid and reacts
 * to an NFC card reader. The constructor creates and starts an NfcCard and subscribes to its
 * device-list, card-state, progress and write-finished events. Each handler re-posts itself to the
 * UI dispatcher through a cached delegate before it touches any control. Placing a readable,
 * non-new card merges server data and opens the card dialog through ShowAbonament, which Enter,
 * double-click, the row button and the new-card button also use. Filters combine a category combo,
 * an annulled radio button and a series or name search, and every filter change refreshes the
 * "carduri" view and the navigator count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading.Tasks;
using ECRData.Abonamente;

namespace ECRData
{
    /// <summary>
    /// Interaction logic for ucListaCarduri.xaml
    /// </summary>
    public partial class ucListaCarduri : UserControl
    {
        /// <summary>
        /// Single reader object, created in the constructor, exposed through CardNfc, passed to
        /// each card dialog and stopped by StopNfc.
        /// </summary>
        private NfcCard cardNfc = null;
        public NfcCard CardNfc { get { return cardNfc; } }
        /// <summary>
        /// These delegate fields let an event handler called on a worker thread re-queue itself
        /// onto the UI dispatcher with the same arguments.
        /// </summary>
        delegate void NfcDevicesChangedDel();
        private NfcDevicesChangedDel NfcDevicesChangedDelegate;
        delegate void CardStateChangedDel();
        private CardStateChangedDel CardStateChangedDelegate;
        delegate void ProgressChangeDel(float ratio);
        private ProgressChangeDel ProgressChange;
        delegate void WriteCardFinishedDel(string er);
        private WriteCardFinishedDel WriteCardFinished;
        
        /// <summary>
        /// Raised on the UI thread on every card state change, before this control updates its own
        /// indicators, including when the card reports an error.
        /// </summary>
        public delegate void NfcCardStateChangedHandler(NfcCard card);
        public event NfcCardStateChangedHandler NfcCardStateChanged;
        
        public ucListaCarduri()
        {
            InitializeComponent();
            // The view source is wired in the Loaded handler because DataContext, and so
            // ECRContext, may not be set yet during construction.
            this.Loaded += new System.Windows.RoutedEventHandler(UcListaCarduri_Loaded);
            // Links the navigator to the grid so its UpdateItemsCount calls count the grid's
            // filtered items.
            navgridCarduri.DataGrid = gridCarduri;

            NfcDevicesChangedDelegate = new NfcDevicesChangedDel(NfcDevicesChanged);
            CardStateChangedDelegate = new CardStateChangedDel(CardNfc_CardStateChanged);

            // All handlers are attached before Start, so events the reader raises once it starts
            // have subscribers.
            cardNfc = new NfcCard();
            cardNfc.DeviceListChanged += new NfcCard.DeviceListChangedHandler(CardNfc_DeviceListChanged);
            cardNfc.CardStateChanged += new NfcCard.CardStateChangedHandler(CardNfc_CardStateChanged);
            cardNfc.WriteFinished += new NfcCard.WriteFinishedHandler(CardNfc_WriteFinished);
            cardNfc.ProgressChange += new NfcCard.ProgressChangeHandler(CardNfc_ProgressChange);
            WriteCardFinished = new WriteCardFinishedDel(CardNfc_WriteFinished);
            ProgressChange = new ProgressChangeDel(CardNfc_ProgressChange);

            gridCarduri.PreviewKeyDown += new KeyEventHandler(GridCarduri_PreviewKeyDown);
            cardNfc.Start();
        }

        /// <summary>
        /// Enter opens the dialog only when the current cell has no column or a column without a
        /// header. Cells in headered columns keep the grid's default Enter handling, and the key is
        /// marked handled only when a dialog is actually opened.
        /// </summary>
        private void GridCarduri_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (gridCarduri.SelectedItem == null) return;
                Card abo = gridCarduri.SelectedItem as Card;

                DataGridCellInfo cur = gridCarduri.CurrentCell;
                if (cur.Column == null || cur.Column.Header == null)
                {
                    if (abo != null)
                    {
                        e.Handled = true;
                        ShowAbonament(abo);
                    }
                }
            }
        }
        /// <summary>
        /// Stops the shared reader; the owner calls this, since nothing in this control does.
        /// </summary>
        public void StopNfc()
        {
            cardNfc.Stop();
        }

        /// <summary>
        /// Set only by btFormat_Click and cleared after every write-finished callback, so error
        /// boxes appear only for formats started from this button.
        /// </summary>
        bool clickFormat = false;
        private void CardNfc_ProgressChange(float ratio)
        {
            // BeginInvoke queues the update without blocking the worker, so the reader keeps
            // writing while the bar updates.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(ProgressChange, ratio);
                return;
            }
            if (pgwin != null) pgwin.Percent = ratio;

        }
        private void CardNfc_WriteFinished(string err)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                // Invoke is synchronous, so the reader's thread waits until the progress window is
                // closed and the format flag reset.
                this.Dispatcher.Invoke(WriteCardFinished, err);
                return;
            }
            if(pgwin != null)
            {
                pgwin.Close();
                pgwin = null;
            }
            if (clickFormat && err != null)
                MessageBox.Show(err, "Eroare formatare card");

            clickFormat = false;
        }
        private void CardNfc_CardStateChanged()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(CardStateChangedDelegate);
                return;
            }
            if (NfcCardStateChanged != null)
                NfcCardStateChanged(cardNfc);

            if (cardNfc.CardPrezent)
            {
                imgCardPrezent.Visibility = Visibility.Visible;
                cardText.Text = cardNfc.Text;

                btFormat.Background = Brushes.MistyRose;
                btFormat.IsEnabled = true;

            }
            else
            {
                imgCardPrezent.Visibility = Visibility.Hidden;
                cardText.Text = "";     
                // Opaque light grey (221, 221, 221) marks the disabled format button.
                btFormat.Background = new SolidColorBrush(Color.FromArgb(255, 221, 221, 221));
                btFormat.IsEnabled = false;
            }

            if (cardNfc.CardError != null)
            {
                cardError.Text = cardNfc.CardError;
                cardError.Visibility = Visibility.Visible;
            }
            else
            {
                cardError.Visibility = Visibility.Collapsed;

                if (cardNfc.CardPrezent && cardNfc.CardNou == false && string.IsNullOrWhiteSpace(cardNfc.CardError))
                {
                    // A non-null abowin means a dialog is already open; ShowDialog keeps pumping
                    // dispatcher messages, so without this check a card event could open a second
                    // dialog.
                    if (abowin == null)
                    {
                        try
                        {
                            Mouse.OverrideCursor = Cursors.Wait;
                            // The card comes from the NFC data, but the server record, when found,
                            // overrides its Id and annulled flag. An annulled server record also
                            // marks the reader object and refreshes the label text.
                            Card card = cardNfc.CreateCard();
                            Card local = null;
                            Card c = this.ECRContext.Card2Info(cardNfc.IdCard);  //incarc de pe server ultimele informatii
                            if (c != null)
                            {
                                card.Id = c.Id;
                                card.Carduri[0].IdCard = c.Id;
                                card.Carduri[0].Anulat = c.Carduri[0].Anulat;
                                if (c.Carduri[0].Anulat)
                                {
                                    cardNfc.Anulat = true;
                                    cardText.Text = cardNfc.Text;
                                }
                                // Finds the grid's own instance by server Id, so the list row can
                                // be selected and later updated in place.
                                if (this.ECRContext.Carduri != null)
                                    local = (from e in this.ECRContext.Carduri where e.Id == c.Id select e).FirstOrDefault<Card>();
                            }
                            if (local != null)
                            {
                                gridCarduri.SelectedItem = local;
                                gridCarduri.ScrollIntoView(local);
                            }
                            // When the dialog reports Changed, the edits are copied into the
                            // listed instance so the grid shows them without a reload.
                            if (ShowAbonament(card))
                            {
                                if (local != null)
                                    local.CopyFrom(card, false, false);
                            }
                            Mouse.OverrideCursor = null;
                        }
                        catch (Exception ex)
                        {
                            // The cursor is reset here too, because an exception skips the reset
                            // in the try block.
                            Mouse.OverrideCursor = null;
                            MessageBox.Show(ex.Message, "Eroare date", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                }
            }
        }
        public ucCasaMarcat CasaDeMarcat { get; set; }
        private AbonamentWin abowin = null;
        /// <summary>
        /// Creates the modal dialog, blocks until it closes, then clears the dialog's references to
        /// the cash register and the reader. A newly added card is selected and scrolled into view.
        /// abowin is reset to null before returning, which re-enables automatic opening on card
        /// events, and the dialog's Changed flag is returned.
        /// </summary>
        private bool ShowAbonament(Card card)
        {
            abowin = AbonamentWin.CreateWin(this.ECRContext, card, CardNfc, CasaDeMarcat);
            abowin.ShowDialog();

            abowin.CasaDeMarcat = null;
            abowin.CardNfc = null;
            
            if (abowin.Added)
            {
                gridCarduri.SelectedItem = card;
                gridCarduri.ScrollIntoView(card);
            }

            bool ret = abowin.Changed;
            abowin = null;
            return ret;
        }
        /// <summary>
        /// Chooses one of three displays. With no devices it shows red "No Card Reader". With a
        /// current reader it shows that name in indigo, or orange with the prefix "necunoscut: "
        /// when the name is not in the device list. Otherwise it lists the count and each device
        /// name cut to 10 characters.
        /// </summary>
        private void NfcDevicesChanged()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(NfcDevicesChangedDelegate);
                return;
            }
            if (cardNfc.NfcDevices.Count == 0)
            {
                nfcDevices.Text = "No Card Reader";
                nfcDevices.Foreground = Brushes.Red;
            }
            else if (string.IsNullOrWhiteSpace(cardNfc.CurrentReader) == false)
            {
                string s = cardNfc.CurrentReader;
                if (cardNfc.NfcDevices.Contains(cardNfc.CurrentReader))
                    nfcDevices.Foreground = Brushes.Indigo;
                else
                {
                    nfcDevices.Foreground = Brushes.DarkOrange;
                    s = "necunoscut: " + s;
                }
                nfcDevices.Text = s;               
            }
            else
            {
                // Example: devices "ACS ACR122U PICC" and "R2" give "2:ACS ACR122...; R2".
                string ret = cardNfc.NfcDevices.Count.ToString() + ":";
                // fst stays false until the first name is appended, so "; " only separates names
                // and never leads.
                bool fst = false;
                string cur;
                foreach (string d in cardNfc.NfcDevices)
                {
                    if (fst) ret += "; ";
                    cur = d;
                    if (cur.Length > 10) cur = cur.Substring(0, 10) + "...";
                    ret += cur;
                    fst = true;
                }
                nfcDevices.Text = ret;
                nfcDevices.Foreground = Brushes.Indigo;
            }
        }
        private void CardNfc_DeviceListChanged()
        {
            NfcDevicesChanged();
        }



        /// <summary>
        /// Null when DataContext is unset or is not an ECRContext.
        /// </summary>
        private ECRContext ECRContext
        {
            get
            {
                if (this.DataContext == null) return null;
                return this.DataContext as ECRContext;
            }
        }
        bool firstload = true;
        private void UcListaCarduri_Loaded(object sender, RoutedEventArgs e)
        {
            // Does nothing until the control has a context and is visible; the list is fetched
            // only if the context has none yet.
            if (this.ECRContext == null || this.IsVisible == false) return;
            if (this.ECRContext.Carduri == null)
            {
                // With false, Refresh fetches from the server only when the context has a token.
                Refresh(false);
            }

            CollectionViewSource cvs = this.FindResource("carduri") as CollectionViewSource;
            if (cvs != null && cvs.Source == null && this.ECRContext != null)
            {
                cvs.Source = this.ECRContext.Carduri;
                // firstload keeps this Filter subscription to one, even if Loaded runs again while
                // the view source has no Source.
                if (firstload) cvs.Filter += new FilterEventHandler(cvs_Filter);  // problema: am avut mai multe registrari de eveniment
                firstload = false;
            }
            navgridCarduri.UpdateItemsCount();
        }

        /// <summary>
        /// Rejects in order: items that are not Card, non-annulled cards when the annulled radio is
        /// checked, and cards lacking the chosen category flag. Then the search applies: with no
        /// server id list, the name must start with the search text after trimming, ignoring case,
        /// or the text is empty; with a list, the card's Id must be in it. Example: text "pop"
        /// accepts name " Popescu ".
        /// </summary>
        private void cvs_Filter(object sender, FilterEventArgs e)
        {
            Card card = e.Item as Card;
            if (card == null) { e.Accepted = false; return; }

            int nf = 1; //toti
            if (cmbFiltru.SelectedValue == null)
                nf = 1;
            else
            {
                string s = (string)cmbFiltru.SelectedValue;
                // Comparison ignores case; any combo value other than these four leaves nf at 1,
                // so no category check is made.
                if (string.Compare(s, "student", true) == 0) nf = 2;
                else if (string.Compare(s, "elev", true) == 0) nf = 3;
                else if (string.Compare(s, "angajat", true) == 0) nf = 4;
                else if (string.Compare(s, "Special", true) == 0) nf = 5;
            }
            if (rbAnul.IsChecked.HasValue && rbAnul.IsChecked.Value == true)
                if (!card.Anulat.HasValue || card.Anulat.Value == false)
                {
                    e.Accepted = false;
                    return;
                }
            if (nf == 2)
            {
                if (!card.Student.HasValue || card.Student.Value == false)
                {
                    e.Accepted = false;
                    return;
                }
            }
            else if (nf == 3)
            {
                if (!card.Elev.HasValue || card.Elev.Value == false)
                {
                    e.Accepted = false;
                    return;
                }
            }
            else if (nf == 4)
            {
                if (!card.Angajat.HasValue || card.Angajat.Value == false)
                {
                    e.Accepted = false;
                    return;
                }
            }
            else if (nf == 5)
            {
                if (!card.Special.HasValue || card.Special.Value == false)
                {
                    e.Accepted = false;
                    return;
                }
            }

            if (idcserie == null)
            {
                if (string.IsNullOrWhiteSpace(txtseriecard))
                    e.Accepted = true;
                else
                {
                    string nm = card.Nume.Trim();
                    if (nm.IndexOf(txtseriecard, StringComparison.InvariantCultureIgnoreCase) == 0)
                        e.Accepted = true;
                    else
                        e.Accepted = false;
                }

            }
            else
            {
                e.Accepted = idcserie.Contains(card.Id);
            }
        }

        /// <summary>
        /// Remembers the selected card, reloads the list, then reselects by Id rather than by
        /// reference. A button refresh always fetches, while other calls fetch only when a token
        /// exists.
        /// </summary>
        private void Refresh(bool btRefresh)
        {
            try
            {
                Card selected = gridCarduri.SelectedItem as Card;

                Mouse.OverrideCursor = Cursors.Wait;
                if (btRefresh || this.ECRContext.token != null)
                this.ECRContext.GetListaCarduri();
                if (selected != null)
                {
                    Card c = (from e in this.ECRContext.Carduri where e.Id == selected.Id select e).FirstOrDefault<Card>();
                    if (c != null)
                    {
                        gridCarduri.SelectedItem = c;
                        gridCarduri.ScrollIntoView(c);
                    }
                }
                Mouse.OverrideCursor = null;
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show(ex.Message);
            }
        }
        private void btRefresh_Click(object sender, RoutedEventArgs e)
        {
            Refresh(true);
            // On the first manual refresh the view source may still have no Source, so it is
            // attached here before the view is re-filtered and recounted.
            CollectionViewSource cvs = this.FindResource("carduri") as CollectionViewSource;
            if (cvs != null && cvs.Source == null && this.ECRContext != null)
            {
                cvs.Source = this.ECRContext.Carduri;                
            }
            if (cvs.View != null) cvs.View.Refresh();
            navgridCarduri.UpdateItemsCount();
        }

        private void GridAbo_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            DataGridRow row = sender as DataGridRow;
            if (row == null) return;
            Card abo = row.DataContext as Card;
            if (abo != null)
            {
                ShowAbonament(abo);
            }
        }
        private void btOpenAbo(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn == null) return;
            Card abo = btn.DataContext as Card;
            if (abo != null)
            {
                ShowAbonament(abo);
            }
        }

        /// <summary>
        /// Opens the dialog on an empty card; if the dialog reports it added, ShowAbonament selects
        /// it in the grid.
        /// </summary>
        private void btCardNou_Click(object sender, RoutedEventArgs e)
        {
            Card abo = new Card();
            ShowAbonament(abo);
        }

        //******************************************
        // formatare card / anulare

        ProgressWin pgwin = null;
        /// <summary>
        /// The warning depends on whether the card already holds data, and only Yes proceeds, so
        /// both No and Cancel abort. The format runs on a background task, and the progress window
        /// opened here is closed by CardNfc_WriteFinished.
        /// </summary>
        private void btFormat_Click(object sender, RoutedEventArgs e)
        {
            if (cardNfc.CardPrezent == false) return;
            string msg;
            if (cardNfc.CardNou == false)
                msg = "Se vor STERGE datele de pe card.\n Continuati ?";
            else
                msg = "Se va formata cardul ?";

            if (MessageBox.Show(msg, " A T E N T I E", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            clickFormat = true;


            pgwin = new ProgressWin();
            pgwin.Show();

            Task tw = new Task(() =>
            {
                CardNfc.FormatCard();
            });
            tw.Start();
        }

        //*******************
        string txtseriecard = "";  //seria per card citita
        /// <summary>
        /// Null means no server-side series filter; otherwise it holds the card ids returned for
        /// the typed series.
        /// </summary>
        List<int> idcserie = null;
        private void txtFindIdCard_GotFocus(object sender, RoutedEventArgs e)
        {
            // The text on entry is stored so LostFocus can tell whether the search actually
            // changed.
            txtseriecard = txtFindIdCard.Text; //textul curent
        }

        private void txtFindIdCard_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Source == txtFindIdCard && e.Key == Key.Return)
            {
                // Moving focus to the grid triggers LostFocus on the search box, which runs the
                // search.
                gridCarduri.Focus();
                e.Handled = true;
            }
        }
        //filtreaza dupa seria
        private bool IdCarduriSerie()
        {
            // Empty text or text starting with a non-digit clears the id list, leaving the
            // name-prefix match in cvs_Filter. Digit-led text is sent to the CarduriFiltruSerie
            // endpoint with the token and company id.
            if (string.IsNullOrWhiteSpace(txtseriecard))
            {
                idcserie = null;  //reset -> vis all
                return true;
            }
            string s = txtseriecard.Trim();
            if (char.IsDigit(s[0]) == false)
            {
                txtseriecard = s;
                idcserie = null;  //reset -> vis all
                return true;
            }

            Mouse.OverrideCursor = Cursors.Wait;

            HttpApi api = new HttpApi();
            api.AddParameter("token", this.ECRContext.token);
            api.AddParameter("idFirma", this.ECRContext.CurrentIdFirma.ToString());
            api.AddParameter("pserie", txtseriecard);

            s = api.Get(this.ECRContext.UriApi, "CarduriFiltruSerie");
            Mouse.OverrideCursor = null;

            //eroare
            if (s.Length >= 6 && string.Compare(s.Substring(0, 6), "eroare", true) == 0)
            {
                MessageBox.Show(s);
                return false;
            }

            idcserie = new List<int>();
            // The reply is a semicolon-separated id list, and blank or non-numeric pieces are
            // skipped. Example: "12;15;;x;20" gives 12, 15, 20. An empty reply yields an empty
            // list, so every card is hidden.
            string[] sa = s.Split(new char[] { ';' });
            foreach (string aid in sa)
                if (!string.IsNullOrWhiteSpace(aid))
                {
                    int id;
                    if (int.TryParse(aid, out id)) idcserie.Add(id);
                }

            return true;
        }

        private void txtFindIdCard_LostFocus(object sender, RoutedEventArgs e)
        {
            // Runs the search only when the text differs from the value stored on focus; the view
            // is refreshed only if IdCarduriSerie succeeds, so a server error keeps the current
            // view.
            if (txtseriecard != txtFindIdCard.Text)
            {
                txtseriecard = txtFindIdCard.Text.Trim();
                if (IdCarduriSerie())
                {
                    CollectionViewSource cvs = this.FindResource("carduri") as CollectionViewSource;
                    cvs.View.Refresh();
                    navgridCarduri.UpdateItemsCount();
                }
            }
        }

        private void btDelFindIdCard_Click(object sender, RoutedEventArgs e)
        {
            // Clears the text, the stored text and the id list together, so the filter falls back
            // to showing every card that passes the other filters.
            if (!string.IsNullOrWhiteSpace(txtFindIdCard.Text))
            {
                txtseriecard = "";
                txtFindIdCard.Text = "";
                idcserie = null;
                CollectionViewSource cvs = this.FindResource("carduri") as CollectionViewSource;
                cvs.View.Refresh();
                navgridCarduri.UpdateItemsCount();
            }
        }

        private void rbFilter_Click(object sender, RoutedEventArgs e)
        {
            // The filter reads the radio buttons directly, so a view refresh and recount is all a
            // radio click needs.
            CollectionViewSource cvs = this.FindResource("carduri") as CollectionViewSource;
            cvs.View.Refresh();
            navgridCarduri.UpdateItemsCount();
        }

        private void cmbFiltru_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CollectionViewSource cvs = this.FindResource("carduri") as CollectionViewSource;
            // Returns when the view source or its view does not exist yet, as may happen on an
            // early selection change.
            if (cvs == null || cvs.View == null) return;
            cvs.View.Refresh();
            navgridCarduri.UpdateItemsCount();
        }
    }
}
