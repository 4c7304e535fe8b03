/*
 * Models a route and its runs as bindable records for grids and for JSON/XML storage. Traseu keeps
 * scalar fields that raise PropertyChanged, plus three collections (stops, prices, runs) that it
 * creates itself and exposes without setters. Its State begins Detached, so adding a Traseu to an
 * ObjectCollection marks it Added. BeginEdit and CancelEdit undo only the scalar fields, because
 * the collections are shared with the snapshot. CursaTraseu stores a departure time and a day
 * string, with a string form of the time for XmlSerializer.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace ECRData
{
    /// <summary>
    /// A route of the company: its stops in order, the prices between them and its runs. A return
    /// route (Retur) points to its outbound route through IdTur.
    /// </summary>
    public class Traseu : IDataObjectState, INotifyPropertyChanged, IEditableObject
    {
        #region IDataObjectState Members
        public ObjectState State { get { return mState; } set { mState = value; } }
        #endregion

        ObjectState mState = ObjectState.Detached;
        int mId;
        string mDenumire;
        bool mActiv = true;
        int? mIdCasa;
        bool mRetur;
        int? mIdTur;
        /// <summary>
        /// Created with the object and never replaced, since the properties have no setters;
        /// callers fill these same instances.
        /// </summary>
        ObservableCollection<Localitate> mLocalitati = new ObservableCollection<Localitate>();
        /// <summary>
        /// Preturi is an ObjectCollection, but PLU has no State, so InsertItem adds prices without
        /// changing anything on them.
        /// </summary>
        ObjectCollection<PLU> mPreturi = new ObjectCollection<PLU>();
        ObservableCollection<CursaTraseu> mCurse = new ObservableCollection<CursaTraseu>();

        /// <summary>
        /// Parameterless constructor for use where no context exists, such as by XmlSerializer,
        /// which needs one; ECRContext stays null.
        /// </summary>
        public Traseu()
        {
        }
        public Traseu(ECRContext ctx)
        {
            ECRContext = ctx;
        }

        [JsonIgnore, XmlIgnore]
        public ECRContext ECRContext { get; set; }

        public int Id
        {
            get { return mId; }
            set { mId = value; OnPropertyChanged("Id"); }
        }
        public string Denumire
        {
            get { return mDenumire; }
            set { mDenumire = value; OnPropertyChanged("Denumire"); }
        }
        public bool Activ
        {
            get { return mActiv; }
            set { mActiv = value; OnPropertyChanged("Activ"); }
        }
        /// <summary>
        /// The register the route is assigned to.
        /// </summary>
        public int? IdCasa
        {
            get { return mIdCasa; }
            set { mIdCasa = value; OnPropertyChanged("IdCasa"); }
        }
        public bool Retur
        {
            get { return mRetur; }
            set { mRetur = value; OnPropertyChanged("Retur"); }
        }
        /// <summary>
        /// The outbound route of a return route.
        /// </summary>
        public int? IdTur
        {
            get { return mIdTur; }
            set { mIdTur = value; OnPropertyChanged("IdTur"); }
        }
        /// <summary>
        /// The stops, in route order.
        /// </summary>
        public ObservableCollection<Localitate> Localitati { get { return mLocalitati; } }
        public ObjectCollection<PLU> Preturi { get { return mPreturi; } }
        /// <summary>
        /// The runs of the route.
        /// </summary>
        public ObservableCollection<CursaTraseu> Curse { get { return mCurse; } }

        /// <summary>
        /// Names are the same ignoring case and surrounding spaces.
        /// </summary>
        public bool DenumireEquals(string s)
        {
            // Trims both sides and compares ignoring case, so "  Cluj " matches "cluj". Two nulls
            // match; null and "" do not, since string.Compare orders null before the empty string.
            return string.Compare(mDenumire == null ? null : mDenumire.Trim(), s == null ? null : s.Trim(), true) == 0;
        }

        /// <summary>
        /// A run with no days set runs every day (CursaTraseu.ZileDefault).
        /// </summary>
        public void CursaTraseuDefaultZi()
        {
            // Whitespace-only day strings count as unset too, so " " becomes "1234567"; runs that
            // already have days keep them.
            foreach (CursaTraseu c in mCurse)
                if (string.IsNullOrWhiteSpace(c.Zile))
                    c.Zile = CursaTraseu.ZileDefault;
        }

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        #region IEditableObject
        bool inEdit;
        Traseu backupCopy;

        [JsonIgnore, XmlIgnore]
        public bool IsEditing { get { return inEdit; } }

        public void BeginEdit()
        {
            if (inEdit) return;
            inEdit = true;
            // MemberwiseClone is shallow: the snapshot shares Localitati, Preturi and Curse with
            // this object, so changes to them during an edit are not undone by CancelEdit.
            backupCopy = this.MemberwiseClone() as Traseu;
        }

        public void CancelEdit()
        {
            if (!inEdit) return;
            inEdit = false;
            // Only the five scalar fields are restored, each through its setter so bound views get
            // PropertyChanged; Id and State keep their current values.
            this.Denumire = backupCopy.Denumire;
            this.Activ = backupCopy.Activ;
            this.IdCasa = backupCopy.IdCasa;
            this.Retur = backupCopy.Retur;
            this.IdTur = backupCopy.IdTur;
            backupCopy = null;
        }

        public void EndEdit()
        {
            if (!inEdit) return;
            inEdit = false;
            backupCopy = null;
        }
        #endregion
    }

    /// <summary>
    /// A run of a route: its departure time (shown hh:mm) and the days of the week it runs, as the
    /// digits 1 (Monday) to 7 (Sunday).
    /// </summary>
    public class CursaTraseu : INotifyPropertyChanged, IEditableObject
    {
        /// <summary>
        /// Default for a run whose Zile is blank; Traseu.CursaTraseuDefaultZi writes it in.
        /// </summary>
        public const string ZileDefault = "1234567";

        TimeSpan mOraPlecare;
        string mZile;

        /// <summary>
        /// Kept out of XML because XmlSerializer cannot write a TimeSpan, and OraPlecareXml carries
        /// it instead; JSON writes this property directly.
        /// </summary>
        [XmlIgnore]
        public TimeSpan OraPlecare
        {
            get { return mOraPlecare; }
            set { mOraPlecare = value; OnPropertyChanged("OraPlecare"); }
        }
        /// <summary>
        /// OraPlecare for XmlSerializer, which cannot write a TimeSpan.
        /// </summary>
        [JsonIgnore, XmlElement("OraPlecare"), EditorBrowsable(EditorBrowsableState.Never)]
        public string OraPlecareXml
        {
            // TimeSpan.ToString gives the constant format: 7h30 becomes "07:30:00", and one day
            // and 2h becomes "1.02:00:00". TimeSpan.Parse reads both back, and a string it cannot
            // parse throws FormatException during loading.
            get { return mOraPlecare.ToString(); }
            set { OraPlecare = TimeSpan.Parse(value); }
        }
        public string Zile
        {
            get { return mZile; }
            set { mZile = value; OnPropertyChanged("Zile"); }
        }

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        #region IEditableObject
        bool inEdit;
        CursaTraseu backupCopy;

        [JsonIgnore, XmlIgnore]
        public bool IsEditing { get { return inEdit; } }

        public void BeginEdit()
        {
            if (inEdit) return;
            inEdit = true;
            // Snapshot of the time and the days; a repeated BeginEdit keeps the first one.
            backupCopy = this.MemberwiseClone() as CursaTraseu;
        }

        public void CancelEdit()
        {
            if (!inEdit) return;
            inEdit = false;
            // Restoring through the setters raises PropertyChanged for OraPlecare and then Zile.
            this.OraPlecare = backupCopy.OraPlecare;
            this.Zile = backupCopy.Zile;
            backupCopy = null;
        }

        public void EndEdit()
        {
            if (!inEdit) return;
            inEdit = false;
            backupCopy = null;
        }
        #endregion
    }
}
