/*
 * Models one physical card belonging to a Card, with its serial, cancel, damage, loss and issue
 * flags, type flags and an initial value. Setters raise PropertyChanged and set Editing, which
 * Card.CopyFrom and Card.Saved clear. Serie and Anulat also move an Unchanged item to Modified,
 * which Card.Saved then resets after a save.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using System.ComponentModel;

namespace ECRData.Abonamente {
    public class Card2: IDataObjectState, INotifyPropertyChanged {
        private string mSerie;
        private bool mDeter;
        private bool mPierdut;
        private bool? mStudent;
        private bool? mElev;
        private bool? mAngajat;
        private bool? mSpecial;
        private decimal? mIniCardVal;
        private bool mEmis;

        [Key()]
        public int Id { get; set; }
        public int IdCard { get; set; }
        /// <summary>
        /// Set to true by most setters and to false by Card.CopyFrom, Card.Saved and the
        /// constructor.
        /// </summary>
        public bool Editing { get; set; }
        /// <summary>
        /// Setting Emis does not change State or raise PropertyChanged; it only sets Editing.
        /// </summary>
        public bool Emis {
            get { return mEmis; }
            set {
                mEmis = value;
                Editing = true;
            }
        }
        /// <summary>
        /// Blank or whitespace input is stored as null. A change to an Unchanged card marks it
        /// Modified, and the parent Card is notified under the name "Card2".
        /// </summary>
        public string Serie {
            get { return mSerie; }
            set {
                if (string.IsNullOrWhiteSpace(value))
                    mSerie = null;
                else
                    mSerie = value;
                if (mState == ObjectState.Unchanged)
                    mState = ObjectState.Modified;
                OnPropertyChanged("Serie");
                if (Parent != null)
                    Parent.OnPropertyChanged("Card2");
                Editing = true;
            }
        }
        /// <summary>
        /// Assigns the field only: no blank-to-null rule, no state change, no notification and no
        /// Editing.
        /// </summary>
        public void SetSerie(string s) {
            mSerie = s;
        }
        public bool Anulat {
            get { return mAnulat; }
            set { 
                mAnulat = value;
                if (mState == ObjectState.Unchanged)
                    mState = ObjectState.Modified;
                OnPropertyChanged("Anulat");
                Editing = true;
            }
        }
        public bool AnulatAnt {
            get; set;
        }
        public DateTime? DataAnulat { get; set; }
        /// <summary>
        /// Unlike Serie and Anulat, this setter and Pierdut leave State as it is.
        /// </summary>
        public bool Deteriorat {
            get { return mDeter; }
            set {
                mDeter = value;
                OnPropertyChanged("Deteriorat");
                Editing = true;
            }
        }
        public bool Pierdut {
            get { return mPierdut; }
            set {
                mPierdut = value;
                OnPropertyChanged("Pierdut");
                Editing = true;
            }
        }

        #region TipAbonament #####################################################
        /// <summary>
        /// Student and Elev return the stored nullable as is, while Angajat and Special coalesce to
        /// false in their getters.
        /// </summary>
        public bool? Student {
            get { return mStudent; }
            set {
                if (value == null)
                    mStudent = false;
                else
                    mStudent = value;
                OnPropertyChanged("Student");
                OnPropertyChanged("Elev");
                OnPropertyChanged("Angajat");
                OnPropertyChanged("Special");
                Editing = true;
            }
        }
        public bool? Elev {
            get { return mElev; }
            set { 
                if (value == null) 
                    mElev = false; 
                else 
                    mElev = value;
                OnPropertyChanged("Student");
                OnPropertyChanged("Elev");
                OnPropertyChanged("Angajat");
                OnPropertyChanged("Special");
                Editing = true;
            }
        }
        public bool? Angajat {
            get { return mAngajat ?? false; }
            set {
                if (value == null)
                    mAngajat = false;
                else
                    mAngajat = value;
                OnPropertyChanged("Student");
                OnPropertyChanged("Elev");
                OnPropertyChanged("Angajat");
                OnPropertyChanged("Special");
                Editing = true;
            }
        }
        public bool? Special {
            get { return mSpecial ?? false; }
            set {
                if (value == null)
                    mSpecial = false;
                else
                    mSpecial = value;
                OnPropertyChanged("Student");
                OnPropertyChanged("Elev");
                OnPropertyChanged("Angajat");
                OnPropertyChanged("Special");
                Editing = true;
            }
        }

        /// <summary>
        /// True when the special flag is null or false, matching the negation of Special.
        /// </summary>
        public bool NotSpecial {
            get {
                if (mSpecial == null)
                    return true;
                else
                    return !mSpecial.Value;
            }
        }

        #endregion

        public decimal? IniCardVal {
            get { return mIniCardVal; }
            set {
                mIniCardVal = value;
                OnPropertyChanged("IniCardVal");
                Editing = true;
            }
        }

        /// <summary>
        /// Non-null view of IniCardVal: null gives 0.
        /// </summary>
        public decimal IniCardValue {
            get { return mIniCardVal ?? decimal.Zero; }
        }

        public ObjectState State { 
            get { return mState; }
            set { mState = value; }
        }
        /// <summary>
        /// Reads the AnulatAnt snapshot rather than Anulat.
        /// </summary>
        public bool Enabled { get { return !AnulatAnt; } }

        /// <summary>
        /// Not serialized to JSON; Card.CopyFrom sets it on load and Card.Clear sets it to null.
        /// </summary>
        [JsonIgnore]
        public Card Parent { get; set; }

        bool mAnulat = false;
        ObjectState mState = ObjectState.Detached;
        
        /// <summary>
        /// The Anulat, Deteriorat and Pierdut setters run while State is still Detached, so they do
        /// not mark the card Modified. They do set Editing, which is reset at the end.
        /// </summary>
        public Card2(Card p) {
            mEmis = false;
            Anulat = false;
            Deteriorat = false;
            Pierdut = false;
            AnulatAnt = false;
            Parent = p;
            mStudent = false;
            mElev = false;
            mAngajat = false;
            mSpecial = false;
            mIniCardVal = Card.IniCardValDefault;
            Editing = false;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string propertyName) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
