/*
 * Runs the window that extends a subscription stored on an NFC card. It shows the holder and
 * latest Abonament read from nfcCard, builds a follow-on Abonament inside a copy of the card
 * (CardNou) and prices it. It then issues a receipt through CasaDeMarcat and writes CardNou's
 * bytes back to the card. Card events may arrive on other threads and are marshalled to the
 * dispatcher before CardStateChanged rebuilds the view. The caller must set nfcCard, CasaDeMarcat
 * and ecrcontext before the window loads, and without nfcCard it closes at once. DialogResult
 * becomes true only after both the receipt and the card write succeed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.ComponentModel;
using ECRData.Abonamente;

namespace ECRData
{
    /// <summary>
    /// Interaction logic for AbonamentSofer.xaml
    /// </summary>
    public partial class AbonamentSofer : Window
    {
        /// <summary>
        /// Signature for NfcCard_ProgressChange when it reposts itself to the dispatcher; the
        /// instance is cached in progressChange.
        /// </summary>
        private delegate void progressChangeHandler(float ratio);
        /// <summary>
        /// Index passed to GetWindowLong/SetWindowLong to read and write the window style bits.
        /// </summary>
        private const int GWL_STYLE = -16;
        /// <summary>
        /// System-menu style bit (0x80000); clearing it removes the title-bar close box and system
        /// menu.
        /// </summary>
        private const int WS_SYSMENU = 524288;
        [DllImport("user32.dll", SetLastError = true)]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        /// <summary>
        /// Signature used to repost NfcCard_CardStateChanged onto the UI thread; the instance is
        /// created once and cached in nfcCardCardStateChanged.
        /// </summary>
        private delegate void nfcCard_CardStateChangedDel();
        public NfcCard nfcCard { get; set; }
        private nfcCard_CardStateChangedDel nfcCardCardStateChanged;
        /// <summary>
        /// The new subscription built by btPrel_Click; its PropertyChanged events re-evaluate
        /// whether btBon may be enabled, and the handler is detached on close.
        /// </summary>
        private Abonament AboNou;
        public ucCasaMarcat CasaDeMarcat { get; set; }
        /// <summary>
        /// Receipt record for the current issue; null when none is pending or after the receipt or
        /// card dump failed, and kept after a failed card write so it can be retried.
        /// </summary>
        BiletCasa bilc;
        private delegate void biletEmisDelegate(string er);
        biletEmisDelegate biletEmis;
        /// <summary>
        /// Set once the receipt has been issued; from then on btBon_DoubleClick refuses a second
        /// receipt.
        /// </summary>
        bool bonEmis;
        progressChangeHandler progressChange;
        /// <summary>
        /// CasaDeMarcat is still null here, so ShowError("") skips the open-receipt branch and,
        /// through AboNou_PropertyChanged with AboNou null, leaves btBon disabled.
        /// </summary>
        public AbonamentSofer()
        {
            InitializeComponent();
            btBon.Visibility = Visibility.Hidden;
            lbSuma.Visibility = Visibility.Hidden;
            Loaded += new RoutedEventHandler(AbonamentSofer_Loaded);
            Closed += new EventHandler(AbonamentSofer_Closed);
            bonEmis = false;
            ShowError("");
            ucAbo.Visibility = Visibility.Hidden;
        }


        /// <summary>
        /// Detaches the card and subscription handlers so later card events no longer reach the
        /// closed window, then drops the shared references.
        /// </summary>
        private void AbonamentSofer_Closed(object sender, EventArgs e)
        {
            if (AboNou != null) AboNou.PropertyChanged -= new PropertyChangedEventHandler(AboNou_PropertyChanged);
            Closed -= new EventHandler(AbonamentSofer_Closed);
            if (nfcCard != null) nfcCard.CardStateChanged -= new NfcCard.CardStateChangedHandler(NfcCard_CardStateChanged);
            CasaDeMarcat = null;
            nfcCard = null;
            ecrcontext = null;
        }

        public ECRContext ecrcontext { get; set; }
        /// <summary>
        /// Subscribes to card events, strips the system menu and runs CardStateChanged once so the
        /// window reflects the card already present.
        /// </summary>
        void AbonamentSofer_Loaded(object sender, RoutedEventArgs e)
        {
            if(nfcCard == null)
            {
                Close();
                return;
            }
            nfcCard.CardStateChanged += new NfcCard.CardStateChangedHandler(NfcCard_CardStateChanged);
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;

            // Reads the current style and writes it back with WS_SYSMENU masked out, so every
            // other style bit is preserved.
            var value = GetWindowLong(hwnd, GWL_STYLE);
            SetWindowLong(hwnd, GWL_STYLE, (int)(value & ~WS_SYSMENU));
            General.HideMinimizeAndMaximizeButtons(this, true, false);
            // Positioning errors are swallowed so they cannot stop the initial card display.
            try
            {
                this.Top = 10;
                this.Left = 10;
            }
            catch(Exception) { }
            CardStateChanged();
        }
        /// <summary>
        /// Works in two modes. With CardNou null it shows the current card and decides whether
        /// btPrel may start a prolongation. With CardNou set, a prolongation is pending and it only
        /// checks that the card presented is the same one (same IdCard). abOK collects every reason
        /// the card cannot be used.
        /// </summary>
        private void CardStateChanged()
        {
            bool abOK = true;
            // A missing, failing or new card, or an open receipt on the register, always disables
            // btBon.
            if ( !nfcCard.CardPrezent || nfcCard.CardHasError || nfcCard.CardNou || CasaDeMarcat.BonDeschisErr)
            {
                abOK = false;
                btBon.IsEnabled = false;
                // Refreshes the error panel so it shows the open-receipt message.
                if (CasaDeMarcat.BonDeschisErr) this.ShowError("");
            }
            if (CardNou == null)
            {
                if(!nfcCard.CardPrezent)
                {
                    lbNume.Text = "Card lipsa";
                    lbNume.Background = Brushes.Yellow;
                    lbLastAbo.Text = "Ultimul abonament: - ";
                }
                else if (nfcCard.CardHasError || nfcCard.CardNou)
                {
                    if(nfcCard.CardHasError) lbNume.Text = nfcCard.CardError; else lbNume.Text = "Card invalid";
                    lbNume.Background = Brushes.MistyRose;
                    lbLastAbo.Text = "Ultimul abonament: - ";
                }
                else if(nfcCard.Abonament1 == null)
                {
                    lbNume.Text = "Card fara abonamente";
                    lbNume.Background = Brushes.MistyRose;
                    lbLastAbo.Text = "Ultimul abonament: - ";
                    abOK = false;
                }
                if(abOK)
                {
                    // A non-blank result blocks the card and is shown in place of the holder's
                    // name.
                    string ar = CasaDeMarcat.CheckCardArtInAsteptare(false);
                    if(!string.IsNullOrWhiteSpace(ar))
                    {
                        lbNume.Text = ar;
                        lbNume.Background = Brushes.MistyRose;
                        lbLastAbo.Text = "Ultimul abonament: - ";
                        abOK = false;
                    }
                }
                if(abOK)
                {
                    // Returning here leaves the route list and btPrel as they were.
                    if(string.IsNullOrWhiteSpace(nfcCard.Nume))
                    {
                        ShowError("Date corupte: lipseste numele");
                        return;
                    }
                    lbNume.Background = Brushes.WhiteSmoke; 
                    string s = nfcCard.Nume + " ";
                    if(!string.IsNullOrWhiteSpace(nfcCard.Prenume)) s += nfcCard.Prenume;
                    if(nfcCard.Student) s += " (student)"; else if(nfcCard.Elev) s += " (elev)"; else if(nfcCard.Angajat) s += " (angajat)";
                    lbNume.Text = s;
                    if(nfcCard.Abonament1 == null) lbLastAbo.Text = "Cardul nu are abonamente";
                    else
                    {
                        Abonament ab1 = nfcCard.Abonament1;
                        Abonament ab = nfcCard.Abonament1;
                        // Takes the latest subscription: Abonament2 wins when its DeLa is the same
                        // or later, e.g. Abonament1 from 1 Mar and Abonament2 from 1 Apr gives
                        // Abonament2.
                        if (nfcCard.Abonament2 != null && nfcCard.Abonament2.DeLa >= nfcCard.Abonament1.DeLa) ab = nfcCard.Abonament2;
                        s = string.Format("{0:dd/MM/yyyy} - {1:dd/MM/yyyy}", ab.DeLa, ab.PanaLa);
                        if (ab.Val != null) s += ", suma = " + string.Format("{0:0.00}", ab.Val);
                        lbLastAbo.Text = "Ultimul abonament: " + s;
                        // ls holds the text lines bound to itmTrasee; rr is the number of the next
                        // route to show.
                        List<String> ls = new List<string>();
                        int rr = 1;
                        var pretrt = new List<TraseuAbonament>();
                        foreach (TraseuAbonament ta in ab.TraseeCard)
                        {
                            Traseu d = ecrcontext.Trasee.FirstOrDefault(x => x.Id == ta.Id);
                            if (d == null)
                            {
                                ShowError("Cardul are trasee nealocate casei de marcat");
                                return;
                            }
                            if (!ta.IdPlec.HasValue || !ta.IdSos.HasValue)
                            {
                                ShowError("Localitate de plecare/sosire lipsa.");
                                return;
                            }
                            var locP = ecrcontext.Localitati.FirstOrDefault(x => x.Id == ta.IdPlec.Value);
                            if (locP == null)
                            {
                                ShowError("Statie de plecare necunoscuta.");
                                return;
                            }
                            var locS = ecrcontext.Localitati.FirstOrDefault(x => x.Id == ta.IdSos.Value);
                            if (locS == null)
                            {
                                ShowError("Statie de sosire necunoscuta.");
                                return;
                            }
                            // Routes are deduplicated regardless of direction, so A→B and B→A are
                            // listed once.
                            if (pretrt.Exists(x => (x.IdPlec == locP.Id && x.IdSos == locS.Id) || (x.IdPlec == locS.Id && x.IdSos == locP.Id)))
                            {
                                continue;
                            }
                            pretrt.Add(ta);

                            // After two distinct routes are listed, a third adds " 3. ..." and the
                            // loop stops.
                            if (rr >= 3)
                            {
                                ls.Add(" 3. ...");
                                break;
                            }
                            // The part of Denumire before the first '-' goes on the numbered line,
                            // a non-blank second part on its own line, then the two stations.
                            string[] w = d.Denumire.Split('-');
                            ls.Add((rr > 1 ? "  " : "") + rr + ". " + w[0]);
                            if (w.Length > 1 && !string.IsNullOrWhiteSpace(w[1])) ls.Add(w[1]);
                            ls.Add(" (" + locP.Denumire);
                            ls.Add(" - ");
                            ls.Add(locS.Denumire + ")");
                            rr++;
                        }
                        itmTrasee.ItemsSource = ls;
                        // ab1 != ab means Abonament2 is the latest; if both still end after today
                        // a prolongation already exists. E.g. today the 15th, Abonament1 ending
                        // the 30th, Abonament2 next month: btPrel is disabled.
                        if (ab1 != ab && ab1.PanaLa > DateTime.Today && ab.PanaLa > DateTime.Today)
                        {
                            ShowError("Exista deja prelungire");
                            btPrel.IsEnabled = false;
                        }
                        else btPrel.IsEnabled = true;
                    }
                }
                else
                {
                    // Any unusable card discards the pending new subscription and clears the route
                    // list.
                    btPrel.IsEnabled = false;
                    ucAbo.Visibility = Visibility.Hidden;
                    AboNou = null;
                    ucAbo.DataContext = null;
                    itmTrasee.ItemsSource = null;
                    ShowError("");
                }
            }
            else
            {
                // CardNou is set, so only the identity of the presented card matters here.
                if (!abOK) ShowError("Card lipsa/invalid");
                else if (nfcCard.IdCard != CardNou.IdCard) ShowError("Cardul nu este al persoanei");
                else
                {
                    this.ShowError("");
                    lbNume.Background = Brushes.WhiteSmoke;
                    ucAbo.DataContext = AboNou;
                    stkSuma.DataContext = AboNou;
                    ucAbo.Visibility = Visibility.Visible;
                    // A receipt that was issued (bonEmis) but whose card write failed leaves bilc
                    // set, so putting the same card back retries the write without issuing a
                    // second receipt. While the receipt is still being issued nothing is written.
                    if(bilc != null && bonEmis)
                        biletEmisFunc("");
                }
            }
        }
        /// <summary>
        /// Copy of the card carrying the old and new subscriptions; while it is non-null
        /// CardStateChanged runs in verify mode.
        /// </summary>
        public NfcCard CardNou { get; set; }
        /// <summary>
        /// A blank message hides the panel and re-evaluates btBon through AboNou_PropertyChanged.
        /// While a receipt is open on the register, the message is forced to mention it, btBon is
        /// disabled and the button label changes so btErrMsg_Click can try to close that receipt.
        /// It always hides the progress bar.
        /// </summary>
        private void ShowError(string er)
        {
            if(CasaDeMarcat != null && CasaDeMarcat.BonDeschisErr)
            {
                btErrMsg.Content = "Inchide";
                if (string.IsNullOrWhiteSpace(er)) er = "Bon deschis"; else
                {
                    // Adds the prefix only when the message does not already mention "deschis".
                    if (er.IndexOf("deschis", StringComparison.InvariantCultureIgnoreCase) < 0)
                        er = "Bon deschis: " + er;
                }
                btBon.IsEnabled = false;

            }
            else btErrMsg.Content = "OK";
            pgBar.Visibility = Visibility.Hidden;
            lbRatio.Visibility = Visibility.Hidden;
            if (!string.IsNullOrWhiteSpace(er))
            {
                tbkError.Text = er;
                panError.Visibility = Visibility.Visible;
            }
            else
            {
                panError.Visibility = Visibility.Hidden;
                AboNou_PropertyChanged(null, null);
            }
        }

        /// <summary>
        /// The card raises this on a different thread; BeginInvoke reposts it asynchronously to the
        /// UI thread before CardStateChanged touches any control.
        /// </summary>
        private void NfcCard_CardStateChanged()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                if (nfcCardCardStateChanged == null)
                    nfcCardCardStateChanged = new nfcCard_CardStateChangedDel(NfcCard_CardStateChanged);
                Dispatcher.BeginInvoke(nfcCardCardStateChanged);
                return;
            }
            CardStateChanged();
        }
        /// <summary>
        /// Builds CardNou as a copy of the card whose Abonament1 is a copy of the latest
        /// subscription and whose Abonament2 is the new AboNou, then prices it and shows it.
        /// </summary>
        void btPrel_Click(object sender, RoutedEventArgs e)
        {
            if (nfcCard.Abonament1 == null) return;
            Abonament ab = nfcCard.Abonament1;
            if (nfcCard.Abonament2 != null && nfcCard.Abonament2.DeLa >= nfcCard.Abonament1.DeLa) ab = nfcCard.Abonament2;
            lbVal.Visibility = Visibility.Visible;
            CardNou = new NfcCard();
            CardNou.CopyFrom(nfcCard);
            CardNou.Abonament1 = new Abonament();
            CardNou.Abonament1.CopyFrom(ab, false);
            AboNou = new Abonament();
            // The handler is attached before CopyFrom so property changes made while copying
            // already update btBon.
            AboNou.PropertyChanged +=new PropertyChangedEventHandler(AboNou_PropertyChanged);
            AboNou.CopyFrom(ab,true);
            AboNou.NrCalEf = 0;
            AboNou.BonEmis = false;
            DateTime dt;
            // The new period starts the day after the current one ends if that end is today or
            // later (ends 31 May, today 20 May: starts 1 Jun), otherwise today.
            if (AboNou.PanaLa >= DateTime.Today)
                dt = AboNou.PanaLa.AddDays(1);
            else dt = DateTime.Today;
            AboNou.DeLa = dt;
            AboNou.Integral = true;
            if(AboNou.Integral)
            {
                // One calendar month minus a day: 1 Jun gives 30 Jun, 15 Jan gives 14 Feb.
                AboNou.PanaLa = AboNou.DeLa.AddMonths(1).AddDays(-1);
                AboNou.NrZileText = "Integral";
            }
            else
            {
                int tm = AboNou.NrZile;
                AboNou.PanaLa = AboNou.DeLa.AddDays(tm - 1);
                AboNou.NrZileText = tm.ToString(); 
            }
            // The day count is inclusive: 1 Jun to 30 Jun gives 30.
            AboNou.NrZile = (AboNou.PanaLa - AboNou.DeLa).Days + 1;
            CardNou.Abonament2 = AboNou;
            CardNou.NrImagini = 2;
            PretAbonament();
            btBon.Visibility = Visibility.Visible;
            lbSuma.Visibility = Visibility.Visible;
            btPrel.IsEnabled = false;
            ucAbo.DataContext = AboNou;
            stkSuma.DataContext = AboNou;
            ucAbo.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// btBon is enabled only for a positive Val with no Error and no open receipt; also called
        /// with null arguments just to re-run this check.
        /// </summary>
        private void AboNou_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (AboNou == null) btBon.IsEnabled = false;
            else
            {
                if (AboNou.Val != null && AboNou.Val > 0 && string.IsNullOrWhiteSpace(AboNou.Error) && !CasaDeMarcat.BonDeschisErr)
                    btBon.IsEnabled = true;
                else btBon.IsEnabled = false;
            }
        }
        /// <summary>
        /// Gives each route of AboNou the Pret of the first PLU of its Traseu with exactly the same
        /// IdPlec and IdSos, so direction matters. At the first route without a price it sets
        /// ErrorPret naming the stations and returns before AbonamentWin.PretAbonament is called.
        /// Otherwise it raises "Error" so bindings and btBon re-evaluate.
        /// </summary>
        public void PretAbonament()
        {
            AboNou.ErrorPret = null;
            btBon.IsEnabled = false;
            foreach (TraseuAbonament ta in AboNou.TraseeCard)
            {
                // Clears the old price so a stale value cannot survive a failed lookup.
                ta.Pret = null;
                var t = ecrcontext.Trasee.FirstOrDefault(x => x.Id == ta.Id);
                if(t != null)
                {
                    foreach(PLU p in t.Preturi)
                    {
                        if(p.IdPlec == ta.IdPlec && p.IdSos == ta.IdSos)
                        {
                            ta.Pret = p.Pret;
                            break;
                        }
                    }
                }
                if(ta.Pret == null)
                {
                    string er = "Pret traseu lipsa ";
                    if(ta.IdPlec != null && ta.IdSos != null)
                    {
                        var  l = ecrcontext.Localitati.FirstOrDefault(x => x.Id == ta.IdPlec.Value);
                        if(l != null) er += " intre " + l.Denumire;
                        l = ecrcontext.Localitati.FirstOrDefault(x => x.Id == ta.IdSos.Value);
                        if (l != null) er += " si " + l.Denumire;
                    }
                    AboNou.ErrorPret = er;
                    return ;
                }
            }
            AbonamentWin.PretAbonament(AboNou, AboNou.TraseeCard, null, CardNou, ecrcontext);
            AboNou.OnPropertyChanged("Error");
        }

        /// <summary>
        /// Asks the register to close its open receipt, re-evaluates btBon, then shows any
        /// remaining error or hides the panel.
        /// </summary>
        private void btErrMsg_Click(object sender, RoutedEventArgs e)
        {
            bool dayChange = false;
            string err = CasaDeMarcat.InchideBonDeschis(ref dayChange);
            AboNou_PropertyChanged(null, null);
            if (!string.IsNullOrWhiteSpace(err))
                ShowError(err);
            else panError.Visibility = Visibility.Hidden;
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                if (gridAbo.RowDefinitions.Count > 1)
                {
                    var r = gridAbo.RowDefinitions[0];
                }
            }
            catch (Exception ) { }
        }

        /// <summary>
        /// The guards run on every click, but the receipt is issued only from the second click on;
        /// a first click just arms the button.
        /// </summary>
        private void btBon_DoubleClick(object sender, DoubleClickButton.DoubleClickEvent e)
        {
            if(bonEmis)
            {
                ShowError("Bon deja emis");
                return;
            }
            if(AboNou == null)
            {
                ShowError("Dati prelungire");
                return;
            }
            if(AboNou.Val == null || AboNou.Val <= 0)
            {
                ShowError("Valoare abonament 0");
                return ;
            }
            if(CasaDeMarcat.BonDeschisErr)
            {
                ShowError("Bon deschis");
                return ;
            }
            if(e.ClickNumber < 2)
            {
                return;
            }
            // Route fields start at zero and are filled from the first route that has both
            // stations.
            bilc = new BiletCasa();
            bilc.TipBilet = BiletCasaTip.Abonament;
            bilc.DataOra = DateTime.Now;
            bilc.TipPlata = 0;
            bilc.IdTras = 0;
            bilc.IdPlec = 0;
            bilc.IdSos = 0;
            bilc.NrBilet = 0;
            bilc.NrZ = 0;
            // biletEmisFunc later compares this with the card presented before writing.
            bilc.IdAbo = nfcCard.IdCard;
            bilc.Pret = AboNou.Val.Value;
            bilc.Incasat = bilc.Pret;
            bilc.DeLa = AboNou.DeLa;
            bilc.PanaLa = AboNou.PanaLa;
            bilc.Trasee = AboNou.Trasee;
            bilc.CalZiTras = AboNou.CalZiTras;
            if (AboNou.Integral) bilc.NrZileText = "Integral"; else  bilc.NrZileText = AboNou.NrZile.ToString();
            bilc.NrCal = AboNou.NrCal;
            bilc.SaDu = AboNou.SaDu;
            bilc.CuSc = AboNou.CuSc;
            bilc.DejaSalvat = false;
            string t = "";
            // Holding the card's LockObject keeps the presence checks and WriteBuffer together
            // under the card's own lock.
            lock (nfcCard.LockObject)
            {
                // A card that went away is dropped silently, with no receipt and no message.
                if (!nfcCard.CardPrezent || nfcCard.CardHasError || nfcCard.CardNou)
                {
                    bilc = null;
                    return;
                }
                try
                {
                    // BonEmis is set before WriteBuffer so the serialized card data carries it.
                    AboNou.BonEmis = true;
                    var bc = CardNou.WriteBuffer();
                    // Each byte becomes two uppercase hex digits, e.g. 0x0A, 0xFF gives "0AFF";
                    // biletEmisFunc decodes these pairs.
                    for (int r = 0; r < bc.Length; r++) t += bc[r].ToString("X2");
                } catch(Exception)
                {
                    ShowError("Eroare date X2");
                    bilc = null ;
                    return;
                }
            }
            // Marks the card as not yet written; it is set to 0 only after a successful write,
            // just before saving.
            bilc.WriteCardErr = 1;
            bilc.DumpCard = t;

            t = "";
            var ir = new List<TraseuAbonament>();

            // Same direction-free deduplication as in CardStateChanged, so each route pair prints
            // once.
            foreach(TraseuAbonament ta in AboNou.TraseeCard)
            {
                var tta = ir.FirstOrDefault(x => (x.IdPlec == ta.IdPlec && x.IdSos == ta.IdSos) || (x.IdPlec == ta.IdSos && x.IdSos == ta.IdPlec));
                if(tta == null) ir.Add(ta);
            }
            foreach (TraseuAbonament ta in ir)
            {
                string s = "";
                if (ta.IdPlec != null && ta.IdSos != null)
                {
                    if (bilc.IdTras == 0)
                    {
                        bilc.IdTras = ta.Id;
                        bilc.IdPlec = ta.IdPlec.Value;
                        bilc.IdSos = ta.IdSos.Value;
                    }
                    // Prints "Plec.:"/"Sos.:" lines when both stations are known, otherwise falls
                    // back to the route's Denumire.
                    var lP = ecrcontext.Localitate(ta.IdPlec.Value);
                    var lS = ecrcontext.Localitate(ta.IdSos.Value);
                    if (lP != null && lS != null)
                    {
                        s = "Plec.:" + lP.Denumire + "\n";
                        s += "Sos.:" + lS.Denumire;
                    }
                    else s = ta.Denumire;
                }
                else s = ta.Denumire;
                if (t.Length > 0) t += "\n";
                t += s;
            }
            // The receipt text is the date range followed by the route lines, passed as the third
            // argument to EmiteBilet.
            string de = "De la " + string.Format("{0:dd/MM/yyyy}",bilc.DeLa) + "\n";
            de += "Pana la " + string.Format("{0:dd/MM/yyyy}",bilc.PanaLa);
            if (t.Length > 0)
                t = de + "\n" + t;
            else t = de;

            if(biletEmis == null) biletEmis = new biletEmisDelegate(biletEmisFunc);

            List<BiletCasa> bil = new List<BiletCasa>();
            bil.Add(bilc);
            // EmiteBilet runs off the UI thread; its arguments travel in an object array read at
            // indices 0, 2 and 5, and the result returns synchronously through Dispatcher.Invoke
            // to biletEmisFunc.
            Task.Factory.StartNew((args) =>
            {
                object[] va = (object[])args;
                string er = CasaDeMarcat.EmiteBilet((List<BiletCasa>)va[0], null, (string)va[2], "", "", (NfcCard)va[5]);
                this.Dispatcher.Invoke(biletEmis,er);
            }, new object[] { bil, null, t, null, null, nfcCard });

            // Keeps the button's click status until biletEmisFunc calls btBon.ClearButtonStatus.
            e.ClearButtonStatus = false;
        }
        /// <summary>
        /// A non-blank er means the receipt failed: bilc is dropped and the register is re-checked
        /// for an open receipt. Otherwise bonEmis is set and the stored card dump is written.
        /// CardStateChanged also calls this with "" to retry a failed write.
        /// </summary>
        private void biletEmisFunc(string er)
        {
            btBon.ClearButtonStatus();
            if (!string.IsNullOrWhiteSpace(er))
            {
                bilc = null;
                if (!CasaDeMarcat.BonDeschisErr)
                    CasaDeMarcat.CheckBonDeschis();
                ShowError(er);
                return;
            }
            bonEmis = true;
            if (!nfcCard.CardPrezent || nfcCard.CardNou)
            {
                ShowError("Card lipsa");
                return;
            }
            if (nfcCard.CardHasError)
            {
                ShowError(nfcCard.CardError);
                return;
            }
            string t = "";
            try
            {
                // Writing stops if the card presented is not the one the receipt was issued for.
                if (nfcCard.IdCard != bilc.IdAbo.Value)
                {
                    ShowError("Cardul nu este al persoanei");
                    return;
                }
                nfcCard.AlimetariPrePaidInAsteptare.Clear();
                t = bilc.DumpCard;
                // Decodes the hex pairs back to bytes, e.g. "0AFF" gives { 0x0A, 0xFF }.
                byte[] cbytes = new byte[t.Length / 2];
                for (int r = 0; r < t.Length; r += 2)
                    cbytes[r / 2] = Convert.ToByte(t.Substring(r, 2), 16);
                // Called before showing the progress bar, because ShowError hides it.
                this.ShowError("");
                pgBar.Value = 0;
                pgBar.Minimum = 0;
                pgBar.Maximum = 100;
                pgBar.Visibility = Visibility.Visible;
                lbRatio.Text = "0 %";
                lbRatio.Visibility = Visibility.Visible;
                // Processing an empty delegate at Background priority lets the pending layout and
                // render run, so the progress bar appears before WriteCard blocks the thread.
                Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
                {
                }));
                // The handler is attached only for the duration of this write.
                nfcCard.ProgressChange += new NfcCard.ProgressChangeHandler(NfcCard_ProgressChange);
                t = nfcCard.WriteCard(true, 0, 0, cbytes, true);
                nfcCard.ProgressChange -= new NfcCard.ProgressChangeHandler(NfcCard_ProgressChange);

                // On failure bilc stays set with WriteCardErr 1, so presenting the card again
                // retries the write.
                if (!string.IsNullOrWhiteSpace(t))
                {
                    ShowError(t);
                    return ;
                }
                // The receipt record is saved only after the card write succeeded.
                bilc.WriteCardErr = 0;
                ecrcontext.MasterFile.SaveObject(bilc, true, true);
                pgBar.Visibility = Visibility.Hidden;
                lbRatio.Visibility = Visibility.Hidden;
                DialogResult = true;
            }
            catch (Exception exc)
            {
                ShowError(exc.Message);
            }
        }
        /// <summary>
        /// ratio runs from 0 to 1; e.g. 0.5 shows "50%" and sets the bar to 50, and anything from 1
        /// up pins it at 100.
        /// </summary>
        private void NfcCard_ProgressChange(float ratio)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                if (progressChange == null) progressChange = new progressChangeHandler(NfcCard_ProgressChange);
                Dispatcher.BeginInvoke(progressChange, ratio);
                return;
            }
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
            {
                lbRatio.Text = string.Format("{0:0%}", ratio);
                if (ratio < 1)
                    pgBar.Value = ratio * 100;
                else pgBar.Value = 100;
            }));
        }

        /// <summary>
        /// With no prolongation started and no card present a single click closes the window;
        /// otherwise a second click is needed.
        /// </summary>
        private void btClose_DoubleClick(object sender, DoubleClickButton.DoubleClickEvent e)
        {
            if (this.CardNou == null && !nfcCard.CardPrezent)
                this.Close();
            if(e.ClickNumber == 2)
                this.Close();
        }
    }
}
