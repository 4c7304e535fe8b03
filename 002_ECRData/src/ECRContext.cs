/*
 * Holds one company's data for the programs and moves it between the web API, the observable
 * collections that views bind to, and an offline XML file. Every online call goes through Api,
 * which adds the token and turns replies beginning with "eroare" into exceptions. SetFirma and
 * GetData fill the collections with Incarca and then set IdFirma, which the later calls pass to
 * the server. Offline, New and Open fill the same collections through Deschide, Save writes them
 * back, and FileChanged tracks unsaved edits. Header and footer changes go to the server when a
 * company is set and mark the file changed otherwise, except while IniAlteSetari is true during
 * loading.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using ECRData.Abonamente;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ECRData
{
    /// <summary>
    /// The programs' data context: online one company's data through the web API, offline the same collections in
    /// memory and in the local (XML) file; on the tablet the user, the master file and the card list.
    /// </summary>
    public class ECRContext : INotifyPropertyChanged
    {
        private int? mIdFirma;
        private string mAntet = "";
        private string mSubsol = "";
        private bool mFileChanged;
        private ObservableCollection<Card> mCarduri;

        public ECRContext()
        {
            // the tablet never sets the address: it starts at the production address (App.prodApi)
            UriApi = "http://cloud.cashregister.example/cashregister/api/transportation/";
            // The collections are created once here and are only refilled later with Umple, so
            // bindings made to them stay valid. Carduri stays null until GetListaCarduri runs.
            User = new User();
            MasterFile = new DatabaseMaster();
            CaseMarcat = new ObservableCollection<CasaMarcat>();
            ToateCasele = new ObservableCollection<CasaMarcat>();
            Trasee = new ObservableCollection<Traseu>();
            Users = new ObservableCollection<User>();
            Soferi = new ObservableCollection<Sofer>();
            Localitati = new ObservableCollection<Localitate>();
            Discounts = new ObservableCollection<Discount>();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// This value is added to every Api call as the "token" parameter. Nothing in this class
        /// sets it.
        /// </summary>
        public string token { get; set; }
        public string UriApi { get; set; }
        public User User { get; set; }
        public DatabaseMaster MasterFile { get; private set; }

        /// <summary>
        /// A null value means no company is loaded. AlteSetariChanged then treats header edits as
        /// file edits, and SaveUser's IdFirma.Value throws InvalidOperationException.
        /// </summary>
        public int? IdFirma
        {
            get { return mIdFirma; }
            private set { mIdFirma = value; OnPropertyChanged("IdFirma"); }
        }
        /// <summary>
        /// The card calls format this with ToString, which gives "" when it is null.
        /// </summary>
        public int? CurrentIdFirma { get { return IdFirma; } }

        public ObservableCollection<CasaMarcat> CaseMarcat { get; private set; }
        public ObservableCollection<CasaMarcat> ToateCasele { get; private set; }
        public ObservableCollection<Traseu> Trasee { get; private set; }
        public ObservableCollection<User> Users { get; private set; }
        public ObservableCollection<Sofer> Soferi { get; private set; }
        public ObservableCollection<Localitate> Localitati { get; private set; }
        public ObservableCollection<Discount> Discounts { get; private set; }
        public ObservableCollection<Card> Carduri
        {
            get { return mCarduri; }
            private set { mCarduri = value; OnPropertyChanged("Carduri"); }
        }

        /// <summary>True while the header/footer is being loaded: the change is not the user's.</summary>
        public bool IniAlteSetari { get; set; }
        /// <summary>
        /// Every set raises the change and calls AlteSetariChanged even when the value is
        /// unchanged, so online each assignment is one server call, and a failing call throws from
        /// the setter.
        /// </summary>
        public string Antet { get { return mAntet; } set { mAntet = value; OnPropertyChanged("Antet"); AlteSetariChanged(); } }
        public string Subsol { get { return mSubsol; } set { mSubsol = value; OnPropertyChanged("Subsol"); AlteSetariChanged(); } }

        /// <summary>Offline: the data has changed since the file was read or saved.</summary>
        public bool FileChanged
        {
            get { return mFileChanged; }
            set { mFileChanged = value; OnPropertyChanged("FileChanged"); }
        }

        /// <summary>
        /// For example, with IdFirma 5, the text "header##footer" is posted to UpdateHeaderFooter
        /// with idFirma=5.
        /// </summary>
        private void AlteSetariChanged()
        {
            if (IniAlteSetari) return;
            if (IdFirma.HasValue)
                Api("UpdateHeaderFooter", mAntet + "##" + mSubsol, "idFirma", IdFirma.Value.ToString());
            else
                FileChanged = true;
        }

        /// <summary>Web API call (data null = GET); an "eroare..." reply is thrown.</summary>
        private string Api(string func, string data, params string[] param)
        {
            HttpApi api = new HttpApi();
            api.AddParameter("token", token);
            // The params are read as name, value pairs; an odd count throws
            // IndexOutOfRangeException on the last name.
            for (int i = 0; i < param.Length; i += 2) api.AddParameter(param[i], param[i + 1]);
            // A null data sends a GET, and any other value, even "", sends a POST with that body.
            string ret = data == null ? api.Get(UriApi, func) : api.Post(UriApi, func, data);
            if (ret.Length >= 6 && string.Compare(ret.Substring(0, 6), "eroare", true) == 0)
                throw new Exception(ret);
            return ret;
        }

        #region companies
        public List<Firma> ListaFirme(string firme)
        {
            return JsonConvert.DeserializeObject<List<Firma>>(Api("ListaFirme", null, "pfirme", firme));
        }

        /// <summary>The company chosen in the manager: loads its collections.</summary>
        public void SetFirma(int idFirma)
        {
            // Incarca runs before IdFirma is set, so if loading throws, IdFirma keeps the previous
            // company while some collections may already hold the new data.
            Incarca(JObject.Parse(Api("GetDateFirma", null, "idFirma", idFirma.ToString())));
            IdFirma = idFirma;
        }

        /// <summary>The register's data (serial and access code from MasterFile), once the server has checked them.</summary>
        public void GetData(bool force, int mode)
        {
            // The register's serial and access code are sent as serie and pwd. The reply must
            // contain IdFirma, or the cast below throws.
            JObject o = JObject.Parse(Api("GetData", null, "serie", MasterFile.SerieCasa, "pwd", MasterFile.AccessCode));
            Incarca(o);
            IdFirma = (int)o["IdFirma"];
        }

        /// <summary>
        /// CaseMarcat and ToateCasele are replaced only when the reply has them. A reply without
        /// Users, Localitati, Trasee or Discounts throws, possibly after some collections were
        /// already refilled.
        /// </summary>
        private void Incarca(JObject o)
        {
            if (o["CaseMarcat"] != null) Umple(CaseMarcat, o["CaseMarcat"]);
            if (o["ToateCasele"] != null) Umple(ToateCasele, o["ToateCasele"]);
            Umple(Users, o["Users"]);
            Umple(Localitati, o["Localitati"]);
            Trasee.Clear();
            foreach (JObject j in o["Trasee"])
            {
                // Each route is built with this context before its JSON fields are applied, so
                // routes loaded here keep a link back to the context.
                Traseu tr = new Traseu(this);
                JsonConvert.PopulateObject(j.ToString(), tr);
                Trasee.Add(tr);
            }
            Discounts.Clear();
            foreach (JObject j in o["Discounts"])
            {
                Discount d = new Discount(this);
                d.Denumire = (string)j["Nume"];
                d.Value = (decimal)j["Val"];
                byte? tip = (byte?)j["TipVis"];
                // A missing or null TipVis gives Default, and a stored 2 gives Autobuz.
                d.DiscountVisible = tip.HasValue ? (DiscountVisibility)tip.Value : DiscountVisibility.Default;
                Discounts.Add(d);
            }
            // The flag keeps the two setters from posting to the server or setting FileChanged
            // while they are being loaded.
            IniAlteSetari = true;
            Antet = (string)o["Antet"];
            Subsol = (string)o["Subsol"];
            IniAlteSetari = false;
        }

        private static void Umple<T>(ObservableCollection<T> col, IEnumerable<T> lst)
        {
            // The existing instance is cleared and refilled rather than replaced, so bound views
            // receive Reset and Add notices on the same collection.
            col.Clear();
            foreach (T t in lst) col.Add(t);
        }
        private static void Umple<T>(ObservableCollection<T> col, JToken j)
        {
            Umple(col, j.ToObject<List<T>>());
        }

        public List<DBParams> GetDBParams(int idFirma)
        {
            return JsonConvert.DeserializeObject<List<DBParams>>(Api("GetDBParams", null, "idFirma", idFirma.ToString()));
        }
        #endregion

        #region registers
        /// <summary>The register's routes (in the register's order) and users, as the objects already in Trasee and Users.</summary>
        public void GetCasaTraseeUsers(int idFirma, int idCasa, ref ObservableCollection<Traseu> trasee, ref ObservableCollection<User> users)
        {
            // The reply looks like "3,7##12-4,15-", which gives routes 3 and 7, user 12 with
            // IdUserCasa 4 and user 15 with null. A reply without "##" throws
            // IndexOutOfRangeException on p[1].
            string[] p = Api("GetCasaTraseeUsers", null, "idFirma", idFirma.ToString(), "idcasa", idCasa.ToString()).Split(new string[] { "##" }, StringSplitOptions.None);
            trasee.Clear();
            users.Clear();
            foreach (string s in p[0].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Only ids already in Trasee are kept, as the same objects; unknown ids are
                // skipped.
                Traseu tr = Trasee.FirstOrDefault(x => x.Id == int.Parse(s));
                if (tr != null) trasee.Add(tr);
            }
            foreach (string s in p[1].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] us = s.Split('-');
                User u = Users.FirstOrDefault(x => x.Id == int.Parse(us[0]));
                if (u == null) continue;
                // This writes IdUserCasa onto the shared User object held in Users, not onto a
                // copy.
                u.IdUserCasa = us[1].Length > 0 ? int.Parse(us[1]) : (int?)null;
                users.Add(u);
            }
        }

        public void UploadCasaMarcatTrasee(int idFirma, int idCasa, string trasee)
        {
            Api("UploadCasaMarcatTrasee", trasee, "idFirma", idFirma.ToString(), "idcasa", idCasa.ToString());
        }

        public void UploadCasaMarcatUsers(int idFirma, int idCasa, string users)
        {
            Api("UploadCasaMarcatUsers", users, "idFirma", idFirma.ToString(), "idcasa", idCasa.ToString());
        }

        /// <summary>A save throws the error; a delete returns "" or the error text.</summary>
        public string SaveCasaMarcat(CasaMarcat cm, bool delete)
        {
            // On a save the reply is the record's new Id. On a delete the reply is ignored.
            try
            {
                string id = Api("SaveCasaMarcat", JsonConvert.SerializeObject(cm), "pdelete", delete.ToString());
                if (!delete) cm.Id = int.Parse(id);
                return "";
            }
            catch (Exception e)
            {
                if (!delete) throw;
                return e.Message;
            }
        }
        #endregion

        #region users, routes, localities
        /// <summary>A save throws the error; a delete returns "" or the error text.</summary>
        public string SaveUser(User u, bool delete)
        {
            try
            {
                // IdFirma must be set, because a null value throws here before the call and the
                // save path rethrows it.
                string id = Api("SaveUser", JsonConvert.SerializeObject(u), "idFirma", IdFirma.Value.ToString(), "pdelete", delete.ToString());
                if (!delete) u.Id = int.Parse(id);
                return "";
            }
            catch (Exception e)
            {
                if (!delete) throw;
                return e.Message;
            }
        }

        public void SaveTraseu(Traseu tr, int idFirma, bool delete, bool flag)
        {
            // Errors throw for both save and delete, unlike SaveUser and SaveCasaMarcat.
            string id = Api("SaveTraseu", JsonConvert.SerializeObject(tr), "idFirma", idFirma.ToString(), "pdelete", delete.ToString());
            if (!delete) tr.Id = int.Parse(id);
        }

        public void SaveLocalitate(Localitate loc, int idFirma, bool delete, bool flag)
        {
            string id = Api("SaveLocalitate", JsonConvert.SerializeObject(loc), "idFirma", idFirma.ToString(), "pdelete", delete.ToString());
            if (!delete) loc.Id = int.Parse(id);
        }

        public Localitate Localitate(int id)
        {
            // The result is the first locality with that Id, or null when Localitati has none.
            return Localitati.FirstOrDefault(x => x.Id == id);
        }
        #endregion

        #region cards
        public void GetListaCarduri()
        {
            // With no company set, idFirma is sent as "".
            ObservableCollection<Card> l = JsonConvert.DeserializeObject<ObservableCollection<Card>>(Api("GetListaCarduri", null, "idFirma", CurrentIdFirma.ToString()));
            // Stored rows come without State and ObjectCollection.Add marks them Added: they are Unchanged.
            foreach (Card c in l)
            {
                foreach (Card2 c2 in c.Carduri) c2.State = ObjectState.Unchanged;
                foreach (Abonament a in c.Abonamente) a.State = ObjectState.Unchanged;
            }
            // ucListaCarduri binds the list once: a reload refills it.
            if (Carduri == null) Carduri = l; else Umple(Carduri, l);
        }

        /// <summary>The server's card holding the physical card idCard (Carduri[0]); null when there is none.</summary>
        public Card Card2Info(int idCard)
        {
            string ret = Api("Card2Info", null, "idFirma", CurrentIdFirma.ToString(), "idCard", idCard.ToString());
            // An empty or whitespace reply gives null rather than a deserialization error.
            if (string.IsNullOrWhiteSpace(ret)) return null;
            return JsonConvert.DeserializeObject<Card>(ret);
        }

        /// <summary>Sends the card with its changed rows; returns the saved card (with the new Ids).</summary>
        public Card SaveCard(Card card)
        {
            // The result is a new Card object. The instance passed in does not receive the new
            // Ids.
            return JsonConvert.DeserializeObject<Card>(Api("SaveCard", JsonConvert.SerializeObject(card), "idFirma", CurrentIdFirma.ToString()));
        }
        #endregion

        #region local file (offline)
        /// <summary>The content of the local file (e.g. setup.xml).</summary>
        [XmlRoot("ECRManager")]
        public class FisierDate
        {
            /// <summary>
            /// XmlSerializer writes these public fields as elements under the ECRManager root.
            /// Elements missing from a file stay null, and Deschide turns those nulls into empty
            /// lists or "".
            /// </summary>
            public List<Traseu> Trasee;
            public List<Localitate> Localitati;
            public List<User> Users;
            public List<Sofer> Soferi;
            public List<Discount> Discounts;
            public string Antet;
            public string Subsol;
        }

        public void New()
        {
            // An empty FisierDate clears every collection and sets the header and footer to "".
            Deschide(new FisierDate());
        }

        public void Open(string file)
        {
            // A deserialization error throws before Deschide runs, so the collections keep their
            // previous content.
            using (StreamReader sr = new StreamReader(file))
                Deschide((FisierDate)new XmlSerializer(typeof(FisierDate)).Deserialize(sr));
        }

        public void Save(string file)
        {
            // ToList takes snapshots of the collections, so the XML holds the collections as they
            // were at this moment.
            FisierDate fd = new FisierDate
            {
                Trasee = Trasee.ToList(),
                Localitati = Localitati.ToList(),
                Users = Users.ToList(),
                Soferi = Soferi.ToList(),
                Discounts = Discounts.ToList(),
                Antet = Antet,
                Subsol = Subsol
            };
            using (StreamWriter sw = new StreamWriter(file))
                new XmlSerializer(typeof(FisierDate)).Serialize(sw, fd);
            // The flag is cleared only after the file was written without an exception.
            FileChanged = false;
        }

        private void Deschide(FisierDate fd)
        {
            Umple(Trasee, fd.Trasee ?? new List<Traseu>());
            // Routes read from XML have no context link, so it is set once the list is filled.
            foreach (Traseu tr in Trasee) tr.ECRContext = this;
            Umple(Localitati, fd.Localitati ?? new List<Localitate>());
            Umple(Users, fd.Users ?? new List<User>());
            Umple(Soferi, fd.Soferi ?? new List<Sofer>());
            Umple(Discounts, fd.Discounts ?? new List<Discount>());
            IniAlteSetari = true;
            Antet = fd.Antet ?? "";
            Subsol = fd.Subsol ?? "";
            IniAlteSetari = false;
            // FileChanged is cleared last, so opening a file never leaves it marked as changed.
            FileChanged = false;
        }
        #endregion
    }
}
