using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DaisyLib;
using ECRData.Abonamente;
using ECRData.butoane;

namespace ECRData
{
    /// <summary>
    /// The register's selling screen inside CasaMarcatWin. The trip's route and departure stop are
    /// chosen from rows of buttons (the master file's routes, then the route's towns); a town pressed
    /// during the trip sells a ticket to it from the current stop. A card in the reader is validated
    /// against its subscription. Tickets, trips, Z reports, card writes and GPS positions all go to
    /// the journal through the master file; the receipt goes to the fiscal printer (Daisy on DPrintCom,
    /// its text to DPrintFile).
    /// </summary>
    public partial class ucCasaMarcat : UserControl
    {
        public class AboSoferEvent
        {
            public bool OK { get; set; }
        }
        public delegate void PrelAbonamentClickHandler(AboSoferEvent e);
        public event PrelAbonamentClickHandler PrelAbonamentClick;
        public delegate void GPSStateChangedHandler(bool gpsenabled, double lat, double lon);
        /// <summary>
        /// Raised on the UI thread for every position sentence read from GPSCom.
        /// </summary>
        public event GPSStateChangedHandler GPSStateChanged;

        private const uint RanduriPePagina = 6;
        private RanduriButoane randuri = new RanduriButoane();
        private uint pagina = 0;
        // The trip's route (or the one being chosen) and the stop the tickets are sold from.
        private Traseu traseu = null;
        private Localitate statie = null;
        // The next town pressed becomes the current stop instead of a destination.
        private bool alegeStatia = false;
        // The validation whose card write is being repeated (ValidareRepetare), and its subscription.
        private BiletCasa bilValidare = null;
        private DateTime deLaValidare;
        private Daisy daisy = new Daisy();
        private object lockDaisy = new object();
        // The Z report number the tickets belong to: the printer's last one plus one.
        private int nrZ = 0;
        private int gpsGen = 0;
        private bool gpsFix = false;
        private string gpsCom = null;
        private SerialPort gpsPort = null;
        private NfcCard mNfcCard = null;

        public DatabaseMaster dbmaster { get; set; }
        /// <summary>
        /// True while CasaMarcatWin shows the subscription extension dialog, which handles the card
        /// then.
        /// </summary>
        public bool AboSofer { get; set; }
        /// <summary>
        /// The printer holds an open receipt: no new receipt until it is closed.
        /// </summary>
        public bool BonDeschisErr { get; private set; }
        /// <summary>
        /// The trip under way; null between trips.
        /// </summary>
        public Cursa CursaCur { get; private set; }

        public NfcCard NfcCard
        {
            get { return mNfcCard; }
            set
            {
                if (mNfcCard != null) mNfcCard.CardStateChanged -= NfcCard_CardStateChanged;
                mNfcCard = value;
                if (mNfcCard != null) mNfcCard.CardStateChanged += NfcCard_CardStateChanged;
                btPrelAbo.IsEnabled = mNfcCard != null;
            }
        }

        private ECRContext ECRContext
        {
            get { return dbmaster == null ? null : dbmaster.ECRContext; }
        }

        public ucCasaMarcat()
        {
            InitializeComponent();
            Afiseaza();
        }

        private void Mesaj(string s)
        {
            tbkMesaj.Text = s;
        }

        #region date, trasee si cursa
        /// <summary>
        /// Called once a user is logged in: loads the register's data (its routes, towns and users)
        /// with its serial and access code, reads the printer's Z counter and resumes the trip the
        /// journal left open.
        /// </summary>
        public void ContextGotToken()
        {
            ECRContext ctx = ECRContext;
            if (ctx == null) return;
            lblUser.Text = "User: " + ctx.User.UserName;
            Mesaj("");
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                ctx.GetData(true, 2);
            }
            catch (Exception ex)
            {
                Mesaj("Eroare incarcare date casa: " + ex.Message);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
            if (!string.IsNullOrWhiteSpace(dbmaster.DPrintCom))
            {
                string er = "";
                lock (lockDaisy) daisy.StatusECR(dbmaster.DPrintCom, ref er);
                if (string.IsNullOrWhiteSpace(er)) nrZ = (int)daisy.NrZ + 1;
                else Mesaj("Casa de marcat: " + er);
            }
            Cursa cu = dbmaster.Jurnal == null ? null : dbmaster.Jurnal.LastCursa;
            if (CursaCur == null && cu != null && cu.Saved && !cu.Inchisa)
            {
                CursaCur = cu;
                traseu = ctx.Trasee.FirstOrDefault(x => x.Id == cu.IdTras);
                if (traseu != null) statie = traseu.Localitati.FirstOrDefault(x => x.Id == cu.IdPlec);
            }
            pagina = 0;
            Afiseaza();
        }

        /// <summary>
        /// After the settings dialog: the GPS restarts on a changed port and the buttons are redrawn
        /// from the data the dialog may have reloaded.
        /// </summary>
        public void UpdateCasa()
        {
            if (dbmaster == null) return;
            if (dbmaster.GPSCom != gpsCom)
            {
                StopGPS();
                Task.Factory.StartNew(() => StartGPS());
            }
            Afiseaza();
        }

        /// <summary>
        /// Shows the routes while none is chosen, then the route's towns: the departure stop before
        /// the trip starts, a destination (or the current stop) during it.
        /// </summary>
        private void Afiseaza()
        {
            ECRContext ctx = ECRContext;
            List<object> ls = new List<object>();
            if (ctx != null && traseu == null)
            {
                ls.AddRange(ctx.Trasee);
                tbkAlege.Text = ls.Count > 0 ? "Alegeti traseul" : "Casa nu are trasee";
            }
            else if (traseu != null)
            {
                ls.AddRange(traseu.Localitati);
                if (CursaCur == null) tbkAlege.Text = "Alegeti statia de plecare";
                else if (alegeStatia) tbkAlege.Text = "Alegeti statia curenta";
                else tbkAlege.Text = "Alegeti destinatia (din " + (statie == null ? "?" : statie.Denumire) + ")";
            }
            else tbkAlege.Text = "";
            randuri.filldata(ls);
            if (pagina * RanduriPePagina >= randuri.GetTotalCount()) pagina = 0;
            itmRanduri.ItemsSource = randuri.GetRecordsBy(pagina * RanduriPePagina, RanduriPePagina, null);
            btPagSus.IsEnabled = pagina > 0;
            btPagJos.IsEnabled = (pagina + 1) * RanduriPePagina < randuri.GetTotalCount();
            btInapoi.IsEnabled = traseu != null && CursaCur == null;
            btInchideCursa.IsEnabled = CursaCur != null;
            btStatie.IsEnabled = CursaCur != null;
            if (CursaCur == null) tbkCursa.Text = "Nicio cursa pornita";
            else tbkCursa.Text = (traseu == null ? "Traseu " + CursaCur.IdTras : traseu.Denumire) + ", plecare " + CursaCur.DataStart.ToString("HH:mm");
        }

        private void btPag_Click(object sender, RoutedEventArgs e)
        {
            if (sender == btPagJos) pagina++;
            else if (pagina > 0) pagina--;
            Afiseaza();
        }

        private void btInapoi_Click(object sender, RoutedEventArgs e)
        {
            traseu = null;
            pagina = 0;
            Afiseaza();
        }

        private void btStatie_Click(object sender, RoutedEventArgs e)
        {
            alegeStatia = !alegeStatia;
            Afiseaza();
        }

        private void itmRanduri_Click(object sender, RoutedEventArgs e)
        {
            Button b = e.OriginalSource as Button;
            if (b == null || b.Tag == null) return;
            if (b.Tag is Traseu)
            {
                traseu = (Traseu)b.Tag;
                pagina = 0;
                Afiseaza();
                return;
            }
            Localitate loc = b.Tag as Localitate;
            if (loc == null || traseu == null) return;
            if (CursaCur == null) PornesteCursa(loc);
            else if (alegeStatia)
            {
                statie = loc;
                alegeStatia = false;
                Afiseaza();
            }
            else VindeBilet(loc);
        }

        /// <summary>
        /// Starts the trip on the chosen route from loc and writes it in the journal.
        /// </summary>
        private void PornesteCursa(Localitate loc)
        {
            Cursa cu = new Cursa();
            cu.IdTras = traseu.Id;
            cu.IdPlec = loc.Id;
            cu.DataStart = DateTime.Now;
            string er = dbmaster.SaveObject(cu, true, true);
            if (!string.IsNullOrEmpty(er))
            {
                Mesaj(er);
                return;
            }
            CursaCur = cu;
            statie = loc;
            Mesaj("");
            Afiseaza();
        }

        /// <summary>
        /// Closes the trip on the second click: its stop time is written over its journal record.
        /// </summary>
        private void btInchideCursa_DoubleClick(object sender, DoubleClickButton.DoubleClickEvent e)
        {
            if (e.ClickNumber != 2 || CursaCur == null) return;
            CursaCur.DataStop = DateTime.Now;
            // A journal sent whole (byte0 1) gives way to a new one at the next write: the trip is
            // written there in full instead of over a place in the old file.
            if (dbmaster.Jurnal != null && dbmaster.Jurnal.byte0 == 1) CursaCur.Position = -1;
            string er = dbmaster.SaveObject(CursaCur, true, true);
            if (!string.IsNullOrEmpty(er))
            {
                CursaCur.DataStop = null;
                Mesaj(er);
                return;
            }
            CursaCur = null;
            traseu = null;
            statie = null;
            alegeStatia = false;
            Mesaj("Cursa inchisa");
            Afiseaza();
        }

        /// <summary>
        /// A ticket from the current stop to loc at the route's price for that pair (in that
        /// direction), issued off the UI thread.
        /// </summary>
        private void VindeBilet(Localitate loc)
        {
            if (BonDeschisErr)
            {
                Mesaj("Bon deschis");
                return;
            }
            if (statie == null || loc.Id == statie.Id) return;
            PLU p = traseu.Preturi.FirstOrDefault(x => x.IdPlec == statie.Id && x.IdSos == loc.Id);
            if (p == null)
            {
                Mesaj("Pret lipsa intre " + statie.Denumire + " si " + loc.Denumire);
                return;
            }
            BiletCasa bil = new BiletCasa();
            bil.TipBilet = BiletCasaTip.Normal;
            bil.DataOra = DateTime.Now;
            bil.IdTras = traseu.Id;
            bil.IdPlec = statie.Id;
            bil.IdSos = loc.Id;
            bil.Pret = p.Pret;
            bil.Incasat = p.Pret;
            List<BiletCasa> bl = new List<BiletCasa>();
            bl.Add(bil);
            string text = "Bilet " + statie.Denumire + " - " + loc.Denumire;
            Cursa cu = CursaCur;
            itmRanduri.IsEnabled = false;
            Mesaj(text + "...");
            Task.Factory.StartNew(() =>
            {
                string er = EmiteBilet(bl, cu, text, "", "", null);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    itmRanduri.IsEnabled = true;
                    if (string.IsNullOrWhiteSpace(er)) Mesaj(text + ": " + bil.Incasat.ToString("0.00"));
                    else
                    {
                        if (!BonDeschisErr) CheckBonDeschis();
                        Mesaj(er);
                    }
                }));
            });
        }
        #endregion

        #region casa de marcat
        /// <summary>
        /// Issues the receipt for the tickets and saves each ticket in the journal; it may run off
        /// the UI thread. An open receipt on the printer (Daisy.FRStatus on DPrintCom) refuses it. The
        /// receipt (antet, a line per ticket that takes one, the text, the card holder, the total,
        /// subsol; a blank antet or subsol takes the company's) is written to DPrintFile when one is
        /// set. The tickets join the trip cursa when one is given. Returns "" or the error text.
        /// </summary>
        public string EmiteBilet(List<BiletCasa> bilete, Cursa cursa, string text, string antet, string subsol, NfcCard card)
        {
            if (BonDeschisErr) return "Bon deschis";
            ECRContext ctx = ECRContext;
            lock (lockDaisy)
            {
                bool deschis = false, ziNoua = false;
                string er = StareBon(ref deschis, ref ziNoua);
                if (!string.IsNullOrWhiteSpace(er)) return er;
                if (deschis)
                {
                    SetBonDeschis(true);
                    return "Bon deschis";
                }
                string bon = string.IsNullOrWhiteSpace(antet) ? ctx.Antet : antet;
                decimal total = 0;
                foreach (BiletCasa b in bilete)
                {
                    if (ctx.User != null) b.IdCasier = ctx.User.Id;
                    if (b.NrZ == 0) b.NrZ = nrZ;
                    if (b.BonCasa && b.BonFiscal)
                    {
                        bon += "\r\n" + b.TipBilet + "\t" + b.Incasat.ToString("0.00", CultureInfo.InvariantCulture);
                        total += b.Incasat;
                    }
                }
                if (!string.IsNullOrWhiteSpace(text)) bon += "\r\n" + text.Replace("\n", "\r\n");
                if (card != null) bon += "\r\nCard " + card.IdCard + ": " + card.Nume + " " + card.Prenume;
                bon += "\r\nTOTAL\t" + total.ToString("0.00", CultureInfo.InvariantCulture) + "\r\n" + (string.IsNullOrWhiteSpace(subsol) ? ctx.Subsol : subsol);
                if (total > 0 && !string.IsNullOrWhiteSpace(dbmaster.DPrintFile))
                {
                    try
                    {
                        File.WriteAllText(dbmaster.DPrintFile, bon);
                    }
                    catch (Exception ex)
                    {
                        return ex.Message;
                    }
                }
                foreach (BiletCasa b in bilete)
                {
                    er = dbmaster.SaveObject(b, true, true);
                    if (!string.IsNullOrEmpty(er)) return er;
                }
                if (cursa != null) cursa.Articole.AddRange(bilete);
            }
            return "";
        }

        /// <summary>
        /// Asks the printer on DPrintCom for its receipt (FRStatus): deschis tells an open one, and
        /// ziNoua the printer's request for a Z report. With no printer port set there is nothing to
        /// ask. Returns "" or the printer's error.
        /// </summary>
        private string StareBon(ref bool deschis, ref bool ziNoua)
        {
            string er = "";
            if (dbmaster == null || string.IsNullOrWhiteSpace(dbmaster.DPrintCom)) return er;
            int nr = 0;
            decimal suma = 0, platit = 0, rest = 0;
            lock (lockDaisy)
            {
                daisy.FRStatus(dbmaster.DPrintCom, ref deschis, ref nr, ref suma, ref platit, ref rest, ref er);
                if (string.IsNullOrWhiteSpace(er)) ziNoua = (daisy.cStatus[0] & 2) == 2;
            }
            return er ?? "";
        }

        private void SetBonDeschis(bool b)
        {
            BonDeschisErr = b;
            Dispatcher.BeginInvoke(new Action(() => panBon.Visibility = BonDeschisErr ? Visibility.Visible : Visibility.Collapsed));
        }

        /// <summary>
        /// Reads from the printer whether a receipt is open (after a failed issue).
        /// </summary>
        public void CheckBonDeschis()
        {
            bool deschis = false, ziNoua = false;
            if (string.IsNullOrWhiteSpace(StareBon(ref deschis, ref ziNoua))) SetBonDeschis(deschis);
        }

        /// <summary>
        /// Looks at the printer again: a receipt closed there clears BonDeschisErr. dayChange tells
        /// that the printer asks for a Z report. Returns "" or what stops the sale.
        /// </summary>
        public string InchideBonDeschis(ref bool dayChange)
        {
            bool deschis = false;
            string er = StareBon(ref deschis, ref dayChange);
            if (!string.IsNullOrWhiteSpace(er)) return er;
            SetBonDeschis(deschis);
            if (deschis) return "Bon deschis: inchideti bonul de la casa de marcat";
            if (dayChange) return "Rulati Raport Z";
            return "";
        }

        private void btInchideBon_Click(object sender, RoutedEventArgs e)
        {
            bool dayChange = false;
            string er = InchideBonDeschis(ref dayChange);
            Mesaj(string.IsNullOrWhiteSpace(er) ? "Bon inchis" : er);
        }

        /// <summary>
        /// The day's Z report on the second click, with no trip under way: Daisy.RapZ on DPrintCom,
        /// then a RaportZ record (its number and the cash) in the journal.
        /// </summary>
        private void btRapZ_DoubleClick(object sender, DoubleClickButton.DoubleClickEvent e)
        {
            if (e.ClickNumber != 2) return;
            if (CursaCur != null)
            {
                Mesaj("Inchideti cursa inainte de raportul Z");
                return;
            }
            if (dbmaster == null || string.IsNullOrWhiteSpace(dbmaster.DPrintCom))
            {
                Mesaj("Lipseste portul casei de marcat");
                return;
            }
            string er = "";
            RaportZ rz;
            lock (lockDaisy)
            {
                daisy.RapZ(dbmaster.DPrintCom, ref er);
                if (!string.IsNullOrWhiteSpace(er))
                {
                    Mesaj(er);
                    return;
                }
                rz = new RaportZ((int)daisy.NrZ);
                rz.Suma = daisy.Cash;
                nrZ = rz.NrZ + 1;
            }
            rz.Data = DateTime.Now;
            er = dbmaster.SaveObject(rz, true, true);
            Mesaj(string.IsNullOrEmpty(er) ? "Raport Z " + rz.NrZ + " efectuat" : er);
        }
        #endregion

        #region card
        private void btPrelAbo_Click(object sender, RoutedEventArgs e)
        {
            if (PrelAbonamentClick == null) return;
            AboSoferEvent ae = new AboSoferEvent();
            PrelAbonamentClick(ae);
            if (ae.OK) Mesaj("Abonament prelungit");
        }

        private void NfcCard_CardStateChanged()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(NfcCard_CardStateChanged));
                return;
            }
            NfcCard c = mNfcCard;
            // The extension dialog and a repeated validation handle the card themselves.
            if (c == null || AboSofer || c.EroareValidare || !c.CardPrezent) return;
            if (c.CardHasError)
            {
                Mesaj(c.CardError);
                return;
            }
            if (c.CardNou)
            {
                Mesaj("Card neinitializat");
                return;
            }
            // A pending write is made first, and stands for this presentation of the card.
            string er = CheckCardArtInAsteptare(true);
            if (!string.IsNullOrWhiteSpace(er)) Mesaj(er);
            else ValideazaCard(c);
        }

        /// <summary>
        /// Validates the card's subscription on the trip's route: a ValidareAbonament record in the
        /// journal (refused ones with the reason in CardInvalid), one more trip counted on a card in the newer layout.
        /// A failed card write is repeated through ValidareRepetare and ends in RepetareValidareOK.
        /// </summary>
        private void ValideazaCard(NfcCard c)
        {
            if (CursaCur == null)
            {
                Mesaj(c.Text + ": nu este pornita cursa");
                return;
            }
            Abonament ab = CasaMarcatReguli.AbonamentValabil(c.Abonament1, c.Abonament2, DateTime.Today);
            string er = c.Anulat ? "Card anulat" : CasaMarcatReguli.Validare(ab, CursaCur.IdTras, DateTime.Today);
            BiletCasa bil = new BiletCasa();
            bil.TipBilet = BiletCasaTip.ValidareAbonament;
            bil.DataOra = DateTime.Now;
            bil.IdTras = CursaCur.IdTras ?? 0;
            bil.IdPlec = statie != null ? statie.Id : (CursaCur.IdPlec ?? 0);
            bil.IdAbo = c.IdCard;
            bil.NrZ = nrZ;
            if (ECRContext.User != null) bil.IdCasier = ECRContext.User.Id;
            if (er != null)
            {
                bil.CardInvalid = er;
                dbmaster.SaveObject(bil, true, true);
                Mesaj(c.Nume + " " + c.Prenume + ": " + er);
                return;
            }
            lock (c.LockObject)
            {
                ab.NrCalEf++;
                c.LastDateValidate = DateTime.Today;
                // The older card layout keeps neither value: its holder's name starts at byte 9.
                if (!c.VersiuneIxlevikQuavoto)
                {
                    c.WriteNrCalEf(ab == c.Abonament1 ? 0 : 1, ab.NrCalEf);
                    c.WriteLastDateValidate();
                }
                bil.DumpCard = Hex(c.DataBuffer);
            }
            // Saved before the write, so a write that never ends is still in the journal.
            bil.WriteCardErr = 1;
            er = dbmaster.SaveObject(bil, true, true);
            if (!string.IsNullOrEmpty(er))
            {
                Mesaj(er);
                return;
            }
            er = c.WriteCard(false, 0, 0, null, true);
            if (string.IsNullOrWhiteSpace(er))
            {
                er = ScrisCard(bil, c.IdCard, ab.DeLa);
                Mesaj(string.IsNullOrEmpty(er) ? "Validare OK: " + c.Nume + " " + c.Prenume : er);
                return;
            }
            bilValidare = bil;
            deLaValidare = ab.DeLa;
            Mesaj(er);
            c.EroareValidare = true;
            c.ShowValidareRepetare(Window.GetWindow(this));
        }

        /// <summary>
        /// The card idc was written on the repeated validation: its pending record is completed.
        /// </summary>
        public void RepetareValidareOK(int idc)
        {
            if (bilValidare == null || bilValidare.IdAbo != idc) return;
            string er = ScrisCard(bilValidare, idc, deLaValidare);
            bilValidare = null;
            Mesaj(string.IsNullOrEmpty(er) ? "Validare OK" : er);
        }

        /// <summary>
        /// A card was written: its record (when there is one) loses its pending write mark and a
        /// CardScris record (the card, the start of the subscription written) goes to the journal.
        /// </summary>
        internal string ScrisCard(BiletCasa bil, int idCard, DateTime deLa)
        {
            string er = "";
            if (bil != null)
            {
                bil.WriteCardErr = 0;
                er = dbmaster.SaveObject(bil, true, true);
            }
            if (string.IsNullOrEmpty(er))
            {
                CardScris cs = new CardScris();
                cs.IdCard = idCard;
                cs.DeLa = deLa;
                er = dbmaster.SaveObject(cs, true, true);
            }
            return er;
        }

        /// <summary>
        /// A journal ticket of the card in the reader whose card write is still due (WriteCardErr 1:
        /// the receipt or the validation was made, the card not written) holds the card back, and the
        /// text says so. With pScrie the write is made again from the ticket's DumpCard, and the text
        /// tells how it went. "" when nothing is pending.
        /// </summary>
        public string CheckCardArtInAsteptare(bool pScrie)
        {
            NfcCard c = mNfcCard;
            if (c == null || dbmaster == null || dbmaster.Jurnal == null || !c.CardPrezent) return "";
            BiletCasa bil;
            lock (dbmaster.Jurnal.ExcAccess)
                bil = dbmaster.Jurnal.Objects.OfType<BiletCasa>().LastOrDefault(x => x.IdAbo == c.IdCard && x.WriteCardErr == 1 && !string.IsNullOrEmpty(x.DumpCard));
            if (bil == null) return "";
            if (!pScrie) return "Card cu articol in asteptare: prezentati din nou cardul";
            byte[] buf = new byte[bil.DumpCard.Length / 2];
            for (int r = 0; r < buf.Length; r++) buf[r] = Convert.ToByte(bil.DumpCard.Substring(2 * r, 2), 16);
            string er = c.WriteCard(true, 0, 0, buf, true);
            if (!string.IsNullOrWhiteSpace(er)) return "Articol in asteptare: " + er;
            Abonament ab = CasaMarcatReguli.AbonamentValabil(c.Abonament1, c.Abonament2, bil.DataOra.Date);
            if (bilValidare != null && bilValidare.Position == bil.Position) bilValidare = null;
            er = ScrisCard(bil, c.IdCard, bil.DeLa ?? (ab != null ? ab.DeLa : bil.DataOra.Date));
            return string.IsNullOrEmpty(er) ? "Articol in asteptare scris pe card" : er;
        }

        private static string Hex(byte[] b)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (byte x in b) sb.Append(x.ToString("X2"));
            return sb.ToString();
        }
        #endregion

        #region GPS
        /// <summary>
        /// Reads NMEA sentences from GPSCom until StopAll, and reports each position (or its loss) with
        /// GPSStateChanged. Runs on a worker thread; a port that fails is opened again after 5 s.
        /// </summary>
        public void StartGPS()
        {
            int gen = Interlocked.Increment(ref gpsGen);
            gpsCom = dbmaster == null ? null : dbmaster.GPSCom;
            double lat = 0, lon = 0;
            if (string.IsNullOrWhiteSpace(gpsCom))
            {
                RaiseGPS(false, lat, lon);
                return;
            }
            while (gen == gpsGen)
            {
                try
                {
                    using (SerialPort p = new SerialPort(gpsCom, 9600, Parity.None, 8, StopBits.One))
                    {
                        p.ReadTimeout = 3000;
                        p.NewLine = "\n";
                        p.Open();
                        gpsPort = p;
                        while (gen == gpsGen)
                        {
                            string l;
                            try
                            {
                                l = p.ReadLine();
                            }
                            catch (TimeoutException)
                            {
                                RaiseGPS(false, lat, lon);
                                continue;
                            }
                            bool fix = false;
                            if (CasaMarcatReguli.PozitieNMEA(l, ref fix, ref lat, ref lon)) RaiseGPS(fix, lat, lon);
                        }
                    }
                }
                catch (Exception)
                {
                    if (gen != gpsGen) break;
                    RaiseGPS(false, lat, lon);
                    Thread.Sleep(5000);
                }
            }
        }

        private void RaiseGPS(bool fix, double lat, double lon)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                gpsFix = fix;
                if (GPSStateChanged != null) GPSStateChanged(fix, lat, lon);
            }));
        }

        private void StopGPS()
        {
            Interlocked.Increment(ref gpsGen);
            SerialPort p = gpsPort;
            gpsPort = null;
            try
            {
                if (p != null) p.Close();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Records the position (lat, lon) at the current stop: a PozitieGPS record in the journal.
        /// Null when saved, else the reason.
        /// </summary>
        public string SavePozGPS(double lat, double lon)
        {
            if (CursaCur == null || CursaCur.IdPlec == null) return "Nu este pornita cursa";
            if (!gpsFix) return "Lipseste pozitia GPS";
            PozitieGPS pz = new PozitieGPS();
            pz.IdLoc = statie != null ? statie.Id : CursaCur.IdPlec.Value;
            pz.Retur = traseu != null && traseu.Retur;
            pz.Lat = lat;
            pz.Lon = lon;
            pz.Moment = DateTime.Now;
            if (ECRContext.User != null) pz.IdSof = ECRContext.User.Id;
            string er = dbmaster.SaveObject(pz, true, true);
            return string.IsNullOrEmpty(er) ? null : er;
        }

        /// <summary>
        /// Closing: the GPS stops and the card's events are let go. An open trip stays open in the
        /// journal and is resumed at the next start.
        /// </summary>
        public void StopAll()
        {
            StopGPS();
            NfcCard = null;
        }
        #endregion
    }
}
