/*
 * Holds one price between a departure stop and an arrival stop as a bindable record for a grid.
 * Setters raise PropertyChanged. BeginEdit keeps a snapshot so that CancelEdit can undo an edit,
 * and EndEdit drops it.
 */
using System.ComponentModel;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace ECRData
{
    /// <summary>
    /// The price between two stops of a route. A negative stop id means no stop chosen yet, which
    /// is how a new row starts.
    /// </summary>
    public class PLU : INotifyPropertyChanged, IEditableObject
    {
        /// <summary>
        /// -1 marks "no stop chosen" for both ends; a new PLU has both ids at -1 and a Pret of 0
        /// until they are set.
        /// </summary>
        int mIdPlec = -1;
        int mIdSos = -1;
        decimal mPret;

        public int IdPlec
        {
            get { return mIdPlec; }
            set { mIdPlec = value; OnPropertyChanged("IdPlec"); }
        }
        public int IdSos
        {
            get { return mIdSos; }
            set { mIdSos = value; OnPropertyChanged("IdSos"); }
        }
        public decimal Pret
        {
            get { return mPret; }
            set { mPret = value; OnPropertyChanged("Pret"); }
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
        PLU backupCopy;

        [JsonIgnore, XmlIgnore]
        public bool IsEditing { get { return inEdit; } }

        public void BeginEdit()
        {
            if (inEdit) return;
            inEdit = true;
            // Snapshot of the three fields; the guard above keeps the first one if BeginEdit is
            // called again in the middle of an edit.
            backupCopy = this.MemberwiseClone() as PLU;
        }

        public void CancelEdit()
        {
            if (!inEdit) return;
            inEdit = false;
            // Each value is restored through its setter, so a bound row sees PropertyChanged for
            // IdPlec, IdSos and Pret in that order.
            this.IdPlec = backupCopy.IdPlec;
            this.IdSos = backupCopy.IdSos;
            this.Pret = backupCopy.Pret;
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
