using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace ECRData.Abonamente {
    /// <summary>
    /// A season ticket: one period (or two) on a person's card, the routes it is valid on and how
    /// many trips it allows. The card holds it as the image ImagineCard writes.
    /// </summary>
    public class Abonament: IDataObjectState, INotifyPropertyChanged {
        private DateTime mDeLa;
        private DateTime mPanaLa;
        private DateTime? mDeLa2;
        private DateTime? mPanaLa2;
        private bool mPerioada2;
        private int mNrZile;
        private string mNrZileText;
        private decimal? mVal;
        private string mError;
        private string mErrorPret;

        [Key()]
        public int Id { get; set; }
        public int IdCard { get; set; }
        public int? IdCard2 { get; set; }

        #region Perioada
        public DateTime DeLa {
            get { return mDeLa; }
            set { mDeLa = value; OnPropertyChanged("DeLa"); OnPropertyChanged("Text"); }
        }
        public DateTime PanaLa {
            get { return mPanaLa; }
            set { mPanaLa = value; OnPropertyChanged("PanaLa"); OnPropertyChanged("Text"); }
        }
        public DateTime? DeLa2 {
            get { return mDeLa2; }
            set { mDeLa2 = value; OnPropertyChanged("DeLa2"); OnPropertyChanged("Text"); }
        }
        public DateTime? PanaLa2 {
            get { return mPanaLa2; }
            set { mPanaLa2 = value; OnPropertyChanged("PanaLa2"); OnPropertyChanged("Text"); }
        }
        public bool Perioada2 {
            get { return mPerioada2; }
            set { mPerioada2 = value; OnPropertyChanged("Perioada2"); OnPropertyChanged("Text"); }
        }
        /// <summary>
        /// The days of both periods, counting both ends.
        /// </summary>
        public int NrZile {
            get { return mNrZile; }
            set { mNrZile = value; OnPropertyChanged("NrZile"); }
        }
        /// <summary>
        /// "Integral" for a whole calendar month, otherwise the number of days.
        /// </summary>
        public string NrZileText {
            get { return mNrZileText; }
            set { mNrZileText = value; OnPropertyChanged("NrZileText"); OnPropertyChanged("Integral"); }
        }
        /// <summary>
        /// One calendar month less a day from DeLa. Kept as NrZileText = "Integral", so a
        /// subscription read from a card shows it too.
        /// </summary>
        [JsonIgnore]
        public bool Integral {
            get { return string.Compare(mNrZileText, "Integral", true) == 0; }
            set {
                if (value)
                    NrZileText = "Integral";
                else if (Integral)
                    NrZileText = NrZile.ToString();
            }
        }

        public void PanaLaChanged() {
            OnPropertyChanged("PanaLa");
        }

        /// <summary>
        /// Checks the periods and sets Error (null when they are valid). A valid check recounts
        /// NrZile; a subscription whose period is no longer one calendar month less a day stops
        /// being Integral. The calling ucAbonament needs nothing from the check: it is taken as an
        /// object, so the model stays usable where WPF is not loaded.
        /// </summary>
        public void CheckDate(object uc) {
            string er = null;
            if (DeLa.Year < 2000 || PanaLa.Year < 2000)
                er = "Data de inceput/sfarsit lipsa";
            else if (PanaLa < DeLa)
                er = "Data de sfarsit este inaintea datei de inceput";
            else if (Perioada2) {
                if (!DeLa2.HasValue || !PanaLa2.HasValue)
                    er = "Perioada 2: data de inceput/sfarsit lipsa";
                else if (DeLa2.Value <= PanaLa)
                    er = "Perioada 2 trebuie sa inceapa dupa prima perioada";
                else if (PanaLa2.Value < DeLa2.Value)
                    er = "Perioada 2: data de sfarsit este inaintea datei de inceput";
            }
            if (er == null) {
                int n = (PanaLa - DeLa).Days + 1;
                if (Perioada2)
                    n += (PanaLa2.Value - DeLa2.Value).Days + 1;
                NrZile = n;
                if (Integral && (Perioada2 || PanaLa != DeLa.AddMonths(1).AddDays(-1)))
                    Integral = false;
                else if (!Integral)
                    NrZileText = n.ToString();
            }
            Error = er;
        }
        #endregion

        public int NrCal { get; set; }
        public int NrCalEf { get; set; }
        public int? CalZiTras { get; set; }
        public bool SaDu { get; set; }
        public bool CuSc { get; set; }
        public decimal? Val {
            get { return mVal; }
            set { mVal = value; OnPropertyChanged("Val"); }
        }
        public decimal? TVA { get; set; }

        public string Error {
            get { return mError; }
            set { mError = value; OnPropertyChanged("Error"); }
        }
        public string ErrorPret {
            get { return mErrorPret; }
            set { mErrorPret = value; OnPropertyChanged("ErrorPret"); }
        }

        public string Text {
            get {
                string s = string.Format("{0:dd/MM/yyyy} - {1:dd/MM/yyyy}", DeLa, PanaLa);
                if (Perioada2 && DeLa2.HasValue && PanaLa2.HasValue)
                    s += string.Format(", {0:dd/MM/yyyy} - {1:dd/MM/yyyy}", DeLa2.Value, PanaLa2.Value);
                return s;
            }
        }

        public bool? BonEmis { get; set; }
        public bool AreBonEmis { get { return BonEmis ?? false; } }
        public bool Emis { get; set; }
        public bool? Anulat { get; set; }
        public DateTime? DataIns { get; set; }
        public DateTime? DataUp { get; set; }
        public string User { get; set; }

        #region Trasee
        /// <summary>
        /// The routes as text: route ids separated by "/", each followed by "(plec-sos)" when it
        /// holds stops and "-c" inside it for a switch, e.g. "12(3-4)/15(5-6-c)/20".
        /// </summary>
        public string Trasee { get; set; }
        public string NrTrasee { get; set; }
        public bool ToateTraseele { get; set; }
        /// <summary>
        /// Not 0: the card keeps the routes with their stops as the Trasee text.
        /// </summary>
        public byte TraseeSiLoc { get; set; }
        public List<TraseuAbonament> TraseeCard { get; set; }

        /// <summary>
        /// Builds TraseeCard from the Trasee text.
        /// </summary>
        public void CreareTraseeCard(bool versiuneIxlevikQuavoto) {
            TraseeCard = new List<TraseuAbonament>();
            if (string.IsNullOrWhiteSpace(Trasee))
                return;
            foreach (string st in Trasee.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries)) {
                string[] p = st.Split(new char[] { '(', '-', ')' }, StringSplitOptions.RemoveEmptyEntries);
                TraseuAbonament t = new TraseuAbonament();
                t.Id = ushort.Parse(p[0].Trim());
                if (p.Length >= 3) {
                    t.IdPlec = ushort.Parse(p[1].Trim());
                    t.IdSos = ushort.Parse(p[2].Trim());
                    t.Comutare = p.Length > 3 && p[3].Trim() == "c";
                }
                // As the card read gives them: the newer card keeps the day's trips only with
                // CalZiTras, otherwise 255.
                if (versiuneIxlevikQuavoto)
                    t.ZiCardCal = 255;
                TraseeCard.Add(t);
            }
        }

        /// <summary>
        /// The image of the subscription on the card, as NfcCard reads it back: a length byte and
        /// the text "DeLa;PanaLa;DeLa2;PanaLa2;NrZile:SaDu:CuSc:CalZiTras;Val;TVA;BonEmis", then
        /// the binary part: its length (2 bytes), NrCal (2 bytes, FFFF = none), the number of
        /// routes, the routes and last the TraseeSiLoc byte. The older card keeps 8 bytes per route
        /// (id, plec, sos, flags, trips of the day) and 0xFF routes for all routes. The newer one
        /// keeps 2 bytes (id) per route, or with TraseeSiLoc the Trasee text, then with CalZiTras
        /// the day and the trips of the day per route.
        /// </summary>
        public byte[] ImagineCard(bool versiuneIxlevikQuavoto) {
            // A subscription known only by its Trasee text gets its routes from it, with no trips.
            if ((TraseeCard == null || TraseeCard.Count == 0) && !string.IsNullOrWhiteSpace(Trasee))
                CreareTraseeCard(false);
            List<TraseuAbonament> lt = TraseeCard ?? new List<TraseuAbonament>();
            bool p2 = Perioada2 && DeLa2.HasValue && PanaLa2.HasValue;

            string s = NfcCard.DateToCard(DeLa) + ";" + NfcCard.DateToCard(PanaLa) + ";" +
                (p2 ? NfcCard.DateToCard(DeLa2) : "") + ";" + (p2 ? NfcCard.DateToCard(PanaLa2) : "") + ";" +
                (Integral ? "Integral" : NrZile.ToString()) + ":" + (SaDu ? "1" : "0") + ":" + (CuSc ? "1" : "0") + ":" +
                NfcCard.intToCard(CalZiTras) + ";" +
                NfcCard.DecimalToCard(Val) + ";" + NfcCard.DecimalToCard(TVA) + ";" + (AreBonEmis ? "1" : "0");
            byte[] txt = Encoding.ASCII.GetBytes(s);

            List<byte> b = new List<byte>();
            b.Add((byte)(txt.Length + 1));
            b.AddRange(txt);
            int start = b.Count;
            b.Add(0);
            b.Add(0);
            if (NrCal < 0) {
                b.Add(0xFF);
                b.Add(0xFF);
            }
            else {
                b.Add((byte)(NrCal % 256));
                b.Add((byte)(NrCal >> 8));
            }
            bool toate = ToateTraseele && !CalZiTras.HasValue;
            if (!versiuneIxlevikQuavoto) {
                b.Add(toate ? (byte)0xFF : (byte)lt.Count);
                if (!toate) {
                    foreach (TraseuAbonament t in lt) {
                        b.Add((byte)(t.Id % 256));
                        b.Add((byte)(t.Id >> 8));
                        int v = t.IdPlec ?? 0;
                        b.Add((byte)(v % 256));
                        b.Add((byte)(v >> 8));
                        v = t.IdSos ?? 0;
                        b.Add((byte)(v % 256));
                        b.Add((byte)(v >> 8));
                        b.Add((byte)((t.Factura ? 0x01 : 0) | (t.Comutare ? 0x02 : 0)));
                        b.Add(t.ZiCardCal);
                    }
                }
            }
            else {
                b.Add(toate ? (byte)0 : (byte)lt.Count);
                if (TraseeSiLoc != 0)
                    b.AddRange(Encoding.ASCII.GetBytes(string.Join("/", lt.Select(t => t.Denumire))));
                else if (!toate) {
                    foreach (TraseuAbonament t in lt) {
                        b.Add((byte)(t.Id % 256));
                        b.Add((byte)(t.Id >> 8));
                    }
                }
                if (CalZiTras.HasValue && !toate) {
                    foreach (TraseuAbonament t in lt) {
                        b.Add(t.ZiCard);
                        b.Add(t.ZiCardCal);
                    }
                }
            }
            b.Add(TraseeSiLoc);
            int n = b.Count - start;
            b[start] = (byte)(n % 256);
            b[start + 1] = (byte)(n >> 8);
            return b.ToArray();
        }
        #endregion

        /// <summary>
        /// With nou set the copy is a new subscription made after src (an extension): it keeps
        /// the card, the routes and the trip options, but not the identity, the receipt, the
        /// price or the trips made, and its routes start with no trips of the day.
        /// </summary>
        public void CopyFrom(Abonament src, bool nou) {
            if (!nou) {
                Id = src.Id;
                IdCard = src.IdCard;
                State = src.State;
                Emis = src.Emis;
                Anulat = src.Anulat;
                DataIns = src.DataIns;
                DataUp = src.DataUp;
                User = src.User;
                NrCalEf = src.NrCalEf;
                BonEmis = src.BonEmis;
                Val = src.Val;
                TVA = src.TVA;
            }
            IdCard2 = src.IdCard2;
            DeLa = src.DeLa;
            PanaLa = src.PanaLa;
            DeLa2 = src.DeLa2;
            PanaLa2 = src.PanaLa2;
            Perioada2 = src.Perioada2;
            NrZile = src.NrZile;
            NrZileText = src.NrZileText;
            NrCal = src.NrCal;
            CalZiTras = src.CalZiTras;
            SaDu = src.SaDu;
            CuSc = src.CuSc;
            Trasee = src.Trasee;
            NrTrasee = src.NrTrasee;
            ToateTraseele = src.ToateTraseele;
            TraseeSiLoc = src.TraseeSiLoc;
            TraseeCard = null;
            if (src.TraseeCard != null)
                TraseeCard = src.TraseeCard.Select(t => new TraseuAbonament() {
                    Id = t.Id, IdPlec = t.IdPlec, IdSos = t.IdSos, Pret = t.Pret, Factura = t.Factura, Comutare = t.Comutare,
                    ZiCard = nou ? (byte)0 : t.ZiCard, ZiCardCal = nou ? (byte)0 : t.ZiCardCal, IndexZiCardCal = nou ? 0 : t.IndexZiCardCal
                }).ToList();
        }

        /// <summary>
        /// Takes from the same subscription read from the card what only the card counts: the
        /// trips made and the receipt flag (raised, never cleared). True when anything changed;
        /// a stored subscription is then Modified so that it gets saved.
        /// </summary>
        public bool ImportFromCardAb(Abonament fromCard) {
            bool ret = false;
            if (NrCalEf != fromCard.NrCalEf) {
                NrCalEf = fromCard.NrCalEf;
                ret = true;
            }
            if (fromCard.AreBonEmis && !AreBonEmis) {
                BonEmis = true;
                ret = true;
            }
            if (ret && State == ObjectState.Unchanged)
                State = ObjectState.Modified;
            return ret;
        }

        private ObjectState mState = ObjectState.Detached;
        public ObjectState State {
            get { return mState; }
            set { mState = value; }
        }

        public Abonament() {
            NrCal = -1;
            TraseeCard = new List<TraseuAbonament>();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string propertyName) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
