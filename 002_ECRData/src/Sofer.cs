/*
 * Holds one driver's name, first name and PIN as a bindable record that also carries an
 * ObjectState. Setters raise PropertyChanged but leave State alone; State changes only when other
 * code sets it. BeginEdit snapshots the object, and CancelEdit puts the three text fields back.
 */
using System.ComponentModel;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace ECRData
{
    /// <summary>
    /// A driver of the offline file. A new driver starts added; a loaded one is saved and becomes
    /// updated when edited.
    /// </summary>
    public class Sofer : IDataObjectState, INotifyPropertyChanged, IEditableObject
    {
        public ObjectState State { get { return mState; } set { mState = value; } }

        /// <summary>
        /// Starts as added. That is neither Detached nor Undefined, so ObjectCollection.InsertItem
        /// leaves it as is when a Sofer is added to such a collection.
        /// </summary>
        ObjectState mState = ObjectState.added;
        string mNume;
        string mPrenume;
        string mPin;

        public string Nume
        {
            get { return mNume; }
            set { mNume = value; OnPropertyChanged("Nume"); }
        }
        public string Prenume
        {
            get { return mPrenume; }
            set { mPrenume = value; OnPropertyChanged("Prenume"); }
        }
        public string Pin
        {
            get { return mPin; }
            set { mPin = value; OnPropertyChanged("Pin"); }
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
        Sofer backupCopy;

        /// <summary>
        /// Not serialized: whether an edit is in progress is not part of the stored driver.
        /// </summary>
        [JsonIgnore, XmlIgnore]
        public bool IsEditing { get { return inEdit; } }

        public void BeginEdit()
        {
            if (inEdit) return;
            inEdit = true;
            // Shallow snapshot, State included; CancelEdit does not copy State back, so a State
            // set during the edit stays.
            backupCopy = this.MemberwiseClone() as Sofer;
        }

        public void CancelEdit()
        {
            if (!inEdit) return;
            inEdit = false;
            this.Nume = backupCopy.Nume;
            this.Prenume = backupCopy.Prenume;
            this.Pin = backupCopy.Pin;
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
