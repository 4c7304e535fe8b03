/*
 * Holds one town of a route as a bindable record. Each setter stores its value and raises
 * PropertyChanged with the property's name, so bound grids refresh. Lat and Lon pass through
 * Coordonata on the way in. BeginEdit takes a snapshot that CancelEdit uses to roll back the name
 * and coordinates.
 */
using System.ComponentModel;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace ECRData
{
    /// <summary>
    /// A town (stop) of the company's routes, with its coordinates.
    /// </summary>
    public class Localitate : INotifyPropertyChanged, IEditableObject
    {
        int mId;
        string mDenumire;
        string mLat;
        string mLon;
        bool mEnabled = true;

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
        /// <summary>
        /// Latitude as text; a comma is kept as the decimal point, and a blank value means no
        /// coordinate (null).
        /// </summary>
        public string Lat
        {
            get { return mLat; }
            set { mLat = Coordonata(value); OnPropertyChanged("Lat"); }
        }
        /// <summary>
        /// Longitude, as Lat.
        /// </summary>
        public string Lon
        {
            get { return mLon; }
            set { mLon = Coordonata(value); OnPropertyChanged("Lon"); }
        }
        /// <summary>
        /// Whether the town's button can be pressed on the register.
        /// </summary>
        public bool Enabled
        {
            get { return mEnabled; }
            set { mEnabled = value; OnPropertyChanged("Enabled"); }
        }

        /// <summary>
        /// Kept out of JSON and XML output, so a saved town carries no link back to its context.
        /// </summary>
        [JsonIgnore, XmlIgnore]
        public ECRContext ECRContext { get; set; }

        /// <summary>
        /// Normalizes a coordinate: " 45,123 " becomes "45.123", while null, "" or "   " become
        /// null. Running it again on its own result gives the same text, so setting Lat and Lon
        /// back in CancelEdit leaves the saved text unchanged.
        /// </summary>
        private static string Coordonata(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            return s.Trim().Replace(",", ".");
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
        Localitate backupCopy;

        [JsonIgnore, XmlIgnore]
        public bool IsEditing { get { return inEdit; } }

        public void BeginEdit()
        {
            if (inEdit) return;
            inEdit = true;
            // A shallow copy is taken once; a second BeginEdit before EndEdit or CancelEdit keeps
            // the first snapshot.
            backupCopy = this.MemberwiseClone() as Localitate;
        }

        public void CancelEdit()
        {
            if (!inEdit) return;
            inEdit = false;
            // Restores through the setters, so PropertyChanged fires for each restored value; Id
            // and Enabled keep their current values.
            this.Denumire = backupCopy.Denumire;
            this.Lat = backupCopy.Lat;
            this.Lon = backupCopy.Lon;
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
