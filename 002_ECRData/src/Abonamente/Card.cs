/*
 * Models a card holder record with personal details, subscription-type flags, a cancel flag and
 * two owned child lists: subscriptions (Abonament) and physical cards (Card2). Every setter except
 * Id and the two nullable ids raises PropertyChanged for UI binding. CopyFrom loads a Card from
 * another instance, either as a plain reload or, when DinCardNfc is set, as a merge of data read
 * from an NFC card. After a persist, Saved takes the generated ids and dates from the returned
 * copy and marks children Unchanged. ObjectState on the card and on each child drives which items
 * CopyFrom and Saved process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using ECRData;
using System.ComponentModel;
using Newtonsoft.Json;

namespace ECRData.Abonamente {
    public class Card: IDataObjectState, INotifyPropertyChanged {
        private string mNume;
        private string mPrenum;
        private string mCI;
        private string mCNP;
        private string mAdresa;
        private string mTel;
        private DateTime? mDataNasterii;
        private string mSerie;
        /// <summary>
        /// Nullable and initially null, so Anulat returns null until its setter first runs; after
        /// that the setter turns null into false and the value is never null again.
        /// </summary>
        private bool? mAnulat;
        private bool mStudent;
        private bool mElev;
        private bool mAng;
        private bool mSpecial;
        private ObjectCollection<Abonament> mAbonamente;
        private ObjectCollection<Card2> mCarduri;
       
        [Key()]
        public int Id { get; set; }
        public int? IdCard2c { get; set; }
        public int? IdTipLeg { get; set; }
        public string Nume {
            get { return mNume; }
            set { mNume = value; OnPropertyChanged("Nume"); }
        }
        public string Prenume {
            get { return mPrenum; }
            set { mPrenum = value; OnPropertyChanged("Prenume"); }
        }
        public string CNP {
            get { return mCNP; }
            set { mCNP = value; OnPropertyChanged("CNP"); }
        }
        public string CI {
            get { return mCI; }
            set { mCI = value; OnPropertyChanged("CI"); }
        }
        public DateTime? DataNasterii {
            get { return mDataNasterii; }
            set { mDataNasterii = value; OnPropertyChanged("DataNasterii"); }
        }
        public string Adresa {
            get { return mAdresa; }
            set { mAdresa = value; OnPropertyChanged("Adresa"); }
        }
        public string Tel {
            get { return mTel; }
            set { mTel = value; OnPropertyChanged("Tel"); }
        }

        /// <summary>
        /// Static, so shared by every card; the Card2 constructor reads it as the starting
        /// IniCardVal of each new card.
        /// </summary>
        public static decimal IniCardValDefault { get; set; }
        public static decimal IniAlimValDefault { get; set; }
        
        #region Tip Abonament
        /// <summary>
        /// Null is stored as false, so the getter never yields null. Each of the four type setters
        /// notifies all four names so that bound views of the whole group refresh together.
        /// </summary>
        public bool? Student {
            get { return mStudent; }
            set {
                if (value == null)
                    mStudent = false;
                else
                    mStudent = value.Value;
                OnPropertyChanged("Student");
                OnPropertyChanged("Elev");
                OnPropertyChanged("Angajat");
                OnPropertyChanged("Special");
            }
        }
        public bool? Elev {
            get { return mElev; }
            set {
                if (value == null)
                    mElev = false;
                else
                    mElev = value.Value;
                OnPropertyChanged("Student");
                OnPropertyChanged("Elev");
                OnPropertyChanged("Angajat");
                OnPropertyChanged("Special");
            }
        }
        public bool? Angajat {
            get { return mAng; }
            set {
                if (value == null)
                    mAng = false;
                else
                    mAng = value.Value;
                OnPropertyChanged("Student");
                OnPropertyChanged("Elev");
                OnPropertyChanged("Angajat");
                OnPropertyChanged("Special");
            }
        }
        public bool? Special {
            get { return mSpecial; }
            set {
                if (value == null)
                    mSpecial = false;
                else
                    mSpecial = value.Value;
                OnPropertyChanged("Student");
                OnPropertyChanged("Elev");
                OnPropertyChanged("Angajat");
                OnPropertyChanged("Special");
            }
        }
        #endregion
        public bool? Anulat {
            get { return mAnulat; }
            set {
                if (value == null)
                    mAnulat = false;
                else
                    mAnulat = value;
                OnPropertyChanged("Anulat");
            }
        }

        public string Serie {
            get { return mSerie; }
            set { mSerie = value; OnPropertyChanged("Serie"); }
        }

        public ObjectCollection<Abonament> Abonamente { get { return mAbonamente; } }
        public ObjectCollection<Card2> Carduri { get { return mCarduri; } }

        /// <summary>
        /// Copies each card's current Anulat into AnulatAnt; Card2.Enabled reads AnulatAnt, so a
        /// card cancelled at this moment reports disabled until the next call.
        /// </summary>
        public void CarduriAnulatAnt() {
            foreach (Card2 c2 in mCarduri)
                c2.AnulatAnt = c2.Anulat;
        }

        /// <summary>
        /// Starts Detached; CopyFrom and Saved overwrite it with the state of another instance.
        /// </summary>
        private ObjectState mState = ObjectState.Detached;
        public ObjectState State {
            get { return mState; }
            set { mState = value; }
        }

        public Card() {
            Id = 0;
            mAbonamente = new ObjectCollection<Abonament>();
            mCarduri = new ObjectCollection<Card2>();
            mState = ObjectState.Detached;
            DinCardNfc = false;
            mStudent = false;
        }

        /// <summary>
        /// Only sets each child card's Parent to null; the cards stay in Carduri.
        /// </summary>
        public void Clear() {
            foreach (Card2 c2 in mCarduri)
                c2.Parent = null;
        }

        #region Import din card

        /// <summary>
        /// Excluded from JSON and not copied by CopyFrom; it selects the NFC merge path in
        /// CopyFrom.
        /// </summary>
        [JsonIgnore]
        public bool DinCardNfc { get; set; }
         
        /// <summary>
        /// Copies the header fields from sursa, then rebuilds the child lists unless onlyHeader is
        /// true. The same child instances are added here, not copies, so later changes through
        /// either Card reach them.
        /// </summary>
        public void CopyFrom(Card sursa, bool pSave, bool onlyHeader = false) {
            Id = sursa.Id;
            IdTipLeg = sursa.IdTipLeg;
            Nume = sursa.Nume;
            Prenume = sursa.Prenume;
            CNP = sursa.CNP;
            CI = sursa.CI;
            DataNasterii = sursa.DataNasterii;
            Adresa = sursa.Adresa;
            Tel = sursa.Tel;
            State = sursa.State;
            Serie = sursa.Serie;
            Student = sursa.Student;
            Anulat = sursa.Anulat;
            Elev = sursa.Elev;
            Angajat = sursa.Angajat;
            Special = sursa.Special;
            if (onlyHeader)
                return;
            // Plain reload path: Carduri and Abonamente are replaced entirely by those of sursa.
            if (!DinCardNfc) {
                mCarduri.Clear();
                foreach (Card2 c2 in sursa.Carduri) {
                    // With pSave, only children whose State is not Unchanged are kept, giving a
                    // list of pending changes. State is saved before Add and restored after it, so
                    // it is the same once the child is in the list.
                    if (pSave) {
                        if (c2.State != ObjectState.Unchanged) {
                            ObjectState os = c2.State;
                            mCarduri.Add(c2);
                            c2.State = os;
                        }
                    }
                    else {
                        // When loading for display, children without a known state become
                        // Unchanged, and each card is pointed back at this Card as its Parent.
                        if (c2.State == ObjectState.Detached || c2.State == ObjectState.Undefined)
                            c2.State = ObjectState.Unchanged;
                        mCarduri.Add(c2);
                        c2.Parent = this;
                    }
                }
                mAbonamente.Clear();
                foreach (Abonament a in sursa.Abonamente) {
                    if (pSave) {
                        if (a.State != ObjectState.Unchanged) {
                            ObjectState os = a.State;
                            mAbonamente.Add(a);
                            a.State = os;
                        }
                    }
                    else {
                        if (a.State == ObjectState.Detached || a.State == ObjectState.Undefined)
                            a.State = ObjectState.Unchanged;
                        // Marks a second period only when both bounds are present, e.g. DeLa2 set
                        // but PanaLa2 null gives false.
                        a.Perioada2 = a.DeLa2.HasValue && a.PanaLa2.HasValue;
                        mAbonamente.Add(a);
                    }
                }
            }
            else {
                // NFC merge: the first card currently held is looked up by Id in sursa and marked
                // Emis. Emis also sets Editing, but that is reset below.
                if (mCarduri.Count > 0) {
                    Card2 c2c = mCarduri[0];
                    Card2 c21 = sursa.Carduri.FirstOrDefault(x => x.Id == c2c.Id);
                    if (c21 != null) {
                        c21.Emis = true;
                    }
                    mCarduri.Clear();
                }
                // Cards are copied to a temporary list and sursa.Carduri is cleared, which moves
                // them into this Card; sursa no longer holds them.
                List<Card2> lc2 = new List<Card2>();
                foreach (Card2 c2 in sursa.Carduri) {
                    lc2.Add(c2);
                }
                sursa.Carduri.Clear();
                foreach (Card2 c2 in lc2) {
                    mCarduri.Add(c2);
                    c2.Editing = false;
                    c2.State = ObjectState.Unchanged;
                }
                //reincarcare abonamente
                List<Abonament> la = new List<Abonament>();
                foreach (Abonament ab in mAbonamente)
                    la.Add(ab);
                foreach(Abonament ab in sursa.Abonamente) {
                    // A loaded subscription matches an existing one only with the same DeLa and
                    // the same non-null IdCard2. Unmatched ones are appended. Matched ones keep
                    // their local data and take only the stored fields below.
                    Abonament laf = la.FirstOrDefault(x => x.DeLa == ab.DeLa && x.IdCard2 != null && x.IdCard2 == ab.IdCard2);
                    if (laf == null) {
                        la.Add(ab);
                    }
                    else {
                        laf.Id = ab.Id;
                        laf.IdCard = ab.IdCard;
                        laf.NrCal = ab.NrCal;
                        // BonEmis is only ever raised here, never cleared, so a local true
                        // survives a source without a receipt.
                        if (ab.AreBonEmis)
                            laf.BonEmis = true;
                        laf.Anulat = ab.Anulat;
                        laf.DataIns = ab.DataIns;
                        laf.DataUp = ab.DataUp;
                        laf.User = ab.User;
                    }
                }
                // Sorts by IdCard2, with null counted as 0, then by DeLa; e.g. IdCard2 2 sorts
                // before 5 whatever the dates.
                la.Sort(delegate(Abonament a1, Abonament a2) {
                    int i = nullIntComp(a1.IdCard2, a2.IdCard2);
                    if (i != 0)
                        return i;
                    else {
                        if (a1.DeLa < a2.DeLa)
                            return -1;
                        else if (a1.DeLa == a2.DeLa)
                            return 0;
                        else
                            return 1;
                    }
                });
                // The merged result is treated as already persisted, so every subscription becomes
                // Unchanged.
                mAbonamente.Clear();
                foreach (Abonament a in la) {
                    mAbonamente.Add(a);
                    a.State = ObjectState.Unchanged;
                }
            }
        }

        /// <summary>
        /// Treats null as 0, so (null, 0) compares equal and (null, 3) gives -1.
        /// </summary>
        private int nullIntComp(int? i1, int? i2) {
            if (i1 == null)
                i1 = 0;
            if (i2 == null)
                i2 = 0;
            if (i1.Value < i2.Value)
                return -1;
            else if (i1.Value == i2.Value)
                return 0;
            else
                return 1;
        }


        /// <summary>
        /// Applies a persisted copy back onto this instance after a save. The saved collections are
        /// changed: paired Added items are removed from them.
        /// </summary>
        public void Saved(Card saved) {
            Id = saved.Id;
            State = saved.State;
            IdCard2c = saved.IdCard2c;
            //o bazuka pentru sincronizare ------------
            List<Card2> lAdded = new List<Card2>();
            // Added items are paired by position: the k-th Added local card takes values from the
            // k-th Added card in saved. This needs saved to hold at least as many Added cards, in
            // the same order.
            for (int i = 0; i < saved.Carduri.Count; i++) {
                if (saved.Carduri[i].State == ObjectState.Added)
                    lAdded.Add(saved.Carduri[i]);
            }
            int j = 0;
            for (int i = 0; i < mCarduri.Count; i++) {
                if (mCarduri[i].State == ObjectState.Added) {
                    mCarduri[i].IdCard = Id;
                    // The Serie setter sets Editing to true, so the Editing reset at the end of
                    // the loop body must come after it.
                    mCarduri[i].Id = lAdded[j].Id;
                    mCarduri[i].Serie = lAdded[j].Serie;
                    mCarduri[i].OnPropertyChanged("Serie");
                    mCarduri[i].State = ObjectState.Unchanged;
                    saved.Carduri.Remove(lAdded[j]);
                    j++;
                }
                mCarduri[i].Editing = false;
            }
            // Cards left in saved, which are not newly added, are matched by Id and marked clean.
            foreach (Card2 c2 in saved.Carduri) {
                Card2 c2c = mCarduri.FirstOrDefault(x => x.Id == c2.Id);
                if (c2c != null) {
                    c2c.State = ObjectState.Unchanged;
                    c2c.Editing = false;
                }
            }
            // Cards marked Deleted are dropped locally. ToList takes a snapshot first so that
            // removing them does not change the sequence being enumerated.
            lAdded = mCarduri.Where(x => x.State == ObjectState.Deleted).ToList();
            foreach (Card2 c2 in lAdded)
                mCarduri.Remove(c2);

            //la fel si abonamentele
            List<Abonament> lAbAdded = new List<Abonament>();
            for (int i = 0; i < saved.Abonamente.Count; i++) {
                if (saved.Abonamente[i].State == ObjectState.Added)
                    lAbAdded.Add(saved.Abonamente[i]);
            }
            j = 0;
            // Same positional pairing as for cards. Each new subscription gets its Id, IdCard2 and
            // insert/update dates from the saved copy.
            for (int i = 0; i < mAbonamente.Count; i++) {
                if (mAbonamente[i].State == ObjectState.Added) {
                    mAbonamente[i].IdCard = Id;
                    mAbonamente[i].Id = lAbAdded[j].Id;
                    mAbonamente[i].IdCard2 = lAbAdded[j].IdCard2;
                    mAbonamente[i].DataIns = lAbAdded[j].DataIns;
                    mAbonamente[i].DataUp = lAbAdded[j].DataUp;
                    mAbonamente[i].State = ObjectState.Unchanged;
                    saved.Abonamente.Remove(lAbAdded[j]);
                    j++;
                }
            }
            // Existing subscriptions only take DataUp from the saved copy before becoming
            // Unchanged.
            foreach (Abonament a in saved.Abonamente) {
                Abonament ac = mAbonamente.FirstOrDefault(x => x.Id == a.Id);
                if (ac != null) {
                    ac.DataUp = a.DataUp;
                    ac.State = ObjectState.Unchanged;
                }
            }
            lAbAdded = mAbonamente.Where(x => x.State == ObjectState.Deleted).ToList();
            foreach (Abonament a in lAbAdded)
                mAbonamente.Remove(a);

        }

        //importa datele din card
        public bool ImportFromCard(NfcCard card) {
            // For each of the card's two subscription slots, finds the first local subscription on
            // the same card (IdCard2 equal to card.IdCard) with the same DeLa, excluding the slot
            // object itself. It imports into that one and stops. Returns true if either import
            // returned true.
            bool ret = false;
            if (card.Abonament1 != null) {
                foreach (Abonament a in Abonamente) {
                    if (a.IdCard2 != null && a.IdCard2 == card.IdCard && a != card.Abonament1 && (a.DeLa == card.Abonament1.DeLa)) {
                        ret = a.ImportFromCardAb(card.Abonament1);
                        break;
                    }
                }
            }
            if (card.Abonament2 != null) {
                foreach (Abonament a in Abonamente) {
                    if (a.IdCard2 != null && a.IdCard2 == card.IdCard && a != card.Abonament2 && (a.DeLa == card.Abonament2.DeLa)) {
                        // Unlike the first slot, a false result here does not overwrite a true
                        // from Abonament1.
                        if (a.ImportFromCardAb(card.Abonament2))
                            ret = true;
                        break;
                    }
                }
            }
            return ret;
        }
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged only when a handler is attached; Card2 also calls this with
        /// "Card2" when its Serie changes.
        /// </summary>
        public void OnPropertyChanged(string propertyName) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
