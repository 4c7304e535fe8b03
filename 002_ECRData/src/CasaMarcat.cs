/*
 * Record for a cash register entry, keyed by Id. Every property setter raises PropertyChanged, so
 * bound views update, and State starts as Detached. IEditableObject support works through a
 * snapshot: BeginEdit takes one, CancelEdit writes it back and EndEdit discards it. A repeated
 * BeginEdit, or an End or Cancel with no edit open, does nothing. During an edit, Original exposes
 * the snapshot.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel;

namespace ECRData
{
    public class CasaMarcat : IDataObjectState, INotifyPropertyChanged, IEditableObject
    {


        #region IDataObjectState Members

        public ObjectState State { get { return mState; } set { mState = value; } }
        #endregion

        #region public fields
        ObjectState mState = ObjectState.Detached;

        int mId;
        string mSerie;
        string mPwd;
        string mNrAuto;
        int? mIdFirma;


        [Key]
        public int Id
        {
            get { return mId; }
            set { mId = value; OnPropertyChanged("Id"); }
        }
        public string Serie
        {
            get { return mSerie; }
            set { mSerie = value; OnPropertyChanged("Serie"); }
        }
        public string Pwd
        {
            get { return mPwd; }
            set { mPwd = value; OnPropertyChanged("Pwd"); }
        }
        public string NrAuto
        {
            get { return mNrAuto; }
            set { mNrAuto = value; OnPropertyChanged("NrAuto"); }
        }
        public int? IdFirma
        {
            get { return mIdFirma; }
            set { mIdFirma = value; OnPropertyChanged("IdFirma"); }
        }
        #endregion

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
        CasaMarcat backupCopy;

        public bool IsEditing { get { return inEdit; } }
        /// <summary>
        /// Holds the snapshot taken by BeginEdit, so it is null whenever IsEditing is false.
        /// </summary>
        public CasaMarcat Original { get { return backupCopy; } }

        public void BeginEdit()
        {
            if (inEdit) return;
            inEdit = true;
            // MemberwiseClone makes a shallow copy. Every edited field is an int, a nullable int
            // or an immutable string, so the snapshot cannot change along with the live object.
            backupCopy = this.MemberwiseClone() as CasaMarcat;
        }

        public void CancelEdit()
        {
            if (!inEdit) return;
            inEdit = false;
            // Restoring through the setters raises PropertyChanged for each of the five
            // properties, so bound controls show the old values again. State is not rolled back.
            this.Id = backupCopy.Id;
            this.Serie = backupCopy.Serie;
            this.Pwd = backupCopy.Pwd;
            this.NrAuto = backupCopy.NrAuto;
            this.IdFirma = backupCopy.IdFirma;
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
