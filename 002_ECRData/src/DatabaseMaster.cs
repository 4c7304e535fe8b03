/*
 * Keeps a register's identity header, read from an encrypted JSON file by Open and written back by
 * SaveHeader, together with device settings read from the ini file and the ticket journal. Open
 * must run first, because it sets the key, file path, context and journal that the other methods
 * use. SaveObject writes a record to the journal under the scriere lock and, on success, starts
 * Trimite on a background task. Trimite posts the tickets not yet uploaded to the web API, marks
 * them in the journal and recounts what remains. Trimite holds transmisie for its whole run and
 * takes scriere only around journal reads, so journal writes can go on while the upload is on the
 * network.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ECRData
{
    /// <summary>
    /// The register's master file: the header (serial, access code, type, number of files, user) encrypted with the
    /// key given to Open, the device settings from the ini and the ticket journal (datelog), which is sent to the API.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class DatabaseMaster : INotifyPropertyChanged
    {
        /// <summary>
        /// The fields behind properties marked JsonProperty go into the encrypted header. The
        /// fields behind the unmarked properties are refilled from the ini by Open and are not
        /// written by SaveHeader.
        /// </summary>
        private string mSerieCasa, mAccessCode, mUserName, mDPrintCom, mDPrintFile, mGPSCom, mCodecFolder;
        private string mVideoFtpAddress, mVideoFtpUser, mVideoFtpPwd;
        private bool mAutobuz, mVideoFtp;
        /// <summary>
        /// This is the default number of archived journals that JurnalNou keeps when the header
        /// file has no value for it.
        /// </summary>
        private int mNrFisiere = 10;
        private TimeSpan mGPSPlecare;
        /// <summary>
        /// SaveHeader encrypts with this key and writes to filepath, so a SaveHeader call before
        /// Open has neither a key nor a path.
        /// </summary>
        private string key;
        private string filepath;
        private datelog jurnal;
        private ECRContext ecrcontext;
        /// <summary>
        /// scriere orders journal access between SaveObject and Trimite. transmisie keeps a second
        /// Trimite from collecting and posting the same tickets while one is running, and it is
        /// always taken before scriere.
        /// </summary>
        private object scriere = new object(), transmisie = new object();

        #region header (the master file)
        /// <summary>
        /// Because the class is OptIn, only the five properties marked like this reach master.dat.
        /// </summary>
        [JsonProperty]
        public string SerieCasa { get { return mSerieCasa; } set { mSerieCasa = value; OnPropertyChanged("SerieCasa"); } }
        [JsonProperty]
        public string AccessCode { get { return mAccessCode; } set { mAccessCode = value; OnPropertyChanged("AccessCode"); } }
        [JsonProperty]
        public bool Autobuz { get { return mAutobuz; } set { mAutobuz = value; OnPropertyChanged("Autobuz"); } }
        [JsonProperty]
        public int NrFisiere { get { return mNrFisiere; } set { mNrFisiere = value; OnPropertyChanged("NrFisiere"); } }
        [JsonProperty]
        public string UserName { get { return mUserName; } set { mUserName = value; OnPropertyChanged("UserName"); } }
        #endregion

        #region ini settings (saved by ucConfig)
        /// <summary>
        /// These properties have no JsonProperty, so the header file never holds them.
        /// </summary>
        public string DPrintCom { get { return mDPrintCom; } set { mDPrintCom = value; OnPropertyChanged("DPrintCom"); } }
        public string DPrintFile { get { return mDPrintFile; } set { mDPrintFile = value; OnPropertyChanged("DPrintFile"); } }
        public string GPSCom { get { return mGPSCom; } set { mGPSCom = value; OnPropertyChanged("GPSCom"); } }
        public TimeSpan GPSPlecare { get { return mGPSPlecare; } set { mGPSPlecare = value; OnPropertyChanged("GPSPlecare"); } }
        public string CodecFolder { get { return mCodecFolder; } set { mCodecFolder = value; OnPropertyChanged("CodecFolder"); } }
        public bool VideoFtp { get { return mVideoFtp; } set { mVideoFtp = value; OnPropertyChanged("VideoFtp"); } }
        public string VideoFtpAddress { get { return mVideoFtpAddress; } set { mVideoFtpAddress = value; OnPropertyChanged("VideoFtpAddress"); } }
        public string VideoFtpUser { get { return mVideoFtpUser; } set { mVideoFtpUser = value; OnPropertyChanged("VideoFtpUser"); } }
        public string VideoFtpPwd { get { return mVideoFtpPwd; } set { mVideoFtpPwd = value; OnPropertyChanged("VideoFtpPwd"); } }
        #endregion

        //values worked out by the register check
        public bool SerieOK { get; set; }
        public string SerieError { get; set; }
        /// <summary>
        /// Trimite sets this value and raises its change notice after each upload pass.
        /// </summary>
        public int NrRamase { get; set; } //tickets not yet uploaded

        public ECRContext ECRContext { get { return ecrcontext; } }
        /// <summary>
        /// Open sets this flag only after the journal has loaded, so a journal error leaves it
        /// false. SetUserCasa writes the header only while it is true.
        /// </summary>
        public bool Opened { get; private set; }
        /// <summary>The register's journal (datelog.log in the program's folder).</summary>
        public datelog Jurnal { get { return jurnal; } }

        public void Open(string pkey, ECRContext ctx)
        {
            ecrcontext = ctx;
            key = pkey;
            string folder = General.AppsIniFolder();
            filepath = Path.Combine(folder, "master.dat");
            // When the file is missing, the header keeps its current values, for example NrFisiere
            // stays 10. PopulateObject overwrites only the properties that are present in the
            // JSON.
            if (File.Exists(filepath))
                JsonConvert.PopulateObject(Protect.DecryptStringFromBytes_Aes(File.ReadAllBytes(filepath), key, typeof(File).ToString()), this);

            string ini = General.AppsIniFile();
            GPSCom = General.GetSetting("Config", "GPSCom", ini, "");
            DPrintCom = General.GetSetting("Config", "DPrintCom", ini, "");
            DPrintFile = General.GetSetting("Config", "DPrintFile", ini, "");
            TimeSpan ts;
            // A value that does not parse leaves GPSPlecare unchanged, which is TimeSpan.Zero on a
            // new object.
            if (TimeSpan.TryParse(General.GetSetting("Config", "GPSPlecare", ini, ""), out ts)) GPSPlecare = ts;
            CodecFolder = General.GetSetting("Config", "CodecFolder", ini, "");
            bool b;
            // The result is true only when the setting parses as "true"; a missing or malformed
            // value gives false.
            VideoFtp = bool.TryParse(General.GetSetting("Config", "VideoFtp", ini, ""), out b) && b;
            VideoFtpAddress = General.GetSetting("Config", "VideoFtpAddr", ini, "");
            VideoFtpUser = General.GetSetting("Config", "VideoFtpUser", ini, "");
            //the password is saved encrypted, in hex (see ucConfig.btSave_Click)
            string s = General.GetSetting("Config", "VideoFtpPwd", ini, "");
            if (s.Length > 0)
            {
                // Each pair of hex characters becomes one byte, for example "0AFF" gives 0x0A and
                // 0xFF. The integer halving drops an odd trailing character.
                byte[] ba = new byte[s.Length / 2];
                for (int i = 0; i < ba.Length; i++) ba[i] = Convert.ToByte(s.Substring(2 * i, 2), 16);
                s = Protect.DecryptStringFromBytes_Aes(ba, typeof(CultureInfo).ToString(), typeof(File).ToString());
                // This decrypted marker text stands for an empty password and is turned back into
                // "".
                if (s == "<--Empty-->") s = "";
            }
            VideoFtpPwd = s;

            jurnal = new datelog();
            jurnal.filepath = Path.Combine(folder, "datelog.log");
            // CreateFile and GetData both return "" on success and an error text otherwise. That
            // text is thrown so that a broken journal stops Open.
            if (!File.Exists(jurnal.filepath)) s = jurnal.CreateFile();
            else s = jurnal.GetData();
            if (!string.IsNullOrEmpty(s)) throw new Exception("Jurnal: " + s);
            Opened = true;
        }

        public void Close()
        {
            // Close only clears the flag; the journal, key, path and context stay set.
            Opened = false;
        }

        /// <summary>Writes the encrypted header to the file pfile (null = the master file).</summary>
        public void SaveHeader(string pfile)
        {
            // This serializes only the JsonProperty members, so passing another path writes a
            // header-only copy.
            if (pfile == null) pfile = filepath;
            File.WriteAllBytes(pfile, Protect.EncryptStringToBytes_Aes(JsonConvert.SerializeObject(this), key, typeof(File).ToString()));
        }

        /// <summary>The logged-in user becomes the register's user.</summary>
        public void SetUserCasa()
        {
            // Nothing changes and nothing is written when there is no logged-in user or when the
            // user is already the register's user.
            if (ecrcontext.User == null || ecrcontext.User.UserName == UserName) return;
            UserName = ecrcontext.User.UserName;
            if (Opened) SaveHeader(null);
        }

        public DatabaseMaster Clone()
        {
            // The copy is shallow, so the clone shares the journal, the context and the lock
            // objects with this instance. Clearing PropertyChanged keeps the clone's setters from
            // notifying the original's listeners.
            DatabaseMaster m = (DatabaseMaster)MemberwiseClone();
            m.PropertyChanged = null;
            return m;
        }

        /// <summary>
        /// The values are copied through the setters so each raises PropertyChanged. Nothing is
        /// saved to disk, and the journal and key are not touched.
        /// </summary>
        public void Restore(DatabaseMaster original)
        {
            SerieCasa = original.SerieCasa;
            AccessCode = original.AccessCode;
            Autobuz = original.Autobuz;
            NrFisiere = original.NrFisiere;
            UserName = original.UserName;
            DPrintCom = original.DPrintCom;
            DPrintFile = original.DPrintFile;
            GPSCom = original.GPSCom;
            GPSPlecare = original.GPSPlecare;
            CodecFolder = original.CodecFolder;
            VideoFtp = original.VideoFtp;
            VideoFtpAddress = original.VideoFtpAddress;
            VideoFtpUser = original.VideoFtpUser;
            VideoFtpPwd = original.VideoFtpPwd;
            SerieOK = original.SerieOK;
            SerieError = original.SerieError;
            NrRamase = original.NrRamase;
        }

        /// <summary>Checks the serial and access code with the API and uploads the remaining tickets (the server refuses them with a wrong serial).</summary>
        public void CheckCasa()
        {
            HttpApi h = new HttpApi();
            h.AddParameter("serie", SerieCasa);
            h.AddParameter("pwd", AccessCode);
            string s = h.Get(ecrcontext.UriApi, "VerificaCasa");
            // A reply that begins with "eroare" marks the serial as bad, and the reply text
            // becomes SerieError.
            SerieOK = !Eroare(s);
            SerieError = SerieOK ? null : s;
            // Trimite runs here on the calling thread, so this call may wait for a background
            // upload that holds transmisie.
            Trimite();
            OnPropertyChanged("SerieOK");
            OnPropertyChanged("SerieError");
        }

        /// <summary>
        /// Writes the object (BiletCasa, Cursa, RaportZ, CardScris, PozitieGPS) to the journal, then uploads in the
        /// background what is not yet uploaded. Result: "" or the text of the write error.
        /// </summary>
        public string SaveObject(object ob, bool pconfirm, bool pLock)
        {
            string s;
            lock (scriere)
            {
                //a fully uploaded journal (byte0=1) stays as an archive; a new one is started, and the object is written at its end
                if (jurnal.byte0 == 1)
                {
                    // An archive or create error is returned at once, and the object is not
                    // written.
                    s = JurnalNou();
                    if (s != "") return s;
                    // The object is written into a new journal, so its old position is dropped;
                    // the else branch below treats a Position of 0 or more as a rewrite.
                    // Reflection requires a settable Position property; otherwise GetProperty
                    // returns null and the call throws.
                    ob.GetType().GetProperty("Position").SetValue(ob, -1, null);
                }
                else if (ob is BiletCasa && ((BiletCasa)ob).Position >= 0 && jurnal.GetData() == "")
                {
                    //a rewritten ticket keeps its state from the file: if it was uploaded, it is not uploaded again
                    BiletCasa b0 = jurnal.Objects.OfType<BiletCasa>().FirstOrDefault(x => x.Position == ((BiletCasa)ob).Position);
                    if (b0 != null) ((BiletCasa)ob).Byte1 = b0.Byte1;
                }
                // A type not listed here throws ArgumentException with the type's name, and the
                // lock statement releases scriere.
                if (ob is BiletCasa) s = jurnal.SaveBilet((BiletCasa)ob, pconfirm, pLock);
                else if (ob is Cursa) s = jurnal.SaveCursa((Cursa)ob, pLock);
                else if (ob is RaportZ) s = jurnal.SaveRaportZ((RaportZ)ob, pconfirm, pLock);
                else if (ob is CardScris) s = jurnal.SaveCardScris((CardScris)ob, pLock);
                else if (ob is PozitieGPS) s = jurnal.SavePozGPS((PozitieGPS)ob, pLock);
                else throw new ArgumentException(ob.GetType().Name);
            }
            // The upload is started outside the lock and only after a successful write, so the
            // caller never waits on the network.
            if (s == "") Task.Factory.StartNew(Trimite);
            return s;
        }

        /// <summary>
        /// Uploads the confirmed tickets not yet uploaded (Byte1 = 0) and marks them in the journal; NrRamase = how many
        /// remain. When nothing is left to upload and the last ticket is closed by a Z report, the journal is marked uploaded.
        /// </summary>
        private void Trimite()
        {
            // A concurrent call waits here rather than skipping, so the tickets are collected
            // again after the first pass has marked its own.
            lock (transmisie)
            {
                List<BiletCasa> bilete;
                string date;
                lock (scriere)
                {
                    // The method returns early before Open, on an already uploaded journal, or
                    // when the journal cannot be read. In those cases no NrRamase notice is
                    // raised.
                    if (jurnal == null || jurnal.byte0 == 1 || jurnal.GetData() != "") return;
                    // A ticket that has an Error text is never posted. The NrRamase count below
                    // still includes it, because that count checks only Byte1.
                    bilete = jurnal.Objects.OfType<BiletCasa>().Where(x => x.Byte1 == 0 && string.IsNullOrEmpty(x.Error)).ToList();
                    // The rows are built inside the lock because RandVanzare looks up each
                    // ticket's trip in the journal.
                    date = JsonConvert.SerializeObject(bilete.Select(b => RandVanzare(b)).ToList());
                }
                if (bilete.Count > 0)
                {
                    HttpApi h = new HttpApi();
                    h.AddParameter("serie", SerieCasa);
                    h.AddParameter("pwd", AccessCode);
                    // On an "eroare" reply nothing is marked, so the same tickets are posted again
                    // on the next Trimite.
                    if (!Eroare(h.Post(ecrcontext.UriApi, "UploadBilete", date)))
                        foreach (BiletCasa b in bilete) jurnal.ArticolUploaded(b.Position);
                }
                lock (scriere)
                {
                    // The journal is read again, so the count includes the marks just written and
                    // any records that SaveObject added meanwhile.
                    if (jurnal.GetData() != "") return;
                    List<object> obs = jurnal.Objects;
                    NrRamase = obs.OfType<BiletCasa>().Count(x => x.Byte1 == 0);
                    // With NrRamase 0 and objects [ticket, ticket, Z report], z is 2, which is
                    // greater than 1, so the journal is marked uploaded. With [Z report, ticket],
                    // z is 0 and the journal stays open. With no tickets at all the right side is
                    // -1, so any matching Z report is enough.
                    int z = obs.FindLastIndex(o => o is RaportZ && ((RaportZ)o).Byte1 != 0xff);
                    if (NrRamase == 0 && z > obs.FindLastIndex(o => o is BiletCasa)) jurnal.LogUploaded();
                }
            }
            OnPropertyChanged("NrRamase");
        }

        /// <summary>
        /// The anonymous object's property names become the JSON keys of one row in the upload.
        /// </summary>
        private object RandVanzare(BiletCasa b)
        {
            Cursa cu = jurnal.CursaFor(b);
            string ora = null;
            // The ticket's own trip time is used first, for example 7:05 becomes "07:05". The
            // trip's start time is the fallback, and OraPlecCursa is null when neither exists.
            if (b.OraCursa.HasValue) ora = b.OraCursa.Value.ToString("hh\\:mm");
            else if (cu != null) ora = cu.DataStart.ToString("HH\\:mm");
            return new
            {
                IdSofer = b.IdCasier, b.DataOra, TipBilet = (int)b.TipBilet, b.NrZ, b.NrBilet, b.IdTras, b.IdPlec, b.IdSos,
                OraPlecCursa = ora, b.Pret, b.Discount, b.DiscountNume, b.Incasat, b.TVACota, b.TVAValoare, b.IdAbo, b.TipPlata
            };
        }

        /// <summary>Moves the journal to the archive datelog_*.log (the last NrFisiere are kept) and creates a new one.</summary>
        private string JurnalNou()
        {
            // The journal's own lock keeps other journal operations out while the file is moved
            // and recreated.
            lock (jurnal.ExcAccess)
            {
                string dir = Path.GetDirectoryName(jurnal.filepath);
                // The millisecond timestamp gives each archive a unique name, and the names sort
                // in time order.
                File.Move(jurnal.filepath, Path.Combine(dir, "datelog_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".log"));
                string[] arhiva = Directory.GetFiles(dir, "datelog_*.log");
                Array.Sort(arhiva);
                // The oldest archives go first. For example, with NrFisiere 10 and 12 archives,
                // the first two in sorted order are deleted. With NrFisiere 0, every archive is
                // deleted, including the one just moved.
                for (int i = 0; i < arhiva.Length - NrFisiere; i++) File.Delete(arhiva[i]);
                return jurnal.CreateFile();
            }
        }

        private static bool Eroare(string s)
        {
            // A reply counts as an error only when its first six characters are "eroare" in any
            // letter case; shorter replies never count.
            return s.Length >= 6 && string.Compare(s.Substring(0, 6), "eroare", true) == 0;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// This method is public, so callers such as CheckCasa and Trimite can raise notices for
        /// values they set without a setter.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
}
