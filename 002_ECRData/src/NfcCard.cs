/*
 * Drives a PC/SC smart-card reader through winscard.dll to find readers, detect cards, read and
 * write card blocks, and converts between the card's byte buffer and the public card properties.
 * Start runs MainLoop on a background task that polls the reader list and card presence; when a
 * card appears it calls ReadCard, which authenticates each sector with keys from GetKeyFromCIF,
 * gathers the data blocks and hands them to ParseBuffer. Writing goes the other way: WriteBuffer
 * builds a buffer from the properties, or small setters patch ReadBuff in place, and WriteCard
 * sends it block by block through LoadKey, ReadBlock and WriteBlock. hContext, curreader, ReadBuff
 * and the card flags are shared between the polling task and the calling code, and most card I/O
 * takes a lock on lockobj so reads and writes do not interleave. Events report reader-list
 * changes, card state changes, write progress and the end of a write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows;
using ECRData.Abonamente;

namespace ECRData
{
    /// <summary>
    /// One instance holds both the reader session and the decoded contents of the card in the
    /// reader; decoded values stay in the properties after the card leaves until ParseBuffer
    /// overwrites them, apart from those that ClearData resets.
    /// </summary>
    public class NfcCard
    {
        #region API

        public delegate void DeviceListChangedHandler();
        public delegate void CardStateChangedHandler();
        /// <summary>
        /// Receives a ratio from 0 to 1; OnProgressChange computes it as steps done over total
        /// steps and caps it at 1.
        /// </summary>
        public delegate void ProgressChangeHandler(float ratio);

        /// <summary>
        /// Protocol header passed to SCardTransmit for both send and receive; every transmit here
        /// sets cbPciLength to 8, the size of these two ints.
        /// </summary>
        private struct SCARD_IO_REQUEST
        {
            public int dwProtocol;
            public int cbPciLength;
        }

        /// <summary>
        /// Mirrors winscard's reader state record; the ATR is marshalled as a fixed 36-byte array
        /// and cbAtr says how many of those bytes are valid.
        /// </summary>
        private struct SCARD_READERSTATE
        {
            public string szReader;
            public IntPtr pvUserData;
            public int dwCurrentState;
            public int dwEventState;
            public int cbAtr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
            public byte[] rgbAtr;
        }

        [DllImport("winscard.dll")]
        private static extern int SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, ref IntPtr phContext);
        [DllImport("winscard.dll")]
        private static extern int SCardReleaseContext(IntPtr phContext);
        /// <summary>
        /// ANSI entry point; it fills Readers with a list of names separated by zero bytes, and
        /// CheckDevices calls it twice, first with a null buffer to learn the size.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardListReadersA", CharSet = CharSet.Ansi)]
        private static extern int SCardListReaders(IntPtr hContext, IntPtr Groups, byte[] Readers, ref int pcchReaders);
        // Struc pointer:
        [DllImport("winscard.dll", EntryPoint = "SCardGetStatusChangeA", CharSet = CharSet.Ansi)]
        private static extern int SCardGetStatusChange(IntPtr hContext, int TimeOut, ref SCARD_READERSTATE ReaderState, int ReaderCount);
        [DllImport("winscard.dll")]
        private static extern int SCardConnect(IntPtr hContext, string szReaderName, int dwShareMode, int dwPrefProtocol, ref IntPtr phCard, ref int activeProtocol);
        [DllImport("winscard.dll")]
        private static extern int SCardDisconnect(IntPtr hCard, int Disposition);
        // Two structs for sending and receiving buffers of data
        [DllImport("winscard.dll")]
        private static extern int SCardTransmit(IntPtr hCard, ref SCARD_IO_REQUEST pioSendPci, byte[] pbSendBuffer, int cbSendLength, ref SCARD_IO_REQUEST pioRecvPci, byte[] pbRecvBuffer, ref int pcbRecvLength);
        /// <summary>
        /// Input to GetKeyFromCIF for the sector 0 key: ReadCard, FormatCard and WriteCard try this
        /// key first, and WriteCard writes it into trailer block 3.
        /// </summary>
        private const string CIF0 = "00000000";

        private int SCARD_S_SUCCESS = 0;
        private uint SCARD_SCOPE_USER = 0;
        /// <summary>
        /// Bit of dwEventState that MainLoop tests to decide whether a card sits in the reader.
        /// </summary>
        private int SCARD_STATE_PRESENT = 0x00000020;
        private int SCARD_SHARE_SHARED = 2;
        private int SCARD_PROTOCOL_T0 = 1;
        private int SCARD_PROTOCOL_T1 = 2;
        /// <summary>
        /// Disposition used for every SCardDisconnect, so the card is powered down after each read
        /// or write session.
        /// </summary>
        private int SCARD_UNPOWER_CARD = 2;

        /// <summary>
        /// MainLoop runs while this is 0; Stop sets it to 1 and the loop ends only after its
        /// current pass, which includes a status wait per reader and the 200 ms sleep.
        /// </summary>
        private int stopped = 0;

        /// <summary>
        /// Zero means no PC/SC context; MainLoop creates one when it is zero and releases it after
        /// a reader-list error, so the next pass starts with a fresh context.
        /// </summary>
        private IntPtr hContext = IntPtr.Zero;
        /// <summary>
        /// Set by CheckDevices; while it is non-null MainLoop polls no reader for cards.
        /// </summary>
        private string mDeviceListError = null;
        /// <summary>
        /// Last error text published by MainLoop, from context creation, the status call or
        /// ReadCard; CardHasError treats blank text as no error.
        /// </summary>
        private string mCardError = null;
        /// <summary>
        /// True when block 0 opened only with the all-0xFF key, meaning the card has not been
        /// written by WriteCard; ReadCard then stops before reading any data.
        /// </summary>
        private bool mCardNou = false;
        /// <summary>
        /// Serves in the shown code only as a lock object shared by MainLoop, FormatCard, WriteCard
        /// and PortofelEndTran, and exposed through LockObject.
        /// </summary>
        private Abonament lockobj = new Abonament();

        private List<string> mDevices = new List<string>();
        /// <summary>
        /// Presence flag updated only in MainLoop's change branch, so it lags the reader by at most
        /// one pass.
        /// </summary>
        private bool cardprezent = false;
        /// <summary>
        /// Reader that holds the card; ReadCard, WriteCard and FormatCard connect to it, and it is
        /// null while no card is present.
        /// </summary>
        private string curreader = null;
        /// <summary>
        /// Decoded card buffer: ParseBuffer stores the buffer it read, WriteCard stores what it
        /// writes, and the Write* and transaction methods patch it in memory before a partial
        /// WriteCard sends it.
        /// </summary>
        private byte[] ReadBuff = null;
        public event DeviceListChangedHandler DeviceListChanged;
        public event CardStateChangedHandler CardStateChanged;
        public event ProgressChangeHandler ProgressChange;


        public string CardError { get { return mCardError; } }
        public bool CardHasError { get { return !string.IsNullOrWhiteSpace(mCardError); } }
        public bool CardPrezent { get { return cardprezent; } }
        public bool CardNou { get { return mCardNou; } }

        public void Stop()
        {
            stopped = 1;
        }
        /// <summary>
        /// Clears the stop flag and starts MainLoop on a pool task; each call starts another loop
        /// on the same instance.
        /// </summary>
        public void Start()
        {
            stopped = 0;
            System.Threading.Tasks.Task.Factory.StartNew(() => MainLoop());
        }

        public List<string> NfcDevices { get { return mDevices; } }


        private string mCurrDevice;
        /// <summary>
        /// Reader name filter for MainLoop: when set, only the reader with this name
        /// (case-insensitive) is polled; when blank, every listed reader is polled.
        /// </summary>
        public string CurrentReader 
        {
            get { return mCurrDevice; }
            set { 
                // The setter stores the name in the ini file; MainLoop loads the saved value when
                // it starts, replacing any value assigned before Start.
                mCurrDevice = value;
                General.SaveSetting("Config", "NfcReader", mCurrDevice, General.AppsIniFile());
            } 
        }

        /// <summary>
        /// Lets outside code raise DeviceListChanged; MainLoop raises the event directly when
        /// CheckDevices reports a change.
        /// </summary>
        public void OnDevicesChanged()
        {
            if (DeviceListChanged != null)
                DeviceListChanged();
        }


        /// <summary>
        /// StudentNrValidariZi starts at 2 and StudentNrValidariAzi at 0, the same values ClearData
        /// and StudentValidariFromByte use for an empty byte.
        /// </summary>
        public NfcCard()
        {
            alimpp = new List<AlimetarePrePaid>();
            SoldPrePaid = 0M;
            VersiuneIxlevikQuavoto = false;
            UnicodeNume = false;

            LastDateValidate = new DateTime(2000, 1, 1);
            EroareValidare = false;
            ValidarePeZi = true;
            StudentNrValidariAzi = 0;
            StudentNrValidariZi = 2;
        }

        /// <summary>
        /// Copies the decoded identity and counters from another instance; only the first pending
        /// top-up of sc is appended to this instance's list, and NrImagini is set to 0, so the copy
        /// carries no subscriptions for CreateCard or WriteBuffer.
        /// </summary>
        public void CopyFrom(NfcCard sc)
        {
            SoldPrePaid = sc.SoldPrePaid;
            if (sc.alimpp.Count > 0)
            {
                AlimetarePrePaid ap = new AlimetarePrePaid();
                ap.Data = sc.alimpp[0].Data;
                ap.Plata = sc.alimpp[0].Plata;
                ap.Suma = sc.alimpp[0].Suma;
                alimpp.Add(ap);
            }

            VersiuneIxlevikQuavoto = sc.VersiuneIxlevikQuavoto;
            IdCard = sc.IdCard;
            Anulat = sc.Anulat;
            Nume = sc.Nume;
            Prenume = sc.Prenume;
            CarteId = sc.CarteId;
            CNP = sc.CNP;
            DataNasterii = sc.DataNasterii;
            IdTipLeg = sc.IdTipLeg;
            LegText = sc.LegText;
            Student = sc.Student;
            Elev = sc.Elev;
            Angajat = sc.Angajat;
            Special = sc.Special;
            LastDateValidate = sc.LastDateValidate;
            StudentNrValidariZi = sc.StudentNrValidariZi;
            StudentNrValidariAzi = sc.StudentNrValidariAzi;
            StudentLastDay = sc.StudentLastDay;

            NrImagini = 0;
        }
        
        /// <summary>
        /// Polling loop run by Start on a background task: every 200 ms it ensures a context,
        /// refreshes the reader list every fifth pass, checks each allowed reader for a card, reads
        /// a newly inserted card, and reports presence or error changes to the validation window or
        /// through CardStateChanged.
        /// </summary>
        private void MainLoop()
        {
            int res;
            int i;
            // Starts at 5 so the first pass lists the readers at once; afterwards the list is
            // refreshed every fifth pass, roughly once a second given the 200 ms sleep.
            int delay = 5;
            bool cardp;
            string err = null;

            // Reused on every pass with only szReader changed; dwCurrentState stays 0, so each
            // status call reports the reader's present state.
            SCARD_READERSTATE rdrs = new SCARD_READERSTATE();
            // read last reader from config
            mCurrDevice = General.GetSetting("Config", "NfcReader", General.AppsIniFile(), "");
            while (stopped == 0)
            {
                cardp = false;
                // While no card is present the per-card state is reset each pass; while a card
                // stays, err keeps the result of its single ReadCard so the same error is not
                // reported again.
                if (!cardprezent)
                {
                    err = null;
                    mCardNou = false;
                    curreader = null;
                }

                if (hContext == (IntPtr)0)
                {
                    res = SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, ref hContext);
                    // On failure hContext is set back to zero, so the next pass tries to establish
                    // a context again; err blocks the reader-list refresh for this pass.
                    if (res != SCARD_S_SUCCESS)
                    {
                        hContext = IntPtr.Zero;
                        err = "Nu se poate stabili contextul de conectare.";
                    }
                }

                if (err == null && delay >= 5)
                {
                    // check number of readers
                    if (CheckDevices())
                    {
                        if (DeviceListChanged != null)
                            DeviceListChanged();
                    }
                    // A failed reader listing releases the context, so the next pass starts over
                    // with a new context and a new listing.
                    if (mDeviceListError != null)
                    {
                        if (hContext != IntPtr.Zero)
                            SCardReleaseContext(hContext);
                        hContext = IntPtr.Zero;
                    }
                    delay = 0;
                }

                // delay advances only on passes without an error, so a failed context postpones
                // the next reader-list refresh.
                if (err == null)
                    delay++;
              
                if (mDeviceListError == null && hContext != (IntPtr)0)
                {
                    for (i = 0; i < mDevices.Count; i++)
                    {
                        // Skips every reader except the chosen one when CurrentReader is set; the
                        // compare ignores case.
                        if (!string.IsNullOrWhiteSpace(mCurrDevice) && string.Compare(mCurrDevice, mDevices[i], true) != 0)
                            continue;
                        // Holding lockobj keeps the status check and ReadCard from running while
                        // WriteCard or FormatCard talk to the card under the same lock.
                        lock (lockobj)
                        {
                            rdrs.szReader = mDevices[i];
                            res = SCardGetStatusChange(hContext, 3000, ref rdrs, 1);
                            if (res != SCARD_S_SUCCESS)
                            {
                                err = "Eroare citire stare card";
                            }
                            else
                            {
                                if ((rdrs.dwEventState & SCARD_STATE_PRESENT) == SCARD_STATE_PRESENT)
                                {
                                    // Keeps only the valid cbAtr bytes of the ATR; CardTypeName
                                    // inspects them.
                                    cardattr = rdrs.rgbAtr.Take(rdrs.cbAtr).ToArray<byte>();
                                    cardp = true;
                                    curreader = mDevices[i];
                                    // ReadCard runs only on the pass where the card first appears;
                                    // later passes just confirm presence. With several readers
                                    // holding cards, curreader ends as the last one checked.
                                    if (!cardprezent)
                                        err = ReadCard();
                                }
                            }
                        }
                    }
                }

                // Acts only when presence or the error text changes; StringComp treats null and
                // blank as equal, so a null error does not differ from an empty one.
                if (cardprezent != cardp || !StringComp(mCardError, err))
                {
                    cardprezent = cardp;
                    mCardError = err;

                    if (!cardprezent)
                    {
                        curreader = null;
                        // While EroareValidare is set the decoded data is kept after removal, so
                        // ParseBuffer can compare the id of the card presented next against it.
                        if (!EroareValidare)
                            ClearData();
                    }
                    // While the validation window is open it gets the outcome instead of
                    // subscribers: it closes once no validation error remains, or shows the error
                    // text.
                    if (varep == null)
                    {
                        if (CardStateChanged != null)
                            CardStateChanged();
                    }
                    else
                    {
                        if (!EroareValidare)
                            VarepClose();
                        else if (!string.IsNullOrWhiteSpace(err))
                            VarepErr(err);
                    }
                }
                System.Threading.Thread.Sleep(200);
            }

            // Releases the context once Stop has ended the loop.
            if (hContext != (IntPtr)0)
                SCardReleaseContext(hContext);
        }

        #endregion

        /// <summary>
        /// Set when ParseBuffer throws inside ReadCard; ClearData and each ParseBuffer run reset
        /// it.
        /// </summary>
        private bool deter = false;
        public bool ParseError { get { return deter; } }

        #region Verificare Repetare
        /// <summary>
        /// Held as object and cast in the helpers below; null means no validation window is open,
        /// which MainLoop and ReadCard check.
        /// </summary>
        private object varep;
        private object casamw;
        void VarepClose() { ((ValidareRepetare)varep).CloseWin(); }
        void VarepErr(string e) { ((ValidareRepetare)varep).ShowError(e); }
        void CasaOk() { ((CasaMarcatWin)casamw).RepetareValidareOK(IdCard); }
        /// <summary>
        /// Opens the non-modal validation window for the current card; MainLoop and ReadCard report
        /// into it through VarepClose and VarepErr while varep is set, and Varep_Closed clears it.
        /// </summary>
        public void ShowValidareRepetare(Window par)
        {
            ValidareRepetare varep = new ValidareRepetare(); this.varep = varep;
            varep.Owner = par;
            // Exact type comparison, so only a parent whose runtime type is CasaMarcatWin gets the
            // CasaOk callback; a subclass would not.
            if (par != null && par.GetType() == typeof(CasaMarcatWin))
                casamw = (CasaMarcatWin)par;
            else
                casamw = null;
            
            varep.CardPrezent = this.CardPrezent;
            varep.nfcCard = this;
            varep.Closed += new EventHandler(Varep_Closed);
            varep.Show();
        }

        /// <summary>
        /// Ends the validation session: unhooks itself, clears EroareValidare and drops varep, so
        /// MainLoop goes back to raising CardStateChanged.
        /// </summary>
        void Varep_Closed(object sender, EventArgs e)
        {
            // Removing a newly created delegate works because delegates with the same target and
            // method compare equal.
            if (varep != null)
                ((ValidareRepetare)varep).Closed -= new EventHandler(Varep_Closed);
            
            EroareValidare = false;

            // If the card left while the window was open, MainLoop sent that change to the window,
            // so subscribers are told here; any exception they throw is swallowed.
            if (!CardPrezent)
            {
                try
                {
                    if (CardStateChanged != null)
                        CardStateChanged();
                }
                catch (Exception)
                {
                }
            }

            varep = null;
        }

        /// <summary>
        /// Set from outside to enter repeat validation; it changes ParseBuffer into an id
        /// comparison, keeps data after removal and makes ReadCard rewrite the card.
        /// </summary>
        public bool EroareValidare { get; set; }
        #endregion

        #region Proprietati Card 
        public bool IsStudent { get { return cardprezent && Student; } }
        
        #endregion

        /// <summary>
        /// Resets the card state used for writing and validation; Nume, Prenume, CarteId, CNP and
        /// the subscriptions are left as they were, and Text shows them only while a card is
        /// present.
        /// </summary>
        private void ClearData()
        {
            SerialNumber = "";
            IdCard = -1;
            SoldPrePaid = 0;
            Student = false;
            Elev = false;
            Angajat = false;
            Special = false;
            alimpp.Clear();
            Anulat = false;
            deter = false;

            StudentNrValidariAzi = 0;
            StudentNrValidariZi = 2;
        }

        /// <summary>
        /// Does nothing when there are no subscribers or n is not positive; for p = 3 and n = 16 it
        /// reports 0.1875.
        /// </summary>
        private void OnProgressChange(int p, int n)
        {
            if (ProgressChange != null && n > 0)
            {
                float f = (float)p / (float)n;
                if (f > 1.0)
                    f = 1.0f;
                ProgressChange(f);
            }
        }

        #region String to card

        /// <summary>
        /// Case-insensitive equality where null, empty and whitespace-only strings all count as
        /// equal to each other and unequal to any other text.
        /// </summary>
        public static bool StringComp(string s1, string s2)
        {
            if (string.IsNullOrWhiteSpace(s1) && string.IsNullOrWhiteSpace(s2))
                return true;
            else if (string.IsNullOrWhiteSpace(s1) || string.IsNullOrWhiteSpace(s2))
                return false;
            return (string.Compare(s1, s2, true) == 0);
        }

        /// <summary>
        /// Turns null into an empty string so WriteBuffer can join the fields with ';' without null
        /// checks.
        /// </summary>
        public static string StringToCard(string s)
        {
            if (s == null)
                return "";
            return s;
        }

        public static string intToCard(int? v)
        {
            if (!v.HasValue)
                return "";
            return v.Value.ToString();
        }

        /// <summary>
        /// Writes a four-digit year and two-digit month and day with no separators; ParseBuffer and
        /// Abonament cut this back apart at positions 0, 4 and 6.
        /// </summary>
        public static string DateToCard(DateTime d)
        {
            string s = string.Format("{0:0000}{1:00}{2:00}", d.Year, d.Month, d.Day);
            return s;
        }

        public static string DateToCard(DateTime? d)
        {
            if (!d.HasValue)
                return "";
            return DateToCard(d.Value);
        }

        /// <summary>
        /// Formats with the invariant culture and drops a fractional part made only of zeros: 12.00
        /// gives "12", while 12.50 keeps "12.50".
        /// </summary>
        public static string DecimalToCard(decimal v)
        {
            string s = Convert.ToString(v, System.Globalization.NumberFormatInfo.InvariantInfo).Trim();
            int i = s.LastIndexOf(".");
            if (i >= 0)
            {
                string rest = s.Substring(i + 1);
                int x;
                if (int.TryParse(rest, out x))
                {
                    if (x == 0)
                        s = s.Substring(0, i);
                }
            }

            return s;
        }

        public static string DecimalToCard(decimal? v)
        {
            if (!v.HasValue)
                return "";
            return DecimalToCard(v.Value);
        }
        #endregion
        
        #region Proprietati controlul
        public byte[] DataBuffer { get { return ReadBuff; } }
        public string SerialNumber { get; set; }

        /// <summary>
        /// Hex pairs separated by spaces, for example bytes 0x0A and 0xFF give "0A FF"; index + len
        /// must lie within buf.
        /// </summary>
        private string bytesToStr(byte[] buf, int index, int len)
        {
            string s = "";
            for (int i = index; i < index + len; i++)
            {
                if (s.Length > 0)
                    s += " ";
                s += string.Format("{0:X2}", buf[i]);
            }

            return s;
        }

        /// <summary>
        /// Builds a digit string from the first five bytes: b[0] times 4 plus the top two bits of
        /// b[1], then bits 5 to 1 of b[1] as two digits, then a value formed from the low bit of
        /// b[1] and b[2] to b[4], halved and padded to eight digits.
        /// </summary>
        private string CnvSN(byte[] b)
        {
            int x;
            string s = "";

            x = (b[0] * 4) + ((b[1] & 0xC0) >> 6);
            s = x.ToString();

            byte b2 = (byte)(b[1] << 2);
            b2 = (byte)(b2 >> 3);
            s += b2.ToString("00");

            b2 = (byte)(b[1] & 0x01);
            x = b2 * 259 + b[2] * 258 + b[3] * 256 + b[4];
            x = x >> 1;
            s += x.ToString("00000000");

            return s;
        }

        /// <summary>
        /// Reads the card family from the ATR saved by MainLoop: bytes 4 and 5 must be 0x80 0x4F
        /// and bytes 7 to 11 must match cmp, then byte 14 picks the name; other codes come back as
        /// their number and a non-matching ATR as "&lt;Unknown&gt;".
        /// </summary>
        public string CardTypeName
        {
            get
            {
                if (cardattr == null)
                    return null;
                if (cardattr[4] == 0x80 && cardattr[5] == 0x4F)
                {
                    byte[] cmp = new byte[5] { 0xA0, 0, 0, 3, 6 };
                    if (cmp.SequenceEqual(cardattr.Skip(7).Take(5).ToArray()))
                    {
                        byte[] b = new byte[2];
                        Array.Copy(cardattr, 13, b, 0, 2);

                        switch (b[1])
                        {
                            case 0: return "Unknown";
                            case 1: return "Mifare Standard 1K";
                            case 2: return "Mifare Standard 4K";
                            case 3: return "Mifare Ultralight";
                            default: return b[1].ToString();
                        }
                    }
                }

                return "<Unknown>";
            }
        }

        private byte[] cardattr = null;
        #endregion

        #region Citire Card
        /// <summary>
        /// Reads and decodes the card in curreader, returning null on success or an error text;
        /// MainLoop calls it under lockobj. Sector 0 is opened with the CIF0 key or, for a new
        /// card, the all-0xFF key; blocks 1 and 2 supply the owner's CIF, whose key then opens the
        /// data blocks read into ParseBuffer.
        /// </summary>
        public string ReadCard()
        {
            IntPtr hcard = IntPtr.Zero;
            int pProt = 0;
            // Shared mode with either T=0 or T=1; the negotiated protocol comes back in pProt and
            // goes into every transmit header.
            int res = SCardConnect(hContext, curreader, SCARD_SHARE_SHARED, SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1, ref hcard, ref pProt);
            if (res != SCARD_S_SUCCESS)
                return "Eroare conectare card";

            DateTime dt = DateTime.Now;
            try
            {
                // Returns inside the try still pass through finally, so the card is disconnected
                // on every path after a successful connect.
                if (string.IsNullOrWhiteSpace(mCIF))
                    return "Eroare initializare: lipseste CF propriu.";
                string err;
                int i;
                
                byte[] bKey = GetKeyFromCIF(CIF0);

                byte[] buf;
                err = LoadKey(hcard, bKey, 0, pProt);
                if (err != null)
                    return err;
                buf = ReadBlock(hcard, pProt, 0, true, ref err);
                
                // citire nr serial
                string sn;
                // Block 0 did not open with the CIF0 key, so the all-0xFF key is tried; if that
                // works the card counts as new.
                if (err != null)
                {
                    // incarc cheia si citesc din nou

                    byte[] k = new byte[] { 255, 255, 255, 255, 255, 255 };
                    err = LoadKey(hcard, k, 0, pProt);
                    if (err != null)
                        return err;

                    buf = ReadBlock(hcard, pProt, 0, true, ref err);
                    if (err != null)
                        return err;
                    mCardNou = true;
                }
                else
                    mCardNou = false;

                sn = bytesToStr(buf, 0, 10);
                SerialNumber = "";

                // A new card stops here with null, so MainLoop reports a card without error and
                // the properties stay as ClearData left them.
                if (mCardNou)
                {
                    return null;
                }

                // citire firma
                buf = ReadBlock(hcard, pProt, 1, false, ref err);
                if (err != null)
                    return err;
                // The text in block 1 ends at the first zero byte; WriteCard zeroes trailing
                // padding so it is not read back.
                for (i = 0; i < buf.Length; i++)
                    if (buf[i] == 0)
                        break;
                string firma = System.Text.UTF8Encoding.UTF8.GetString(buf, 0, i);
                buf = ReadBlock(hcard, pProt, 2, false, ref err);
                if (err != null)
                    return err;
                for (i = 0; i < buf.Length; i++)
                    if (buf[i] == 0)
                        break;
                firma += System.Text.UTF8Encoding.UTF8.GetString(buf, 0, i);
                // Blocks 1 and 2 together hold "name;CIF". A CIF that differs from mCIF rejects
                // the card and shows the stored name; a matching one yields the key for the data
                // sectors.
                i = firma.IndexOf(";");
                if (i >= 0)
                {
                    string cl = firma.Substring(0, i);
                    firma = firma.Substring(i + 1);
                    if (!StringComp(firma, mCIF))
                        return "Card invalid (" + cl + ")";
                    bKey = GetKeyFromCIF(firma);
                }
                else
                {
                    // Without a ';' the data sectors are opened with the all-0xFF key.
                    bKey = new byte[6];
                    for (i = 0; i < bKey.Length; i++)
                        bKey[i] = 0xFF;
                }
                  
                err = LoadKey(hcard, bKey, 0, pProt);
                if (err != null)
                    return err;

                byte[] ab = null;
                int dataLen = 1;
                int nr = 0;
                
                // Walks data blocks 4 to 63 and skips every fourth block (7, 11, ... 63), which
                // holds keys; the first block of each sector authenticates.
                for (i = 4; i <= 63; i++)
                {
                    if (((i+1) % 4) == 0)
                        continue;
                    buf = ReadBlock(hcard, pProt, i, (i % 4) == 0, ref err);
                    if (err != null)
                        return err;
                    
                    if (i == 4)
                    {
                        // The first two bytes of block 4 give the buffer length, low byte first:
                        // bytes C8 00 mean 200, so 13 blocks are read and the last copy takes 8
                        // bytes.
                        dataLen = buf[1] * 256 + buf[0];
                        ab = new byte[dataLen];
                    }

                    Array.Copy(buf, 0, ab, nr, dataLen - nr >= 16 ? 16 : dataLen - nr);
                    nr += 16;
                    if (nr >= dataLen)
                        break;
                }

                try
                {
                    bool ok = ParseBuffer(ab);
                    double n = (DateTime.Now - dt).TotalMilliseconds;
                    // In repeat validation ParseBuffer only compares ids and returns before
                    // replacing ReadBuff, so ReadBuff still holds the previously read buffer; a
                    // match writes that buffer back to the card.
                    if (EroareValidare)
                    {
                        if (ok)
                        {
                            // pLock is false because this runs inside MainLoop's lock on lockobj;
                            // exbuff being ReadBuff makes WriteCard write sector 0 and the data
                            // blocks but no trailers.
                            err = WriteCard(true, 0, 0, ReadBuff, false);
                            if (varep != null)
                            {
                                if (string.IsNullOrWhiteSpace(err))
                                {
                                    EroareValidare = false;
                                    if (casamw != null)
                                        CasaOk();
                                }
                                else
                                    VarepErr(err);
                            }
                        }
                        else
                            VarepErr("Alt card fata de cel validat anterior");
                    }
                }
                catch (Exception ex)
                {
                    // A parse exception marks ParseError and its message becomes the card error
                    // MainLoop publishes.
                    deter = true;
                    return ex.Message;
                }

                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            finally
            {
                if (hcard != (IntPtr)0)
                    res = SCardDisconnect(hcard, SCARD_UNPOWER_CARD);
            }
        }
        #endregion
        
        #region Format Card
        /// <summary>
        /// Resets the card in curreader to a blank state under lockobj: clears the pending wallet
        /// data, puts the all-0xFF key into every trailer, zeroes blocks 1, 2, 4, 5 and 6, then
        /// marks the card new. WriteFinished reports the outcome from finally.
        /// </summary>
        public void FormatCard()
        {
            string err = null;

            lock (lockobj)
            {
                IntPtr hcard = IntPtr.Zero;
                int pProt = 0;
                int res;
                try
                {
                    try
                    {

                        // Clears the in-memory wallet balance and pending top-ups.
                        if (SoldPrePaid != 0 || alimpp.Count > 0)
                        {
                            SoldPrePaid = 0M;
                            alimpp.Clear();
                        }

                        res = SCardConnect(hContext, curreader, SCARD_SHARE_SHARED, SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1, ref hcard, ref pProt);
                        if (res != SCARD_S_SUCCESS)
                        {
                            err = "Eroare conectare card";
                            return;
                        }

                        // One step for sector 0 plus one for each of the 15 trailers from block 7
                        // to 63.
                        int maxsteps = 16;
                        int steps = 0;
                        int i;
                        string s = null;
                        byte[] bKey;
                        byte[] sector1 = {
                                        0xFF, 0x07, 0x80, 0x69
                                    };
                        byte[] fkey = {
                                        0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF
                                    };

                        bKey = GetKeyFromCIF(CIF0);
                        err = LoadKey(hcard, bKey, 0, pProt);
                        if (err != null)
                            return;

                        // Trailer contents: six 0xFF key bytes, the four sector1 bytes, then six
                        // 0xFF bytes.
                        byte[] b = new byte[16];
                        Array.Copy(fkey, 0, b, 0, 6);
                        Array.Copy(sector1, 0, b, 6, 4);
                        Array.Copy(fkey, 0, b, 10, 6);
                        // The trailer write works only if the CIF0 key opens sector 0; otherwise
                        // the all-0xFF key is loaded and block 1 is read to authenticate sector 0
                        // with it, and its content is discarded.
                        if (!WriteBlock(hcard, pProt, 3, true, b, ref err))
                        {
                            err = LoadKey(hcard, fkey, 0, pProt);
                            if (err != null)
                                return;
                            b = ReadBlock(hcard, pProt, 1, true, ref err);
                            if (err != null)
                                return;
                        }
                        else
                        {
                            bKey = GetKeyFromCIF(mCIF);
                            err = LoadKey(hcard, bKey, 0, pProt);
                            if (err != null)
                                return;
                        }
                        steps++;
                        OnProgressChange(steps, maxsteps);

                        s = null;
                        // Opens sector 1 with the key now loaded; if that fails, the CIF stored in
                        // blocks 1 and 2 gives the key, and the block is authenticated again with
                        // it.
                        b = ReadBlock(hcard, pProt, 4, true, ref err);
                        if (err != null)
                        {
                            b = ReadBlock(hcard, pProt, 1, true, ref err);
                            if (err != null)
                                return;
                            for (i = 0; i < b.Length; i++)
                                if (b[i] == 0)
                                    break;
                            s = System.Text.UTF8Encoding.UTF8.GetString(b, 0, i);
                            b = ReadBlock(hcard, pProt, 2, false, ref err);
                            if (err != null)
                                return;
                            for (i = 0; i < b.Length; i++)
                                if (b[i] == 0)
                                    break;
                            s += System.Text.UTF8Encoding.UTF8.GetString(b, 0, i);
                            i = s.IndexOf(";");
                            if (i >= 0)
                            {
                                string cl = s.Substring(0, i);
                                s = s.Substring(i + 1);
                                bKey = GetKeyFromCIF(s);
                                err = LoadKey(hcard, bKey, 0, pProt);
                                if (err != null)
                                    return;
                                b = ReadBlock(hcard, pProt, 4, true, ref err);
                                if (err != null)
                                    return;
                            }
                        }

                        b = new byte[16];
                        Array.Copy(fkey, 0, b, 0, 6);
                        Array.Copy(sector1, 0, b, 6, 4);
                        Array.Copy(fkey, 0, b, 10, 6);

                        // Each trailer write authenticates its sector with the loaded key before
                        // putting the all-0xFF key in place.
                        for (i = 7; i <= 63; i += 4)
                        {
                            if (!WriteBlock(hcard, pProt, i, true, b, ref err))
                                return;

                            steps++;
                            OnProgressChange(steps, maxsteps);
                        }
                        // All trailers now use the all-0xFF key, so it is loaded to clear blocks
                        // 1, 2, 4, 5 and 6; authentication happens only on blocks 1 and 4, the
                        // first written block of sectors 0 and 1.
                        err = LoadKey(hcard, fkey, 0, pProt);
                        if (err == null)
                        {
                            for (i = 0; i < 16; i++)
                                b[i] = 0;

                            int[] bIndexs = { 1, 2, 4, 5, 6 };
                            for (int j = 0; j < bIndexs.Length; j++)
                            {
                                if (!WriteBlock(hcard, pProt, bIndexs[j], (j == 0 || bIndexs[j] == 4), b, ref err))
                                    return;
                            }
                        }

                        // CardStateChanged is raised only when the card was not already marked
                        // new.
                        bool ncardbefore = mCardNou;
                        ClearData();

                        if (!ncardbefore)
                        {
                            mCardNou = true;
                            if (CardStateChanged != null)
                                CardStateChanged();
                        }
                    }
                    catch (Exception ex)
                    {
                        err = ex.Message;
                    }

                }
                finally
                {
                    if (hcard != (IntPtr)0)
                        res = SCardDisconnect(hcard, SCARD_UNPOWER_CARD);
                    // Raised on every path, including early returns, with null on success or the
                    // error text.
                    if (WriteFinished != null)
                        WriteFinished(err);
                }
            }
        }
        #endregion
        
        #region Properties
        /// <summary>
        /// Callers lock this same object to keep their own card work apart from MainLoop and the
        /// write methods.
        /// </summary>
        public ECRData.Abonamente.Abonament LockObject { get { return lockobj; } }

        /// <summary>
        /// Receives null after a successful write or the error text after a failed one.
        /// </summary>
        public delegate void WriteFinishedHandler(string err);

        public event WriteFinishedHandler WriteFinished;

        /// <summary>
        /// Writes the buffer to the card in curreader and returns null or an error text. pFull
        /// rewrites sector 0 with name and CIF and every data block; otherwise only the first 64
        /// buffer bytes and the blocks overlapping index1..index2 are written. WriteFinished and
        /// the progress events fire in both modes.
        /// </summary>
        public string WriteCard(bool pFull = true, int index1 = 0, int index2 = 0, byte[] exbuff = null, bool pLock = true)
        {
            string err = null;
            object lo;
            // With pLock false the lock is on a new object and excludes nothing; ReadCard and
            // PortofelEndTran pass false while already holding lockobj.
            if (pLock)
                lo = lockobj;
            else
                lo = new object();
            lock (lo)
            {
                IntPtr hcard = IntPtr.Zero;
                int pProt = 0;
                int res;
                try
                {
                    if (string.IsNullOrWhiteSpace(mCIF))
                    {
                        err = "Eroare initializare: lipseste CF propriu.";
                        return err;
                    }
                    res = SCardConnect(hContext, curreader, SCARD_SHARE_SHARED, SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1, ref hcard, ref pProt);
                    if (res != SCARD_S_SUCCESS)
                    {
                        err = "Eroare conectare card";
                        return err;
                    }

                    byte[] buf;
                    string s;
                    int i, j;
                    byte[] wrb;

                    // Source buffer: ReadBuff itself when passed in, a fresh WriteBuffer result or
                    // the given buffer for a full write, and ReadBuff or the given buffer
                    // otherwise; every non-ReadBuff source is copied into ReadBuff first.
                    if (exbuff != null && exbuff == ReadBuff)
                        wrb = ReadBuff;
                    else if (pFull)
                    {
                        if (exbuff == null)
                            wrb = WriteBuffer();
                        else
                            wrb = exbuff;

                        ReadBuff = new byte[wrb.Length];
                        Array.Copy(wrb, ReadBuff, wrb.Length);
                    }
                    else
                    {
                        if (exbuff == null)
                            wrb = ReadBuff;
                        else
                        {
                            wrb = exbuff;
                            ReadBuff = new byte[wrb.Length];
                            Array.Copy(wrb, ReadBuff, wrb.Length);
                        }
                    }
                   
                    // Steps: one per 16 data bytes plus 15 trailers plus three for sector 0 and
                    // the key load; a 200-byte buffer gives 30, and a partial write subtracts 17,
                    // giving 13.
                    int maxSteps = (wrb.Length / 16) + 15 + 3;
                    int steps = 0;

                    byte[] bKey = GetKeyFromCIF(CIF0);
                    byte[] sector1 = {
                                        0xFF, 0x07, 0x80, 0x69
                                    };
                    byte[] fkey = {
                                        0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF
                                    };

                    if (pFull)
                    {
                        err = LoadKey(hcard, bKey, 0, pProt);
                        if (err != null)
                        {
                            return err;
                        }
                        // Tests whether the CIF0 key opens sector 0; if not, the all-0xFF key is
                        // loaded and the authenticating write of block 1 below uses it.
                        buf = ReadBlock(hcard, pProt, 0, true, ref err);
                        if (err != null)
                        {
                            err = LoadKey(hcard, fkey, 0, pProt);
                            if (err != null)
                                return err;
                        }

                        steps++;
                        OnProgressChange(steps, maxSteps);

                        string s1;
                        if (string.IsNullOrWhiteSpace(this.Firma))
                            s1 = "";
                        else
                            s1 = this.Firma.Trim();

                        // Blocks 1 and 2 hold 16 bytes each, counted in UTF-8 (a letter such as "ș"
                        // takes two), and block 1 ends on a whole letter: the name is shortened
                        // until both parts fit.
                        s1 = s1.Replace(";", "");
                        // Example: a 20-letter name with CIF "12345678" makes a 29-byte t; k stops
                        // at 16, the 13 bytes left fit block 2, so no letter is dropped. A long
                        // name loses one last letter per round until the rest fits.
                        string s2;
                        int k;
                        while (true)
                        {
                            string t = s1 + ";" + mCIF;
                            k = t.Length;
                            while (UTF8Encoding.UTF8.GetByteCount(t.Substring(0, k)) > 16)
                                k--;
                            s2 = t.Substring(k);
                            if (UTF8Encoding.UTF8.GetByteCount(s2) <= 16)
                            {
                                s1 = t.Substring(0, k);
                                break;
                            }
                            s1 = s1.Substring(0, s1.Length - 1);
                        }
                        // When the whole text fits in block 1, it is padded to 16 with spaces,
                        // which the loop below turns into zeros.
                        if (s2.Length == 0)
                            s1 += new string(' ', 16 - s1.Length);
                        
                        buf = UTF8Encoding.UTF8.GetBytes(s1);
                        // Trailing spaces and control bytes become 0, so ReadCard's stop at the
                        // first zero byte drops the padding.
                        for (i = buf.Length - 1; i >= 0; i--)
                        {
                            if (buf[i] <= 32)
                                buf[i] = 0;
                            else
                                break;
                        }
                        if (!WriteBlock(hcard, pProt, 1, true, buf, ref err))
                            return err;

                        if (s2.Length < 16)
                            s2 += new string(' ', 16 - s2.Length);
                        buf = UTF8Encoding.UTF8.GetBytes(s2);
                        for (i = buf.Length - 1; i >= 0; i--)
                        {
                            if (buf[i] <= 32)
                                buf[i] = 0;
                            else
                                break;
                        }
                        // Block 2 is in the same sector as block 1, so the authentication done for
                        // block 1 still holds.
                        if (!WriteBlock(hcard, pProt, 2, false, buf, ref err))
                            return err;

                        steps++;
                        OnProgressChange(steps, maxSteps);
                        buf = new byte[16];
                        Array.Copy(bKey, 0, buf, 0, 6);
                        Array.Copy(sector1, 0, buf, 6, 4);
                        Array.Copy(fkey, 0, buf, 10, 6);
                        // Trailer 3 gets the CIF0 key, the sector1 bytes and six 0xFF bytes, so
                        // the next read of sector 0 opens with the CIF0 key.
                        if (!WriteBlock(hcard, pProt, 3, false, buf, ref err))
                            return err;
                    }
                    else
                        maxSteps -= 17;


                    // Data sectors are tried with the owner's key from mCIF; if block 4 does not
                    // open with it, the all-0xFF key is loaded for the writes.
                    bKey = GetKeyFromCIF(mCIF);
                    err = LoadKey(hcard, bKey, 0, pProt);
                    if (err != null)
                        return err;
                    buf = ReadBlock(hcard, pProt, 4, true, ref err);
                    if (err != null)
                    {
                        err = LoadKey(hcard, fkey, 0, pProt);
                        if (err != null)
                            return err;
                    }

                    steps++;
                    OnProgressChange(steps, maxSteps);
                    int index;
                    int bcLast = 0;
                    bool wrt;
                    bool force;
                    // i walks card blocks and j buffer bytes; trailer blocks are skipped and the
                    // last chunk may be shorter than 16 bytes, which WriteBlock pads with zeros.
                    for (i = 4, j=0; j < wrb.Length; i++)
                    {
                        if (((i+1) % 4) == 0)
                            continue;
                        if (wrb.Length - j >= 16)
                        {
                            if (buf == null || buf.Length != 16)
                                buf = new byte[16];
                        }
                        else
                            buf = new byte[wrb.Length - j];

                        wrt = true;
                        force = false;
                        if (!pFull)
                        {
                            // In a partial write, blocks holding the first 64 bytes are always
                            // written, plus blocks overlapping index1..index2 when both are
                            // positive. force authenticates when the sector's first block was
                            // skipped: with bcLast = 4, block 9 gives 9 - 4 = 5 > 2.
                            if ((j < 64) ||  (index1 > 0 && index2 > 0 && index1 < (j+buf.Length) && j <= index2))
                            {
                                wrt = true;
                                if ((i - bcLast) > 2)
                                    force = true;
                            }
                            else 
                                wrt = false;
                        }

                        if (wrt)
                        {
                            Array.Copy(wrb, j, buf, 0, buf.Length);
                            // Authenticates at the first block of a sector, or when force says the
                            // sector's first block was not written.
                            if (!WriteBlock(hcard, pProt, i, (i) % 4 == 0 | force, buf, ref err))
                                return err;

                            if ((i) % 4 == 0)
                                bcLast = i;
                        }

                        j += buf.Length;

                        steps++;
                        OnProgressChange(steps, maxSteps);
                    }

                    // Only a full write built from WriteBuffer rewrites the data trailers, giving
                    // them the owner's key.
                    if (pFull && exbuff == null)
                    {
                        buf = new byte[16];
                        Array.Copy(bKey, 0, buf, 0, 6);
                        Array.Copy(sector1, 0, buf, 6, 4);
                        Array.Copy(fkey, 0, buf, 10, 6);
                        for (i = 7; i <= 63; i += 4)
                        {
                            if (!WriteBlock(hcard, pProt, i, true, buf, ref err))
                                return err;

                            // Keeps the loop one step short of maxSteps; the final call below
                            // reports completion.
                            if (steps < maxSteps - 1)
                            {
                                steps++;
                                OnProgressChange(steps, maxSteps);
                            }
                        }
                    }

                    OnProgressChange(maxSteps, maxSteps);

                    // A successful write means the card is no longer blank, so subscribers are
                    // told once.
                    if (mCardNou)
                    {
                        mCardNou = false;
                        if (CardStateChanged != null)
                            CardStateChanged();
                    }

                    return null;
                }
                catch (Exception ex)
                {
                    err = ex.Message;
                    return err;
                }
                finally
                {
                    if (hcard != (IntPtr)0)
                        res = SCardDisconnect(hcard, SCARD_UNPOWER_CARD);
                    if (WriteFinished != null)
                        WriteFinished(err);
                }
            }
        }

        #endregion

        #region Read Write Functions
        /// <summary>
        /// Loads a 6-byte key into reader key slot pKeyNum with the PC/SC load-key command (FF 82);
        /// every caller uses slot 0, the slot the authenticate commands in ReadBlock and WriteBlock
        /// name. Success needs exactly the two status bytes 90 00.
        /// </summary>
        private string LoadKey(IntPtr hcard, byte[] pKey, byte pKeyNum, int pProt)
        {
            SCARD_IO_REQUEST ioPci;
            byte[] cmd;
            byte[] arr;
            int n;

            ioPci.dwProtocol = pProt;
            ioPci.cbPciLength = 8;
            cmd = new byte[] { 0xFF, 0x82, 0x00, pKeyNum, 0x06, pKey[0], pKey[1], pKey[2], pKey[3], pKey[4], pKey[5] };
            arr = new byte[100];
            n = arr.Length;
            arr[0] = 0x00; // SW1
            arr[1] = 0x00; // SW2
            int res = SCardTransmit(hcard, ref ioPci, cmd, cmd.Length, ref ioPci, arr, ref n);
            if (res != SCARD_S_SUCCESS || n != 2)    // lung rasp doar SW1 si SW2
                return "Eroare incarcare Key A";
            if (arr[0] != 0x90 || arr[1] != 0x00)
                return "Eroare incarcare Key A";

            return null;
        }

        /// <summary>
        /// Reads one 16-byte block, optionally authenticating first with key A from slot 0; on
        /// failure it returns null and leaves the message in serr, which it always resets on entry.
        /// </summary>
        private byte[] ReadBlock(IntPtr hcard, int pProt, int iBlock, bool pAuth, ref string serr)
        {
            SCARD_IO_REQUEST ioPci;
            int res;

            byte[] cmd = new byte[10];
            byte[] arr;
            int n;

            arr = new byte[100];
            n = arr.Length;
            serr = null;
            if (pAuth)
            {
                ioPci.dwProtocol = pProt;
                ioPci.cbPciLength = 8;
                cmd[0] = 0xFF;
                cmd[1] = 0x86;
                cmd[2] = 0x00;
                cmd[3] = 0x00;
                cmd[4] = 0x05;
                cmd[5] = 0x01;
                cmd[6] = 0x00;
                cmd[7] = (byte)iBlock;
                cmd[8] = 0x60; 
                cmd[9] = 0x00; 

                // Authentication must answer exactly 90 00; any other outcome returns null before
                // the read is attempted.
                res = SCardTransmit(hcard, ref ioPci, cmd, cmd.Length, ref ioPci, arr, ref n);
                if (res != SCARD_S_SUCCESS || n != 2)    // lung rasp doar SW1 si SW2
                    serr = "Eroare autentificare block " + iBlock;
                if (arr[0] != 0x90 || arr[1] != 0x00)
                    serr = "Eroare autentificare block " + iBlock;
                if (serr != null)
                    return null;
            }

            ioPci.dwProtocol = pProt;
            ioPci.cbPciLength = 8;
            // READ
            cmd[0] = 0xFF;
            cmd[1] = 0xB0;
            cmd[2] = 0x00;
            cmd[3] = (byte)iBlock;
            cmd[4] = 0x10;

            n = arr.Length;
            // Clears the response area so status bytes from the authentication cannot be mistaken
            // for the read's.
            for (int i = 0; i <= 17; i++)
                arr[i] = 0;
            res = SCardTransmit(hcard, ref ioPci, cmd, 5, ref ioPci, arr, ref n);
            // A good read returns 18 bytes: 16 data bytes then status 90 00.
            if (res != SCARD_S_SUCCESS || n != 18)
                serr = "Eroare citire block " + iBlock;
            else if (arr[16] != 0x90 || arr[17] != 0x00)
                serr = "Eroare citire block " + iBlock;

            byte[] buf = null;
            if (serr == null)
            {
                buf = new byte[16];
                for (int i = 0; i < buf.Length; i++)
                    buf[i] = arr[i];
            }
            return buf;
        }

        /// <summary>
        /// Writes one block with the update command FF D6, optionally authenticating first like
        /// ReadBlock; data shorter than 16 bytes is padded with zeros and longer data is cut at 16.
        /// </summary>
        private bool WriteBlock(IntPtr hcard, int pProt, int iBlock, bool pAuth, byte[] buf, ref string serr)
        {
            SCARD_IO_REQUEST ioPci;
            int res;

            byte[] cmd = new byte[21];
            byte[] arr = new byte[100];
            int n = arr.Length;
            serr = null;
            if (pAuth)
            {
                ioPci.dwProtocol = pProt;
                ioPci.cbPciLength = 8;
                cmd[0] = 0xFF;
                cmd[1] = 0x86;
                cmd[2] = 0x00;
                cmd[3] = 0x00;
                cmd[4] = 0x05;
                cmd[5] = 0x01;
                cmd[6] = 0x00;
                cmd[7] = (byte)iBlock;
                cmd[8] = 0x60;              // key A of relevant sector 
                cmd[9] = 0x00;

                arr[0] = 0x00; // SW1;
                arr[1] = 0x00; // SW2;

                res = SCardTransmit(hcard, ref ioPci, cmd, 10, ref ioPci, arr, ref n);
                if (res != SCARD_S_SUCCESS || n != 2)    // lung rasp doar SW1 si SW2
                    serr = "Eroare la scriere autentificare block " + iBlock;
                if (arr[0] != 0x90 || arr[1] != 0x00)
                    serr = "Eroare la scriere autentificare block " + iBlock;
                if (serr != null)
                    return false;
            }

            ioPci.dwProtocol = pProt;
            ioPci.cbPciLength = 8;
            // WRITE
            cmd[0] = 0xFF;
            cmd[1] = 0xD6;
            cmd[2] = 0x00;
            cmd[3] = (byte)iBlock;
            cmd[4] = 0x10;

            int z;
            // cmd still holds the authentication bytes in positions 5 to 9, so the data area is
            // cleared before the new data goes in.
            for (z = 5; z < cmd.Length; z++)
                cmd[z] = 0x00;

            z = Math.Min(16, buf.Length);
            Array.Copy(buf, 0, cmd, 5, z);
            arr[0] = 0x00; // SW1
            arr[1] = 0x00; // SW2
            res = SCardTransmit(hcard, ref ioPci, cmd, 21, ref ioPci, arr, ref n);
            if (res != SCARD_S_SUCCESS || n != 2)    // lung rasp doar SW1 si SW2
                serr = "Eroare scriere block " + iBlock;
            if (arr[0] != 0x90 || arr[1] != 0x00)
                serr = "Eroare scriere block " + iBlock;
            if (serr != null)
                return false;

            return true;
        }
        #endregion
        
        #region Convert to card

        /// <summary>
        /// Summary for display: "Card nou" for a blank card, null while an error is set, otherwise
        /// the name cut to 20 characters plus "..", an annulled mark, and the subscription whose
        /// period includes today, or the second when both exist and the first does not.
        /// </summary>
        public string Text
        {
            get
            {
                if (mCardNou)
                    return "Card nou" + (string.IsNullOrWhiteSpace(SerialNumber) ? "" : " (" + SerialNumber + ")");
                else if (!string.IsNullOrWhiteSpace(mCardError))
                    return null;
                else if (cardprezent)
                {
                    string s = Nume + " " + Prenume;
                    if (s.Length > 20)
                        s = s.Substring(0, 20) + "..";
                    if (Anulat)
                        s += " (ANULAT)";
                    if (Abonament1 != null && Abonament2 == null)
                        s += ": " + Abonament1.Text;
                    else if (Abonament1 != null && Abonament2 != null)
                    {
                        if (DateTime.Today >= Abonament1.DeLa && DateTime.Today <= Abonament1.PanaLa)
                            s += ": " + Abonament1.Text;
                        else
                            s += ": " + Abonament2.Text;
                    }

                    return s;
                }
                return "";
            }
        }

        private string mCIF;
        public string Firma { get; set; }
        /// <summary>
        /// Keeps only the digits of the value, so "RO 123-45" becomes "12345"; null or blank input
        /// gives null, while text without digits gives an empty string. ReadCard and WriteCard
        /// refuse to run while it is blank.
        /// </summary>
        public string CIF { get { return mCIF; } set { mCIF = value; 
            if (!string.IsNullOrWhiteSpace(mCIF)) 
            {
                char[] c = mCIF.ToCharArray();
                for (int i = 0; i < c.Length; i++)
                    if (!char.IsDigit(c[i])) c[i] = ' ';
                mCIF = new string(c);
                mCIF = mCIF.Replace(" ", "");
            }
            else
                mCIF = null;
        } }

        public int IdCard { get; set; }
        public bool Anulat { get; set; }
        public decimal SoldPrePaid { get; set; }
        public string Nume { get; set; }
        public string Prenume { get; set; }
        public string CarteId { get; set; }
        public string CNP { get; set; }
        public DateTime? DataNasterii { get; set; }
        public int? IdTipLeg { get; set; }
        public string LegText { get; set; }
        public bool Student { get; set; }
        public bool Elev { get; set; }
        public bool Angajat { get; set; }
        public bool Special { get; set; }

        /// <summary>
        /// Buffer offset of the subscription-count byte, set by ParseBuffer; LenImage1, IndexImage1
        /// and IndexImage2 derive from it.
        /// </summary>
        private int IndexImgCount { get; set; }
        public byte NrImagini { get; set; }
        public Abonament Abonament1 { get; set; }
        public Abonament Abonament2 { get; set; }
        private List<AlimetarePrePaid> alimpp;
        public List<AlimetarePrePaid> AlimetariPrePaidInAsteptare { get { return alimpp; } }

        /// <summary>
        /// Builds a Card object from the decoded data with a single child Card2 for this card id
        /// and attaches Abonament1 and Abonament2 according to NrImagini; every object is marked
        /// Unchanged and the new Card has Id -1.
        /// </summary>
        public Card CreateCard()
        {
            Card crd = new Card();
            crd.DinCardNfc = true;
            crd.Id = -1;
            crd.Nume = Nume;
            crd.Prenume = Prenume;
            crd.CI = CarteId;
            crd.CNP = CNP;
            crd.DataNasterii = DataNasterii;
            crd.IdTipLeg = IdTipLeg;

            Card2 c = new Card2(crd);
            crd.Carduri.Add(c);
            c.State = ObjectState.Unchanged;
            c.Id = this.IdCard;
            c.Anulat = this.Anulat;
            c.Student = Student;
            c.Elev = Elev;
            c.Angajat = Angajat;
            c.Special = Special;

            if (NrImagini > 0)
            {
                crd.Abonamente.Add(Abonament1);
                Abonament1.IdCard = -1;
                Abonament1.IdCard2 = IdCard;
                Abonament1.State = ObjectState.Unchanged;
            }
            if (NrImagini == 2)
            {
                crd.Abonamente.Add(Abonament2);
                Abonament2.IdCard = -1;
                Abonament2.IdCard2 = IdCard;
                Abonament2.State = ObjectState.Unchanged;
            }

            crd.State = ObjectState.Unchanged;
            return crd;

        }
        #endregion

        #region Lucru cu Buffer
        public bool VersiuneIxlevikQuavoto { get; set; }
        public bool UnicodeNume { get; set; }
        public bool ValidarePeZi { get; set; }

        public DateTime LastDateValidate { get; set; }

        public byte StudentNrValidariZi { get; set; }
        public byte StudentNrValidariAzi { get; set; }
        public DateTime StudentLastDay { get; set; }
        /// <summary>
        /// Packs the per-day limit in the high four bits and today's count in the low four: 2 and 1
        /// give 0x21. Values above 15 spill into the neighbouring field.
        /// </summary>
        private byte StudentValidariToByte()
        {
            byte b = (byte)((StudentNrValidariZi << 4) + StudentNrValidariAzi);
            return b;
        }

        /// <summary>
        /// A zero byte means the field was never written and yields the defaults 2 and 0.
        /// </summary>
        private void StudentValidariFromByte(byte b)
        {
            if (b > 0)
            {
                StudentNrValidariZi = (byte)(b >> 4);
                StudentNrValidariAzi = (byte)(b & 0x0F);
            }
            else
            {
                StudentNrValidariZi = 2;
                StudentNrValidariAzi = 0;
            }
        }

        /// <summary>
        /// Days since the code's 2018 base day, low byte first: 365 days gives 109 and 1; a year
        /// before 2018 stores 0.
        /// </summary>
        private byte[] StudentLastDayToBytes()
        {
            byte[] b = new byte[2];
            int zile = 0;

            if (StudentLastDay.Year >= 2018)
            {
                DateTime d = new DateTime(2018, 1, 1);
                zile = (StudentLastDay - d).Days;
            }
            b[0] = (byte)(zile % 256);
            b[1] = (byte)((zile - b[0])/256);
            return b;
        }

        

        #region Buffer Encoding
        /// <summary>
        /// Builds the whole card buffer: total length in bytes 0-1, card id in 2-5, annulled flag
        /// in 6, then a name section with its own 2-byte length, an attribute text with a 1-byte
        /// length, the subscription count and each subscription image. ParseBuffer reads the same
        /// layout back.
        /// </summary>
        public byte[] WriteBuffer()
        {
            byte[] ab = new byte[7];
            int x = this.IdCard;
            int i;
            // Id bytes in 2 to 5, low byte first: IdCard 300 gives 44, 1, 0, 0. Bytes 0 and 1 are
            // filled at the end with the total length.
            for (i = 2; i <= 5; i++)
            {
                ab[i] = (byte)(x % 256);
                x = (x - ab[i]) / 256;
            }

            if (Anulat)
                ab[6] = 1;
            else
                ab[6] = 0;

            byte[] btu;

            string s = StringToCard(Nume) + ";" + StringToCard(Prenume);

            byte[] bNume;
           
            if (VersiuneIxlevikQuavoto)
            {
                // In this layout the UTF-16 "X" takes exactly two bytes, which are overwritten
                // below with the section length.
                s = "X" + s;
                btu = UnicodeEncoding.Unicode.GetBytes(s);
            }
            else
            {
                if (UnicodeNume)
                    bNume = UnicodeEncoding.Unicode.GetBytes(s);
                else
                    bNume = UnicodeEncoding.ASCII.GetBytes(s);

                // Fixed part of 46 bytes followed by the name. Section index k lands at buffer
                // offset k + 7, so btu[2..3] become buffer bytes 9 and 10, the marker ParseBuffer
                // tests.
                btu = new byte[46 + bNume.Length];
                btu[2] = 0xff;
                btu[3] = 0xff;
                btu[4] = 1;
                btu[5] = (byte)(LastDateValidate.Year - 2000);
                btu[6] = (byte)LastDateValidate.Month;
                btu[7] = (byte)LastDateValidate.Day;
                if (ValidarePeZi)
                    btu[8] = 0;
                else
                    btu[8] = 1;
                // IndexNrCalEf - ab.Length is 9 here, placing the two 16-bit counters at buffer
                // offsets 16 and 18, where WriteNrCalEf and ParseBuffer expect them.
                if (NrImagini >= 1)
                {
                    btu[IndexNrCalEf - ab.Length] = (byte)(Abonament1.NrCalEf % 256);
                    btu[IndexNrCalEf - ab.Length + 1] = (byte)(Abonament1.NrCalEf >> 8);
                }
                else
                {
                    btu[IndexNrCalEf - ab.Length] = 0;
                    btu[IndexNrCalEf - ab.Length + 1] = 0;
                }
                if (NrImagini == 2)
                {
                    btu[IndexNrCalEf - ab.Length + 2] = (byte)(Abonament2.NrCalEf % 256);
                    btu[IndexNrCalEf - ab.Length + 3] = (byte)(Abonament2.NrCalEf >> 8);
                }
                else
                {
                    btu[IndexNrCalEf - ab.Length + 2] = 0;
                    btu[IndexNrCalEf - ab.Length + 3] = 0;
                }
                btu[IndexNrCalEf - ab.Length + 4] = 1;

                // i is 14, so the 6-byte balance lands at buffer offset 21, the top-up count at 27
                // and the pending top-up's date, amount and payment byte at 28, 34 and 40.
                i = IndexNrCalEf - ab.Length + 5;
                byte[] bsold = datelogfunc.moneyToBytes(SoldPrePaid);
                Array.Copy(bsold, 0, btu, i, 6);
                btu[i + 6] = 0;
                if (alimpp != null)
                    btu[i + 6] = (byte)alimpp.Count;
                if (alimpp.Count > 0)
                {
                    bsold = datelogfunc.dateToBytes(alimpp[0].Data);
                    Array.Copy(bsold, 0, btu, i + 7, 6);
                    bsold = datelogfunc.moneyToBytes(alimpp[0].Suma);
                    Array.Copy(bsold, 0, btu, i + 13, 6);
                    btu[i + 19] = alimpp[0].Plata;
                }
                // Index 34 of the section, buffer offset 41: student counters followed by the two
                // bytes of the last student day.
                btu[IndexNrCalZiStud - ab.Length] = StudentValidariToByte();
                byte[] sbd = StudentLastDayToBytes();
                btu[IndexNrCalZiStud - ab.Length + 1] = sbd[0];
                btu[IndexNrCalZiStud - ab.Length + 2] = sbd[1];
                // i + 31 is 45, buffer offset 52: the name encoding flag ParseBuffer reads before
                // the name that starts at 53.
                btu[i + 31] = UnicodeNume ? (byte)1 : (byte)0;
                Array.Copy(bNume, 0, btu, i + 32, bNume.Length);
            }
            // Section length, low byte first; ParseBuffer adds 7 to it to find the attribute text.
            btu[0] = (byte)(btu.Length % 256);
            btu[1] = (byte)((btu.Length - btu[0]) / 256);

            // Attribute text: ID document, personal number, birth date, type id, legal text of at
            // most 60 characters and one category letter, each followed by ';'. The leading "X" is
            // only a placeholder for the length byte.
            s = "X" +
                StringToCard(CarteId) + ";" +
                StringToCard(CNP) + ";" +
                DateToCard(DataNasterii) + ";" +
                intToCard(IdTipLeg) + ";";
             if (!string.IsNullOrWhiteSpace(LegText))
             {
                 string s1 = LegText.Trim();
                 if (s1.Length > 60)
                     s1 = s1.Substring(0, 60);
                 s += s1;
             }
             
             s += ";";
             if (Student)
                 s += "S";
             else if (Elev)
                 s += "E";
             else if (Angajat)
                 s += "A";
             else if (Special)
                 s += "X";
            s += ";";

            // ASCII encoding turns characters outside ASCII into '?'. The length byte replaces the
            // "X" and counts itself, which ParseBuffer relies on.
            byte[] ab_attr = UTF8Encoding.ASCII.GetBytes(s);
            ab_attr[0] = (byte)ab_attr.Length;

            byte[] bimg1 = null;
            byte[] bimg2 = null;
            int bimg1len = 0;
            int bimg2len = 0;

            if (NrImagini >= 1)
            {
                bimg1 = Abonament1.ImagineCard(VersiuneIxlevikQuavoto);
                bimg1len = bimg1.Length;
            }
            else
                bimg1len = 0;

            if (NrImagini == 2)
            {
                bimg2 = Abonament2.ImagineCard(VersiuneIxlevikQuavoto);
                bimg2len = bimg2.Length;
            }

            // The extra 1 is the subscription-count byte written after the attribute text.
            byte[] buf = new byte[ab.Length + btu.Length + ab_attr.Length + 1 + bimg1len + bimg2len];
            Array.Copy(ab, 0, buf, 0, ab.Length);
            Array.Copy(btu, 0, buf, ab.Length, btu.Length);
            int len = ab.Length + btu.Length;
            Array.Copy(ab_attr, 0, buf, len, ab_attr.Length);
            len += ab_attr.Length;

            buf[len] = NrImagini;
            len++;

            if (bimg1len > 0)
            {
                Array.Copy(bimg1, 0, buf, len, bimg1len);
                len += bimg1len;
            }
            if (bimg2len > 0)
                Array.Copy(bimg2, 0, buf, len, bimg2len);

            // Bytes 0 and 1 get the whole buffer length, which ReadCard uses to know how many
            // bytes to read.
            len = buf.Length;
            buf[0] = (byte)(len % 256);
            buf[1] = (byte)((len - buf[0]) / 256);

            return buf;
        }

        /// <summary>
        /// Patches ReadBuff in memory only; the card changes on a later WriteCard.
        /// </summary>
        public void WriteByte(int index, byte val)
        {
            ReadBuff[index] = val;
        }

        /// <summary>
        /// Stores a counter at buffer offset 16 for the first subscription or 18 for any other
        /// index, low byte first: 300 gives 44 and 1.
        /// </summary>
        public void WriteNrCalEf(int imgIndex, int n)
        {
            int z;
            if (imgIndex == 0)
                z = IndexNrCalEf;
            else
                z = IndexNrCalEf + 2;
            ReadBuff[z] = (byte)(n % 256);
            ReadBuff[z + 1] = (byte)(n >> 8);                    
        }

        /// <summary>
        /// Same offsets ParseBuffer reads: year minus 2000 at 12, month at 13, day at 14.
        /// </summary>
        public void WriteLastDateValidate()
        {
            ReadBuff[12] = (byte)(LastDateValidate.Year - 2000);
            ReadBuff[13] = (byte)LastDateValidate.Month;
            ReadBuff[14] = (byte)LastDateValidate.Day;            
        }

        /// <summary>
        /// Prepares ReadBuff for a sale: a wallet transaction records a pending top-up, and a card
        /// ticket sets today's student count to 15, the largest a four-bit field holds, with today
        /// as the last day.
        /// </summary>
        public void CardBeginTran(BiletCasa bil)
        {
            if (bil.PortofelTran)
                PortofelBeginTran(bil);
            else if (bil.BiletCard)
            {
                StudentNrValidariAzi = 15;
                WriteStudentNrCal();

                StudentLastDay =  System.DateTime.Today;
                byte[] bzile= StudentLastDayToBytes();
                ReadBuff[IndexNrCalZiStud + 1] = bzile[0];
                ReadBuff[IndexNrCalZiStud + 2] = bzile[1];
            }
        }

        public void WriteStudentNrCal()
        {
            ReadBuff[IndexNrCalZiStud] = StudentValidariToByte();
        }

        /// <summary>
        /// Keeps one pending top-up in alimpp. For a card that is not new it also goes into
        /// ReadBuff at offset 27: count 1, date at 28, amount at 34, payment byte after the amount.
        /// </summary>
        private void PortofelBeginTran(BiletCasa bil)
        {
            alimpp.Clear();
            AlimetarePrePaid ap = new AlimetarePrePaid();
            ap.Suma = bil.Incasat;
            ap.Data = bil.DataOra;
            if (bil.PrePayPlata)
                ap.Plata = 1;
            else
                ap.Plata = 0;
            alimpp.Add(ap);

            if (!CardNou)
            {
                ReadBuff[ALIMPOINDEX] = 1;
                byte[] bd = datelogfunc.dateToBytes(bil.DataOra);
                Array.Copy(bd, 0, ReadBuff, ALIMPOINDEX + 1, bd.Length);
                bd = datelogfunc.moneyToBytes(bil.Incasat);
                Array.Copy(bd, 0, ReadBuff, ALIMPOINDEX + 7, bd.Length);
                ReadBuff[ALIMPOINDEX + 7 + bd.Length] = ap.Plata;
            }
        }

        /// <summary>
        /// Adds psuma to the balance, writes it at offset 21, sets the pending count at 27 back to
        /// 0 and saves through a partial WriteCard, which writes the first 64 bytes where these
        /// fields live.
        /// </summary>
        public string PortofelEndTran(decimal psuma, bool pLock = true)
        {
            string err = null;
            object lo;
            if (pLock)
                lo = lockobj;
            else
                lo = new object();

            lock (lo)
            {
                alimpp.Clear();

                SoldPrePaid += psuma;
                byte[] bytes = datelogfunc.moneyToBytes(SoldPrePaid);
                Array.Copy(bytes, 0, ReadBuff, 21, bytes.Length);
                ReadBuff[27] = 0;      // reset no of alimentari

                err = WriteCard(false, 0, 0, null, false);
            }

            return err;
        }

        private ushort datalen;
        #endregion

        /// <summary>
        /// Decodes a card buffer into the properties and stores it as ReadBuff; throws on a
        /// subscription count above 2. In repeat validation it only reports whether the id in bytes
        /// 2 to 5 equals IdCard, changing nothing.
        /// </summary>
        public bool ParseBuffer(byte[] buf)
        {
            int i;

            int id = 0;
            int mul = 1;
            // Id from bytes 2 to 5, low byte first: 44, 1, 0, 0 gives 300.
            for (i = 2; i < 6; i++)
            {
                id = id + mul * buf[i];
                mul = mul * 256;
            }

            if (EroareValidare)
            {
                if (id == IdCard)
                    return true;
                return false;
            }

            datalen = (ushort)(buf[0] + 256 * buf[1]);

            IdCard = id;
            deter = false;

            SoldPrePaid = 0M;
            alimpp.Clear();
            NrImagini = 0;
            Abonament1 = null;
            Abonament2 = null;
            ReadBuff = buf;
            Anulat = !(buf[6] == 0);
            VersiuneIxlevikQuavoto = false;
            
            string s;
            string[] sbuf;

            int n1, n2;

            SoldPrePaid = 0M;
            alimpp.Clear();
            n1 = 0;
            n2 = 0;

            // Bytes 9 and 10 both 0xFF mark the layout WriteBuffer produces; otherwise the buffer
            // is treated as the VersiuneIxlevikQuavoto layout with a UTF-16 name.
            if (buf[9] == 0xFF && buf[10] == 0xFF)
            {
                // Out-of-range year, month or day values give the 1900 default instead.
                if (buf[12] > 0 && buf[12] < 100 && buf[13] > 0 && buf[13] <= 12 && buf[14] > 0 && buf[14] <= 31)
                {
                    LastDateValidate = new DateTime(2000 + buf[12], buf[13], buf[14]);
                }
                else
                    LastDateValidate = new DateTime(1900, 1, 1);

                if (buf[15] == 0)
                    ValidarePeZi = true;
                else
                    ValidarePeZi = false;

                // Counters for the two subscriptions, low byte first; they are attached to
                // Abonament1 and Abonament2 at the end.
                n1 = buf[IndexNrCalEf] + buf[IndexNrCalEf + 1] * 256;
                n2 = buf[IndexNrCalEf + 2] + buf[IndexNrCalEf + 3] * 256;

                SoldPrePaid = datelogfunc.bytesToMoney(ref buf, 21);
                // Only the first pending top-up is decoded, from offsets 28, 34 and 40.
                if (buf[27] > 0)
                {
                    int n = 0;
                    AlimetarePrePaid ap = new AlimetarePrePaid();
                    ap.Data = datelogfunc.bytesToDateTime(ref buf, 20 + 8 + n);
                    ap.Suma = datelogfunc.bytesToMoney(ref buf, 20 + 8 + n + 6);
                    ap.Plata = buf[20 + 8 + n + 12];
                    alimpp.Add(ap);
                }

                StudentValidariFromByte(buf[IndexNrCalZiStud]);
                int zile = buf[IndexNrCalZiStud + 1] + 256 * buf[IndexNrCalZiStud + 2];
                DateTime t = new DateTime(2018, 1, 1);
                StudentLastDay = t.AddDays(zile);

                // Byte 52 chooses UTF-16 or ASCII for the name, which runs from 53 up to dtt, the
                // end of the name section computed from its length in bytes 7 and 8.
                i = 52;
                int dtt = 7 + buf[7] + buf[8] * 256;
                if (buf[i] == 1)
                {
                    i++;
                    s = UnicodeEncoding.Unicode.GetString(buf, i, dtt - i);
                }
                else
                {
                    i++;
                    s = UnicodeEncoding.ASCII.GetString(buf, i, dtt - i);
                }
            }
            else
            {
                VersiuneIxlevikQuavoto = true;
                // The name follows the two length bytes, so the text length is the section length
                // minus 2; only byte 7 of that length is used.
                s = UnicodeEncoding.Unicode.GetString(buf, 9, buf[7] - 2);
            }

            // Two or more fields set Nume and Prenume; a single field sets only Nume, leaving
            // Prenume unchanged.
            sbuf = s.Split(new char[] { ';' });
            if (sbuf.Length > 1)
            {
                Nume = sbuf[0];
                Prenume = sbuf[1];
            }
            else
                Nume = s;

            // The attribute text starts right after the name section; its first byte is its own
            // length, counting that byte, so l - 1 characters follow.
            i = 7 + buf[7] + buf[8] * 256;
            int l = buf[i];
            s = System.Text.ASCIIEncoding.ASCII.GetString(buf, i + 1, l - 1);
            sbuf = s.Split(new char[] { ';' });
            DataNasterii = null;
            if (sbuf.Length >= 3)
            {
                CarteId = sbuf[0];
                CNP = sbuf[1];
                sbuf[2] = sbuf[2].Trim();
                if (sbuf[2].Length == 8)
                    DataNasterii = new DateTime(Convert.ToInt32(sbuf[2].Substring(0, 4)), Convert.ToInt32(sbuf[2].Substring(4, 2)), Convert.ToInt32(sbuf[2].Substring(6, 2)));
            }
            else
            {
                CarteId = "";
                CNP = "";
            }

            IdTipLeg = null;
            if (sbuf.Length >= 4)
            {
                int nlid;
                if (int.TryParse(sbuf[3], out nlid))
                    IdTipLeg = nlid;
            }
            if (sbuf.Length >= 5)
                LegText = sbuf[4];
            else
                LegText = "";

            Student = false;
            Elev = false;
            Angajat = false;
            Special = false;
            if (sbuf.Length >= 6)
            {
                if (sbuf[5] == "S")
                    Student = true;
                else if (sbuf[5] == "E")
                    Elev = true;
                else if (sbuf[5] == "A")
                    Angajat = true;
                else if (sbuf[5] == "X")
                    Special = true;
            }

            // The subscription count sits right after the attribute text.
            IndexImgCount = i + l;
            NrImagini = buf[IndexImgCount];

            // A count above 2 resets the image fields and throws; ReadCard then sets ParseError.
            if (NrImagini > 2)
            {
                NrImagini = 0;
                IndexImgCount = 0;
             
                throw new Exception("Date corupte");
            }

            Abonament1 = null;
            Abonament2 = null;
            if (NrImagini > 0)
            {
                Abonament1 = Abonament(IndexImage1);
                Abonament1.NrCalEf = n1;
                if (NrImagini == 2)
                {
                    Abonament2 = Abonament(IndexImage2);
                    Abonament2.NrCalEf = n2;
                }
            }

            return true;
        }

        private const int ALIMPOINDEX = 27;
        /// <summary>
        /// Length of the first subscription image: its text header length byte plus the 2-byte
        /// length stored at the start of the binary part, which counts the whole binary part.
        /// </summary>
        int LenImage1
        {
            get
            {
                if (ReadBuff == null)
                    return 0;
                int l = ReadBuff[IndexImgCount + 1];
                int i = IndexImgCount + 1 + l;
                int n = ReadBuff[i] + ReadBuff[i + 1] * 256;
                return l + n;
            }
        }

        int IndexImage1
        {
            get
            {
                return IndexImgCount + 1;
            }
        }

        int IndexImage2
        {
            get
            {
                return IndexImage1 + LenImage1;
            }
        }

        private const int IndexNrCalEf = 16;

        private const int IndexNrCalZiStud = 41;

        /// <summary>
        /// Decodes one subscription image starting at imgIndex. A length-prefixed ASCII header
        /// holds the dates, options, value, VAT and receipt flag separated by ';'; the binary part
        /// that follows holds its own length, the NrCal counter, the route count, the route records
        /// and a final TraseeSiLoc byte.
        /// </summary>
        Abonament Abonament(int imgIndex)
        {
            byte[] buf = this.ReadBuff;

            int i = buf[imgIndex];
            string s = UTF8Encoding.ASCII.GetString(buf, imgIndex + 1, i - 1);
            i = imgIndex + i;

            string[] sbuf = s.Split(new char[] { ';' });

            int n, w;
            TraseuAbonament t;
            Abonament a = new Abonament();
            a.IdCard = -1;
            a.IdCard2 = IdCard;
            a.Emis = true;
            // Dates use the yyyyMMdd form of DateToCard; a header with fewer than five fields
            // throws, which ReadCard reports as a parse error.
            a.DeLa = new DateTime(Convert.ToInt32(sbuf[0].Substring(0, 4)), Convert.ToInt32(sbuf[0].Substring(4, 2)), Convert.ToInt32(sbuf[0].Substring(6, 2)));
            a.PanaLa = new DateTime(Convert.ToInt32(sbuf[1].Substring(0, 4)), Convert.ToInt32(sbuf[1].Substring(4, 2)), Convert.ToInt32(sbuf[1].Substring(6, 2)));
            // Both ends count: a period starting and ending on the same day gives 1, and a second
            // period adds its own days.
            a.NrZile = (int)(a.PanaLa - a.DeLa).Days + 1;
            if (sbuf[2].Length > 0 && sbuf[3].Length > 0)
            {
                a.DeLa2 = new DateTime(Convert.ToInt32(sbuf[2].Substring(0, 4)), Convert.ToInt32(sbuf[2].Substring(4, 2)), Convert.ToInt32(sbuf[2].Substring(6, 2)));
                a.PanaLa2 = new DateTime(Convert.ToInt32(sbuf[3].Substring(0, 4)), Convert.ToInt32(sbuf[3].Substring(4, 2)), Convert.ToInt32(sbuf[3].Substring(6, 2)));
                a.NrZile += (int)(a.PanaLa2.Value - a.DeLa2.Value).Days + 1;
                a.Perioada2 = true;
            }

            // Options separated by ':': "Integral" or a day count, SaDu and CuSc flags given as
            // "1", and a daily trip limit where 0 means none.
            string[] s2 = sbuf[4].Split(new char[] { ':' });
            int x;
            byte nrtrasee;
            if (s2.Length >= 1)
            {
                if (string.Compare(s2[0].Trim(), "Integral", true) == 0)
                    a.NrZileText = "Integral";
                else
                   a.NrZileText = a.NrZile.ToString();
            }

            if (s2.Length > 1)
            {
                if (string.Compare(s2[1].Trim(), "1", true) == 0)
                    a.SaDu = true;
            }
            if (s2.Length > 2)
            {
                if (string.Compare(s2[2].Trim(), "1", true) == 0)
                    a.CuSc = true;
            }
            if (s2.Length > 3)
            {
                if (!string.IsNullOrWhiteSpace(s2[3]))
                {
                    if (int.TryParse(s2[3], out n))
                    {
                        a.CalZiTras = n;
                        if (a.CalZiTras.Value == 0)
                            a.CalZiTras = null;
                    }
                }
            }

            if (sbuf.Length > 5)
            {
                if (!string.IsNullOrWhiteSpace(sbuf[5]))
                {
                    decimal dv;
                    if (decimal.TryParse(sbuf[5], System.Globalization.NumberStyles.Number, System.Globalization.NumberFormatInfo.InvariantInfo, out dv))
                    {
                        a.Val = dv;
                    }
                }
            }
            if (sbuf.Length > 6)
            {
                if (!string.IsNullOrWhiteSpace(sbuf[6]))
                {
                    decimal da;
                    if (decimal.TryParse(sbuf[6], System.Globalization.NumberStyles.Number, System.Globalization.NumberFormatInfo.InvariantInfo, out da))
                    {
                        a.TVA = da;
                    }
                }
            }

            a.BonEmis = false;
            if (sbuf.Length > 7)
            {
                if (sbuf[7] == "1")
                    a.BonEmis = true;
            }

            // n is the length of the binary part and covers its own two bytes, so its last byte is
            // at i + n - 1; 0xFFFF in NrCal becomes -1.
            n = buf[i] + buf[i + 1] * 256;
            if (buf[i + 2] != 0xFF || buf[i + 3] != 0xFF)
                a.NrCal = buf[i + 2] + (buf[i + 3] * 256);
            else
                a.NrCal = -1;

            a.TraseeSiLoc = buf[i + n - 1];
            nrtrasee = buf[i + 4];
            // Without a daily limit, a route count of 0xFF in the standard layout, or 0 together
            // with TraseeSiLoc 0 in the other layout, means all routes and no route records are
            // read.
            if (!a.CalZiTras.HasValue && ((VersiuneIxlevikQuavoto && nrtrasee == 0 && a.TraseeSiLoc == 0) || (!VersiuneIxlevikQuavoto && nrtrasee == 0xFF)))
            {
                a.ToateTraseele = true;
                nrtrasee = 0;
            }
            else
                a.NrTrasee = nrtrasee.ToString();

            a.TraseeCard = new List<TraseuAbonament>();
            if (!VersiuneIxlevikQuavoto)
            {
                // Standard layout: 8-byte records of route id, departure id and arrival id (0
                // means none) as 16-bit low-first values, a flag byte (bit 0 Factura, bit 1
                // Comutare) and ZiCardCal. Route 12 from 3 to 7 with Comutare then route 15 show
                // as "12(3-7-c)/15".
                w = 8;
                s = "";
                for (x = 0; x < nrtrasee; x++)
                {
                    if (s.Length > 0)
                        s += "/";
                    t = new TraseuAbonament();
                    t.Id = (ushort)(buf[i + 5 + w * x] + buf[i + 5 + w * x + 1] * 256);
                    t.IdPlec = (ushort)(buf[i + 5 + w * x + 2] + buf[i + 5 + w * x + 3] * 256);
                    if (t.IdPlec == 0)
                        t.IdPlec = null;
                    t.IdSos = (ushort)(buf[i + 5 + w * x + 4] + buf[i + 5 + w * x + 5] * 256);
                    if (t.IdSos == 0)
                        t.IdSos = null;
                    if ((buf[i + 5 + w * x + 6] & 0x01) == 0x01)
                        t.Factura = true;
                    if ((buf[i + 5 + w * x + 6] & 0x02) == 0x02)
                        t.Comutare = true;
                    t.ZiCardCal = buf[i + 5 + w * x + 7];

                    // Absolute offset of ZiCardCal in ReadBuff, so the byte can be patched in
                    // place later.
                    t.IndexZiCardCal = (i + 5 + w * x + 7);
                    a.TraseeCard.Add(t);
                    s += t.Id;
                    if (t.IdPlec.HasValue && t.IdSos.HasValue)
                        s += "(" + t.IdPlec.Value + "-" + t.IdSos.Value + (t.Comutare ? "-c" : "") + ")";
                }

                a.Trasee = s;
            }
            else
            {
                // In the other layout, with a daily limit, the last 2 × nrtrasee bytes before the
                // final byte hold ZiCard and ZiCardCal pairs, one per route.
                int kx = (int)(nrtrasee * 2);
                if (!a.CalZiTras.HasValue)
                    kx = 0;
                if (a.TraseeSiLoc != 0)
                {
                    // traseu aeroport
                    s = UTF8Encoding.ASCII.GetString(buf, i + 5, n - 6 - kx);
                    a.Trasee = s;
                    a.CreareTraseeCard(VersiuneIxlevikQuavoto);
                }
                else if (!a.ToateTraseele)
                {

                    s = "";
                    for (x = 0; x < nrtrasee; x++)
                    {
                        if (s.Length > 0)
                            s += "/";
                        int g = buf[i + 5 + x * 2] + buf[i + 5 + x * 2 + 1] * 256;
                        s += g.ToString();
                        t = new TraseuAbonament();
                        t.Id = (ushort)g;
                        t.ZiCardCal = 255;
                        a.TraseeCard.Add(t);
                    }

                    a.Trasee = s;
                }
                // Pairs are applied to the routes in order; extra pairs beyond the known routes
                // are ignored.
                if (kx > 0)
                {
                    int kk = 0;
                    for (x = i + n - 1 - kx; x < i + n - 1; x += 2)
                    {
                        if (kk >= a.TraseeCard.Count)
                            break;
                        a.TraseeCard[kk].ZiCard = buf[x];
                        a.TraseeCard[kk].ZiCardCal = buf[x + 1];
                        kk++;
                    }
                }
            }

            return a;
        }
        #endregion

        #region Device Management

        /// <summary>
        /// Lists the readers and returns true when the set of names differs from mDevices, then
        /// replaces mDevices; order does not matter, since it compares counts and membership. A
        /// failed listing sets mDeviceListError and counts as an empty list.
        /// </summary>
        public bool CheckDevices()
        {
            List<string> mdevs = new List<string>();
            int res;
            int n = 0;
            string sdevs = "";
            mDeviceListError = null;

            res = SCardListReaders(hContext, IntPtr.Zero, null, ref n);
            if (res != SCARD_S_SUCCESS)
                mDeviceListError = "Eroare citire lista device-uri.";
            else
            {
                byte[] rd = new byte[n];
                res = SCardListReaders(hContext, IntPtr.Zero, rd, ref n);
                if (res != SCARD_S_SUCCESS)
                    mDeviceListError = "Eroare citire lista device-uri.";
                else
                {
                    // parse

                    sdevs = System.Text.ASCIIEncoding.ASCII.GetString(rd).Trim(Convert.ToChar(0x00));
                }
            }
            if (sdevs != "")
            {
                // The buffer holds names ended by zero bytes; splitting on zero and dropping blank
                // parts yields the reader names.
                string[] sdevss = sdevs.Split(Convert.ToChar(0x00));
                foreach (string s in sdevss)
                    if (!string.IsNullOrWhiteSpace(s))
                        mdevs.Add(s.Trim());
            }
            bool same = true;
            if (mdevs.Count == mDevices.Count)
            {
                foreach (string s in mdevs)
                {
                    if (!mDevices.Contains(s))
                    {
                        same = false;
                        break;
                    }
                }
            }
            else
                same = false;

            if (!same)
            {
                mDevices.Clear();
                foreach (string s in mdevs)
                    mDevices.Add(s);
            }

            return !same;
        }
        #endregion

        #region Calculare cheie

        /// <summary>
        /// Derives a 6-byte key from a numeric string and throws on anything that does not parse as
        /// a long. The number's bytes, low first, are summed and subtracted from 45111; that
        /// result's two bytes, with 0 replaced by 255, form a mask over the first four number
        /// bytes. For "300" the bytes are 44 and 1 and the sum is 45, so 45066 splits into 10 and
        /// 176 and the mask is 10, 176, 10, 176.
        /// </summary>
        private byte[] GetKeyFromCIF(string pCUI)
        {
            long cu;
            if (long.TryParse(pCUI, out cu))
            {
                long word2sum;
                byte[] cuw = new byte[30];
                int i;
                for (i = 0; i < 4; i++)
                    cuw[i] = 0;
                i = 0;
                while (cu != 0)
                {
                    word2sum = cu % 256L;
                    cuw[i] = (byte)(word2sum);
                    cu = (cu - word2sum) / 256L;
                    i++;
                }

                cu = (long)i;
                word2sum = 0L;
                for (i = 0; i < cu; i++)
                    word2sum += cuw[i];

                word2sum = 45111L - word2sum;
                cu = 4L;
                byte[] cukey = new byte[2 + cu];
                cukey[0] = (byte)(word2sum % 256L);
                cukey[1] = (byte)((word2sum - cukey[0]) / 256L);

                byte b1 = (cukey[0] == 0) ? (byte) 255 : cukey[0];
                byte b2 = (cukey[1] == 0) ? (byte) 255 : cukey[1];
                byte[] cuxor = new byte[] { b1, b2, b1, b2 };
               
                // The first two key bytes are the difference bytes XORed with 0xA6; the last four
                // are the masked number bytes, zero bytes included when the number has fewer than
                // four.
                cukey[0] = (byte)(cukey[0] ^ 0xA6);
                cukey[1] = (byte)(cukey[1] ^ 0xA6);
                for (i = 0; i < cu; i++)
                    cukey[2 + i] = (byte)((cuw[i]) ^ cuxor[i]);

                return cukey;
            }
            else
                throw new Exception("CF invalid");

        }
        #endregion
    }
}
