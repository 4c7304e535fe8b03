using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ECRData.Abonamente;

namespace ECRData
{
    /// <summary>
    /// The card holder and subscription editor for the card in the reader: the holder's data, the
    /// subscriptions of the physical card, and a new one edited in ucAbonament with its routes. Saving
    /// sends the Card with its changed Card2 and Abonament rows to the web API (ECRContext.SaveCard),
    /// issues the receipt when a register is given, and writes the card through NfcCard.
    /// </summary>
    public partial class AbonamentWin : Window
    {
        private ECRContext ecrcontext;
        private Card card;
        // The subscription added in this window, until it is saved, and its receipt once issued.
        private Abonament aboNou = null;
        private BiletCasa bilc = null;

        public ucCasaMarcat CasaDeMarcat { get; set; }
        public NfcCard CardNfc { get; set; }
        /// <summary>
        /// The card holder was new and has been saved.
        /// </summary>
        public bool Added { get; private set; }
        /// <summary>
        /// The card was saved.
        /// </summary>
        public bool Changed { get; private set; }

        public AbonamentWin()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The window for card, built from the card in the reader (cardNfc); casa is the register that
        /// issues the receipts, null where there is none. A holder the server does not know is new,
        /// together with its physical card and the subscriptions read from it.
        /// </summary>
        public static AbonamentWin CreateWin(ECRContext ctx, Card card, NfcCard cardNfc, ucCasaMarcat casa)
        {
            AbonamentWin w = new AbonamentWin();
            w.ecrcontext = ctx;
            w.card = card;
            w.CardNfc = cardNfc;
            w.CasaDeMarcat = casa;
            if (card.Id <= 0)
            {
                card.State = ObjectState.Added;
                foreach (Card2 c2 in card.Carduri) c2.State = ObjectState.Added;
                foreach (Abonament a in card.Abonamente) a.State = ObjectState.Added;
            }
            w.Closed += (s, e) => { if (w.aboNou != null) card.Abonamente.Remove(w.aboNou); };
            w.DataContext = card;
            w.lstAbo.ItemsSource = card.Abonamente;
            w.cmbTraseu.ItemsSource = ctx.Trasee;
            w.lstAbo.SelectedItem = card.Abonamente.LastOrDefault();
            w.Arata();
            return w;
        }

        /// <summary>
        /// The id of the physical card the subscriptions belong to.
        /// </summary>
        private int IdCard2
        {
            get { return card.Carduri.Count > 0 ? card.Carduri[0].Id : (CardNfc == null ? 0 : CardNfc.IdCard); }
        }

        private void lstAbo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Arata();
        }

        /// <summary>
        /// Shows the chosen subscription; only the new one, before its receipt, can be edited.
        /// </summary>
        private void Arata()
        {
            Abonament a = lstAbo.SelectedItem as Abonament;
            panAbo.DataContext = a;
            panAbo.IsEnabled = a != null;
            bool edit = a != null && a == aboNou && bilc == null;
            ucAbo.Enabled = edit;
            stkTrasee.IsEnabled = edit;
            btAboNou.IsEnabled = aboNou == null;
            List<string> ls = new List<string>();
            if (a != null)
            {
                foreach (TraseuAbonament ta in a.TraseeCard)
                {
                    Traseu t = ecrcontext.Trasee.FirstOrDefault(x => x.Id == ta.Id);
                    Localitate p = ta.IdPlec.HasValue ? ecrcontext.Localitate(ta.IdPlec.Value) : null;
                    Localitate s = ta.IdSos.HasValue ? ecrcontext.Localitate(ta.IdSos.Value) : null;
                    ls.Add((t == null ? ta.Id.ToString() : t.Denumire) + ": " + (p == null ? "-" : p.Denumire) + " - " + (s == null ? "-" : s.Denumire)
                        + (ta.Pret.HasValue ? "  " + ta.Pret.Value.ToString("0.00") : ""));
                }
            }
            lstTrasee.ItemsSource = ls;
        }

        /// <summary>
        /// A new subscription on the physical card: after the last one (from the day after its end,
        /// or today), with its routes and trip options, for a whole month.
        /// </summary>
        private void btAboNou_Click(object sender, RoutedEventArgs e)
        {
            Abonament ult = card.Abonamente.Where(x => x.IdCard2 == IdCard2).OrderBy(x => x.DeLa).LastOrDefault();
            Abonament a = new Abonament();
            if (ult != null) a.CopyFrom(ult, true);
            a.IdCard = card.Id;
            a.IdCard2 = IdCard2;
            a.NrCalEf = 0;
            a.BonEmis = false;
            a.DeLa = (ult != null && ult.PanaLa >= DateTime.Today) ? ult.PanaLa.Date.AddDays(1) : DateTime.Today;
            a.Perioada2 = false;
            a.DeLa2 = null;
            a.PanaLa2 = null;
            a.Integral = true;
            a.PanaLa = a.DeLa.AddMonths(1).AddDays(-1);
            a.CheckDate(ucAbo);
            aboNou = a;
            card.Abonamente.Add(a);
            lstAbo.SelectedItem = a;
            SetPretAntares(null);
        }

        private void cmbTraseu_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Traseu t = cmbTraseu.SelectedItem as Traseu;
            cmbPlec.ItemsSource = t == null ? null : t.Localitati;
            cmbSos.ItemsSource = t == null ? null : t.Localitati;
        }

        private void btAdaugaTraseu_Click(object sender, RoutedEventArgs e)
        {
            Traseu t = cmbTraseu.SelectedItem as Traseu;
            Localitate p = cmbPlec.SelectedItem as Localitate;
            Localitate s = cmbSos.SelectedItem as Localitate;
            if (aboNou == null || t == null || p == null || s == null || p == s)
            {
                tbkEroare.Text = "Alegeti traseul, plecarea si sosirea";
                return;
            }
            tbkEroare.Text = "";
            aboNou.TraseeCard.Add(new TraseuAbonament() { Id = (ushort)t.Id, IdPlec = (ushort)p.Id, IdSos = (ushort)s.Id });
            SetPretAntares(null);
        }

        private void btStergeTraseu_Click(object sender, RoutedEventArgs e)
        {
            if (aboNou == null || lstTrasee.SelectedIndex < 0) return;
            aboNou.TraseeCard.RemoveAt(lstTrasee.SelectedIndex);
            SetPretAntares(null);
        }

        /// <summary>
        /// Prices the subscription (abo, or the new one when null): each route takes the ticket price
        /// of its stop pair, in that direction, from the route's prices, then PretAbonament gives the
        /// total. A route without a price sets ErrorPret and leaves no total.
        /// </summary>
        public void SetPretAntares(Abonament abo)
        {
            if (abo == null) abo = aboNou;
            if (abo == null || ecrcontext == null) return;
            abo.ErrorPret = null;
            foreach (TraseuAbonament ta in abo.TraseeCard)
            {
                ta.Pret = null;
                Traseu t = ecrcontext.Trasee.FirstOrDefault(x => x.Id == ta.Id);
                PLU p = t == null ? null : t.Preturi.FirstOrDefault(x => x.IdPlec == ta.IdPlec && x.IdSos == ta.IdSos);
                if (p == null)
                {
                    abo.ErrorPret = "Pret traseu lipsa" + (t == null ? "" : ": " + t.Denumire);
                    abo.Val = null;
                    Arata();
                    return;
                }
                ta.Pret = p.Pret;
            }
            PretAbonament(abo, abo.TraseeCard, card, CardNfc, ecrcontext);
            Arata();
        }

        /// <summary>
        /// The price of the subscription from its routes' prices (CasaMarcatReguli.PretAbonament),
        /// into abo.Val. The routes must already hold their prices.
        /// </summary>
        public static void PretAbonament(Abonament abo, List<TraseuAbonament> trasee, Card card, NfcCard cardNfc, ECRContext ctx)
        {
            abo.Val = CasaMarcatReguli.PretAbonament(abo, trasee);
        }

        private void btSalveaza_Click(object sender, RoutedEventArgs e)
        {
            string er;
            try
            {
                er = Salveaza();
            }
            catch (Exception ex)
            {
                er = ex.Message;
            }
            tbkEroare.Text = er;
            Arata();
            if (string.IsNullOrEmpty(er)) Close();
        }

        /// <summary>
        /// A holder without a physical card first takes the blank card on the reader (EmiteCardNou).
        /// Then the new subscription's receipt (at a register, before anything else, so a failed
        /// receipt changes nothing), then the card to the web API, then the card written.
        /// </summary>
        private string Salveaza()
        {
            // A blank card and no saved physical card (IdCard2 is then the reader's), or the blank
            // card's write failed after its row was saved.
            if (CardNfc != null && CardNfc.CardNou && (IdCard2 <= 0 || CardNfc.IdCard == IdCard2))
            {
                string en = EmiteCardNou();
                if (!string.IsNullOrEmpty(en) || aboNou == null) return en;
            }
            if (card.Carduri.Count == 0) return "Lipseste cardul fizic";
            bool scrie = CardNfc != null && CardNfc.CardPrezent && !CardNfc.CardNou && CardNfc.IdCard == IdCard2;
            Abonament a = aboNou;
            if (a != null)
            {
                if (!string.IsNullOrWhiteSpace(a.Error)) return a.Error;
                if (a.TraseeCard.Count == 0) return "Alegeti traseele abonamentului";
                if (!string.IsNullOrWhiteSpace(a.ErrorPret)) return a.ErrorPret;
                a.Trasee = string.Join("/", a.TraseeCard.Select(t => t.Denumire));
                a.NrTrasee = a.TraseeCard.Count.ToString();
                a.ToateTraseele = false;
                a.TraseeSiLoc = 1; // the routes carry their stops, so the card keeps the Trasee text
                if (CasaDeMarcat != null && bilc == null && a.Val > 0)
                {
                    if (!scrie) return "Puneti cardul pe cititor";
                    string er = Bon(a);
                    if (!string.IsNullOrEmpty(er)) return er;
                }
            }

            SalveazaCard();
            aboNou = null;

            if (!scrie) return CardNfc == null ? "" : "Cardul nu este pe cititor: abonamentul nu a fost scris pe card";
            DateTime deLa;
            string ew = CardNfc.WriteCard(true, 0, 0, ImagineCard(out deLa), true);
            if (!string.IsNullOrWhiteSpace(ew)) return ew;
            if (CasaDeMarcat != null) ew = CasaDeMarcat.ScrisCard(bilc, IdCard2, deLa);
            bilc = null;
            return ew;
        }

        /// <summary>
        /// Sends the card with its changed rows to the web API (ECRContext.SaveCard) and takes back
        /// the ids the server gave; a new holder joins the card list.
        /// </summary>
        private void SalveazaCard()
        {
            bool nou = card.Id <= 0;
            Card tosave = new Card();
            tosave.CopyFrom(card, true);
            card.Saved(ecrcontext.SaveCard(tosave));
            Changed = true;
            if (nou)
            {
                Added = true;
                if (ecrcontext.Carduri != null) ecrcontext.Carduri.Add(card);
            }
        }

        /// <summary>
        /// Issues the blank card on the reader to the holder: the holder is saved with a new physical
        /// card row (Added: the server gives it its Id and Serie), then the card is written with that
        /// Id and the holder's data, so that it reads back as this holder. The new subscription is
        /// left out of both and goes on the card afterwards, as on any card.
        /// </summary>
        private string EmiteCardNou()
        {
            if (aboNou != null) card.Abonamente.Remove(aboNou);
            try
            {
                if (IdCard2 <= 0)
                {
                    if (card.Carduri.Count == 0) card.Carduri.Add(new Card2(card));
                    SalveazaCard();
                }
                DateTime deLa;
                CardNfc.ParseBuffer(ImagineCard(out deLa));
                return CardNfc.WriteCard();
            }
            finally
            {
                if (aboNou != null)
                {
                    aboNou.IdCard2 = IdCard2;
                    card.Abonamente.Add(aboNou);
                    lstAbo.SelectedItem = aboNou;
                }
            }
        }

        /// <summary>
        /// The receipt for the new subscription a: an Abonament ticket holding the card image to be
        /// written (DumpCard, with the receipt already marked), its card write still due.
        /// </summary>
        private string Bon(Abonament a)
        {
            BiletCasa b = new BiletCasa();
            b.TipBilet = BiletCasaTip.Abonament;
            b.DataOra = DateTime.Now;
            b.IdAbo = IdCard2;
            b.Pret = a.Val.Value;
            b.Incasat = b.Pret;
            b.DeLa = a.DeLa;
            b.PanaLa = a.PanaLa;
            b.DeLa2 = a.DeLa2;
            b.PanaLa2 = a.PanaLa2;
            b.Trasee = a.Trasee;
            b.CalZiTras = a.CalZiTras;
            b.NrZileText = a.Integral ? "Integral" : a.NrZile.ToString();
            b.NrCal = a.NrCal;
            b.SaDu = a.SaDu;
            b.CuSc = a.CuSc;
            TraseuAbonament ta = a.TraseeCard[0];
            b.IdTras = ta.Id;
            b.IdPlec = ta.IdPlec ?? 0;
            b.IdSos = ta.IdSos ?? 0;
            a.BonEmis = true;
            DateTime deLa;
            string t = "";
            foreach (byte x in ImagineCard(out deLa)) t += x.ToString("X2");
            b.DumpCard = t;
            b.WriteCardErr = 1;
            List<BiletCasa> bl = new List<BiletCasa>();
            bl.Add(b);
            string er = CasaDeMarcat.EmiteBilet(bl, null, "Abonament " + card.Nume + " " + card.Prenume + "\nDe la " + a.DeLa.ToString("dd/MM/yyyy")
                + "\nPana la " + a.PanaLa.ToString("dd/MM/yyyy"), "", "", CardNfc);
            if (!string.IsNullOrWhiteSpace(er))
            {
                a.BonEmis = false;
                return er;
            }
            bilc = b;
            return "";
        }

        /// <summary>
        /// The bytes to write on the card in the reader: a copy of it with the holder's data and the
        /// physical card's last two subscriptions (deLa: the start of the last one).
        /// </summary>
        private byte[] ImagineCard(out DateTime deLa)
        {
            NfcCard c = new NfcCard();
            lock (CardNfc.LockObject) c.CopyFrom(CardNfc);
            c.IdCard = IdCard2;
            c.Nume = card.Nume;
            c.Prenume = card.Prenume;
            c.CarteId = card.CI;
            c.CNP = card.CNP;
            c.DataNasterii = card.DataNasterii;
            c.IdTipLeg = card.IdTipLeg;
            c.Student = card.Student == true;
            c.Elev = card.Elev == true;
            c.Angajat = card.Angajat == true;
            c.Special = card.Special == true;
            c.Anulat = card.Carduri[0].Anulat;
            List<Abonament> la = card.Abonamente.Where(x => x.IdCard2 == c.IdCard && x.State != ObjectState.Deleted).OrderBy(x => x.DeLa).ToList();
            if (la.Count > 2) la = la.GetRange(la.Count - 2, 2);
            c.Abonament1 = la.Count > 0 ? la[0] : null;
            c.Abonament2 = la.Count > 1 ? la[1] : null;
            c.NrImagini = (byte)la.Count;
            deLa = la.Count > 0 ? la[la.Count - 1].DeLa : DateTime.Today;
            return c.WriteBuffer();
        }

        private void btInchide_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
