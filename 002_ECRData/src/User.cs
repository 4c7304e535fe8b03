using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace ECRData
{
    /// <summary>
    /// A user of the company (row of the manager's users grid) and the register's logged-in user.
    /// State starts Read; a validated edit moves it to BindingUpd.
    /// </summary>
    public class User : IDataObjectState, INotifyPropertyChanged, IEditableObject
    {
        #region IDataObjectState Members
        public ObjectState State { get { return mState; } set { mState = value; } }
        #endregion

        #region public fields
        ObjectState mState = ObjectState.Read;

        int mId;
        string mUserName;
        string mPwd;
        bool mSofer;
        bool mCasier;
        bool mAdmin;
        bool mDispecer;
        bool mActiv = true;
        int? mIdCasa;
        int? mIdUserCasa;

        [Key]
        public int Id
        {
            get { return mId; }
            set { mId = value; OnPropertyChanged("Id"); }
        }
        public string UserName
        {
            get { return mUserName; }
            set { mUserName = value; OnPropertyChanged("UserName"); OnPropertyChanged("Nume"); }
        }
        /// <summary>
        /// The PIN of drivers and cashiers.
        /// </summary>
        public string Pwd
        {
            get { return mPwd; }
            set { mPwd = value; OnPropertyChanged("Pwd"); }
        }
        public bool Sofer
        {
            get { return mSofer; }
            set { mSofer = value; OnPropertyChanged("Sofer"); }
        }
        public bool Casier
        {
            get { return mCasier; }
            set { mCasier = value; OnPropertyChanged("Casier"); }
        }
        public bool Admin
        {
            get { return mAdmin; }
            set { mAdmin = value; OnPropertyChanged("Admin"); }
        }
        public bool Dispecer
        {
            get { return mDispecer; }
            set { mDispecer = value; OnPropertyChanged("Dispecer"); }
        }
        public bool Activ
        {
            get { return mActiv; }
            set { mActiv = value; OnPropertyChanged("Activ"); OnPropertyChanged("Actual"); }
        }
        /// <summary>
        /// The same flag as Activ.
        /// </summary>
        [JsonIgnore, XmlIgnore]
        public bool Actual { get { return Activ; } }
        /// <summary>
        /// The register the user is assigned to.
        /// </summary>
        public int? IdCasa
        {
            get { return mIdCasa; }
            set { mIdCasa = value; OnPropertyChanged("IdCasa"); }
        }
        /// <summary>
        /// The user's slot number on the register.
        /// </summary>
        public int? IdUserCasa
        {
            get { return mIdUserCasa; }
            set { mIdUserCasa = value; OnPropertyChanged("IdUserCasa"); }
        }
        /// <summary>
        /// The name shown in lists.
        /// </summary>
        [JsonIgnore, XmlIgnore]
        public string Nume { get { return UserName; } }

        public bool PwdEquals(string pwd)
        {
            return string.Equals(Pwd, pwd);
        }
        #endregion

        #region Login casa
        public delegate void LoginReadyHandler(bool userok);
        /// <summary>
        /// Raised by BackgroundLogin on its own thread.
        /// </summary>
        public event LoginReadyHandler LoginReady;

        /// <summary>
        /// The token the web API returned at login; null until a login succeeds.
        /// </summary>
        [JsonIgnore, XmlIgnore]
        public string token { get; set; }

        /// <summary>
        /// Logs the register's user in with UserName and Pwd (the web API's LoginCasa):
        /// on success token is set and the user's row is read from the reply. Raises LoginReady.
        /// </summary>
        public void BackgroundLogin(string uriApi)
        {
            bool ok = false;
            try
            {
                string pwd = Pwd;
                if (string.IsNullOrEmpty(pwd)) pwd = "<!--EMPTY-->";
                // One random letter in front, as the manager's login does.
                pwd = ((char)new Random().Next(65, 90)).ToString() + pwd;
                byte[] ba = Protect.EncryptStringToBytes_Aes(pwd, typeof(System.Globalization.CultureInfo).ToString(), typeof(System.IO.File).ToString());
                HttpApi api = new HttpApi();
                api.AddParameter("user", UserName);
                api.AddParameter("pwd", Convert.ToBase64String(ba));
                string s = api.Get(uriApi, "LoginCasa");
                int i = s.IndexOf('{');
                int j = i < 0 ? -1 : s.IndexOf('}', i + 1);
                if (s.StartsWith("token", StringComparison.OrdinalIgnoreCase) && i > 0 && j > i + 1)
                {
                    JsonConvert.PopulateObject(s.Substring(j + 1), this);
                    token = s.Substring(i + 1, j - i - 1);
                    ok = true;
                }
            }
            catch (Exception)
            {
                ok = false;
            }
            if (LoginReady != null)
                LoginReady(ok);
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
        User backupCopy;

        [JsonIgnore, XmlIgnore]
        public bool IsEditing { get { return inEdit; } }

        public void BeginEdit()
        {
            if (inEdit) return;
            inEdit = true;
            backupCopy = this.MemberwiseClone() as User;
        }

        public void CancelEdit()
        {
            if (!inEdit) return;
            inEdit = false;
            this.UserName = backupCopy.UserName;
            this.Pwd = backupCopy.Pwd;
            this.Sofer = backupCopy.Sofer;
            this.Casier = backupCopy.Casier;
            this.Admin = backupCopy.Admin;
            this.Dispecer = backupCopy.Dispecer;
            this.Activ = backupCopy.Activ;
            this.IdCasa = backupCopy.IdCasa;
            this.IdUserCasa = backupCopy.IdUserCasa;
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
    /// Argument of CasaMarcatWin.ShowLogin: the host logs a user in and answers with userok and user.
    /// </summary>
    public class LoginArgs
    {
        public bool userok { get; set; }
        public User user { get; set; }
        public bool NewUser { get; set; }
        public CasaMarcatWin CasaMarcatWin { get; set; }
    }
}
