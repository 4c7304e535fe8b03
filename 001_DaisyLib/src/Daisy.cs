/*
 * Drives a device on a serial port: each method that takes a port name creates its own SerialPort,
 * opens it, sends one framed command, reads the reply, checks it and closes the port. Outgoing
 * frames come from SndCmd (fixed 11 bytes) or SndCmdWithData (any data), both ending in the
 * four-byte checksum from BCC. Replies are gathered by ReadBuf and split at their 0x04 byte into
 * data and six status bytes. A reply is accepted only when VerCRC finds that the recomputed sum
 * matches the received checksum. Results come back through ref parameters, through properties such
 * as Cash, NrZ and NUI, and through cStatus, which most accepted replies replace; problems are
 * reported as text in er, which stays empty when nothing went wrong.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Text;
using System.IO.Ports;


namespace DaisyLib
{
    /// <summary>
    /// Values read from the device stay in the properties and in cStatus until a later command
    /// overwrites them; no serial port is kept between calls.
    /// </summary>
    public class Daisy
    {
        /// <summary>
        /// Start byte of every outgoing frame; several reply parsers also shift the buffer so the
        /// first byte of this value sits at index 0.
        /// </summary>
        const int SOH = 1;
        /// <summary>
        /// Last byte of every outgoing frame; ReadBuf stops reading as soon as the received buffer
        /// ends with the same value 3.
        /// </summary>
        const int ETX = 3;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private decimal _Cash;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private decimal _Card;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string _NUI;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private long _NrZ;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private long _ID;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private long _NrInv;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private long _NrBon;


        public int AStatus;
         /// <summary>
         /// Six status bytes copied from a reply that passed the checksum test, all zero after
         /// construction; methods test single bits of it, such as bit value 32 of byte 0 or bit
         /// value 1 of byte 5, to choose the text put in er.
         /// </summary>
         public byte[] cStatus;
        public Daisy()
        {
            AStatus = 0;
            cStatus = new byte[6];
        }

        /// <summary>
        /// Set from reply field 2 by both StatusECR and RapZ, divided by 100: a field of 12345
        /// gives 123.45.
        /// </summary>
        public decimal Cash
        {
            get
            {
                return _Cash;
            }
            set
            {
                _Cash = value;
            }
        }
        /// <summary>
        /// Set by StatusECR from reply field 1, divided by 100 in the same way as Cash.
        /// </summary>
        public decimal Card
        {
            get
            {
                return _Card;
            }
            set
            {
                _Card = value;
            }
        }
        /// <summary>
        /// Set by DiagnosticECR to reply field 4 as raw text, with no trimming or conversion.
        /// </summary>
        public string NUI
        {
            get
            {
                return _NUI;
            }
            set
            {
                _NUI = value;
            }
        }
        /// <summary>
        /// Set by StatusECR from reply field 9 and by RapZ from reply field 0.
        /// </summary>
        public long NrZ
        {
            get
            {
                return _NrZ;
            }
            set
            {
                _NrZ = value;
            }
        }
        /// <summary>
        /// Set by StatusECR from reply field 10.
        /// </summary>
        public long ID
        {
            get
            {
                return _ID;
            }
            set
            {
                _ID = value;
            }
        }
        /// <summary>
        /// Set by StatusECR from reply field 11.
        /// </summary>
        public long NrInv
        {
            get
            {
                return _NrInv;
            }
            set
            {
                _NrInv = value;
            }
        }
        public long NrBon
        {
            get
            {
                return _NrBon;
            }
            set
            {
                _NrBon = value;
            }
        }


        /// <summary>
        /// Returns the cStatus array itself, not a copy. Every assignment to cStatus installs a new
        /// array instead of writing into the old one, so an array obtained here earlier keeps the
        /// bytes it had.
        /// </summary>
        public byte[] Status()
        {
            return cStatus;
        }
        /// <summary>
        /// Checksum for outgoing frames. It sums bytes 1 through Length-6, which is the length byte
        /// up to and including the 0x05 byte, and skips SOH. Each hex digit of the sum is written
        /// as digit+48, right-aligned in four bytes, a short sum led by '0' (48): 0xA3B gives 48, 58, 51, 59.
        /// </summary>
        private byte[] BCC(ref byte[] B)
        {
            long XOR = 0;
            string S = "";
            string HX;
            byte[] retBCC;

            for (int i = 1; i <= B.Length - 6; i++)
            {
                XOR += B[i];
            }
            HX = Conversion.Hex(XOR);
            retBCC = new byte[] { 48, 48, 48, 48 };
            for (int i = 0; i <= Strings.Len(HX) - 1; i++)
            {
                // Digits are taken from the right: i = 0 takes the last hex character and writes
                // it to index 3, i = 1 writes to index 2, and so on.
                S = "&H" + HX.Substring(Strings.Len(HX) - 1 - i, 1);
                retBCC[3 - i] = (byte)Math.Round(Conversions.ToDouble(S) + 48.0);
            }
            return retBCC;
        }

        /// <summary>
        /// Compares a sum given as hex text from Conversion.Hex with received checksum bytes that
        /// carry one hex digit each as digit+48. The text is first left-padded with '0' to four
        /// characters; each character is then compared with the byte at the same position, and the
        /// first mismatch returns false. Example: a sum of 0x2C5 gives "2C5", padded to "02C5",
        /// which matches bytes 48, 50, 60, 53.
        /// </summary>
        private bool VerCRC(string s1, byte[] B )
        {
            int i = 0;
            string HX = "";
            int lngindex;
            

            if (s1.Length < 4)
            {
                lngindex = 4 - s1.Length;
                for (i = 1; i <= lngindex; i++)//Tab la pozitii fixe
                {
                    HX += "0";
                }
                HX += s1;
            }
            else HX = s1;

            for (i = 1; i <= HX.Length; i++)
            {
                // Each character becomes its value through the &H prefix and is compared with the
                // byte minus 48, so a digit above 9 expects a byte above '9', for example 60 for
                // C.
                if (Operators.ConditionalCompareObjectNotEqual(Conversion.Int("&H" + Strings.Mid(HX, i, 1)), (B[i - 1] - 48), false))
                {
                    return false; 
                }

            }
   
            return true;
           

        
        }


        /// <summary>
        /// Builds the fixed 11-byte frames for commands that have no variable data: SOH, length
        /// byte 37, sequence byte 32, command, one data byte, 0x05, four checksum bytes and ETX.
        /// The value 37 is 32 plus the five bytes from index 1 through the 0x05 byte, which is the
        /// same rule SndCmdWithData uses. BCC runs only after bytes 1 to 5 are set, because it sums
        /// exactly those indices (Length-6 is 5).
        /// </summary>
        private byte[] SndCmd(int cmd)
        {
            byte[] ret = new byte[11];

            
            ret[0]= SOH;
            ret[3]= (byte)cmd;
            ret[10] = ETX;

            switch (cmd)
            {
                case 0x45://Raport Z cu stergere
                    ret[1] = 37;
                    ret[2] = 32;
                    ret[4] = 48;
                    ret[5] = 5;
                    // Worked checksum: 37+32+69+48+5 = 191 = 0xBF, so bytes 6 to 9 become 48, 48,
                    // 59, 63.
                    Array.Copy(BCC(ref ret), 0, ret, 6, 4);
                    break;
                case 0x6c://Raport Z fara stergere
                    ret[1] = 37;
                    ret[2] = 32;
                    ret[4] = 48;
                    ret[5] = 5;
                    Array.Copy(BCC(ref ret), 0, ret, 6, 4);
                    break;
                case 0x6e://Status de bon
                    ret[1] = 37;
                    ret[2] = 32;
                    ret[4] = 32;
                    ret[5] = 5;
                    Array.Copy(BCC(ref ret), 0, ret, 6, 4);
                    break;
                case 0x6f://Raport Zero Articol
                    ret[1] = 37;
                    ret[2] = 32;
                    ret[4] = 90;
                    ret[5] = 5;
                    Array.Copy(BCC(ref ret), 0, ret, 6, 4);
                    break;
                // This case sets no bytes beyond SOH, the command and ETX, so the other eight of
                // the 11 bytes stay zero.
                case 0x6d://Diagnostic
                    break;
            }
            
            return ret;
        }
        /// <summary>
        /// Builds a frame around any data: SOH, length, sequence, command, data, 0x05, four
        /// checksum bytes and ETX, for 10 + data.Length bytes in all. Example for the one-byte data
        /// "T" of FRStatus: 11 bytes, length byte 11-6+32 = 37, 0x05 at index 5, checksum at 6 to 9
        /// and ETX at 10. An empty data array gives the shortest frame: 10 bytes with length byte
        /// 36.
        /// </summary>
        private byte[] SndCmdWithData(int cmd,byte[] data,int ln=0)
        {
            byte[] ret = new byte[9+data.Length+1];

            ret[0] = SOH;
            ret[1] = (byte)(ret.Length - 6 + 32);
            // ln offsets the sequence byte from 32; every call in this class passes 0, so the byte
            // is always 32.
            ret[2] = (byte)(32 + ln);
            ret[3] = (byte)cmd;
            Array.Copy(data, 0, ret, 4, data.Length);
            // The 0x05 byte must be in place before BCC runs, because BCC sums indices 1 through
            // Length-6 and this byte is the last of them.
            ret[ret.Length-6] = 0x05;
            Array.Copy(BCC(ref ret), 0, ret, ret.Length - 5, 4);
            ret[ret.Length - 1] = ETX;



            return ret;
        }

        /// <summary>
        /// Sends command 0x3d carrying the password and the current local time as "Psw,dd-MM-yy
        /// HH:mm:ss" in UTF-8, then reads the reply. The reply is aligned on SOH, split at its 0x04
        /// byte and checked against its checksum; its six status bytes go to cStatus, and two
        /// status bits select er. A reply with no bytes at all gives "Eroare Port Comunicatie".
        /// </summary>
        public void SetDatetime(string Com,string Psw,ref string er)
        {
            int ua, ub;
            byte[] Snd ;
            SerialPort MyPort = new SerialPort();
           
            // Conversions.ToInteger parses the text to 115200. SetDatetime, CancelNonFiscalMode,
            // DiagnosticECR, StatusECR, FRStatus and RapZeroArt use this speed, while CoteTVA,
            // ResetUser and RapZ use 9600.
            MyPort.BaudRate = (System.Int32)Conversions.ToInteger("115200");
            MyPort.PortName = Com;
            MyPort.Parity = System.IO.Ports.Parity.None;
            MyPort.DataBits = 8;
            MyPort.StopBits = System.IO.Ports.StopBits.One;

            string S = Psw;
            // The pattern gives a two-digit day, month and year, then the time in 24-hour form.
            S = S + "," + Strings.Format(DateAndTime.Now, "dd-MM-yy HH:mm:ss"); 
            byte[] B = Encoding.UTF8.GetBytes(S);

            Snd = new byte[9+B.Length+1];//0x01 len '' Pass CRC 0x05 ';' 0x03

            Snd = SndCmdWithData(0x3d, B, 0);



            er = "";
            Information.Err().Clear();
            try
            {
                MyPort.Open();
                MyPort.Write(Snd, 0, Snd.Length);
                // ReadBuf keeps polling until an ETX ends its buffer or no byte has come for a
                // second, so this pause only delays its first poll.
                System.Threading.Thread.Sleep(100);//asteptare raspuns aparat
                byte[] str;
                int i = MyPort.BytesToRead;
                string S1 = "";
                byte[] StrRet;

                S = "";
                str = ReadBuf(MyPort);
                i = str.Length;
                if (i > 0)
                {
                    int startindex = 0;
                    // Finds the first SOH; if there is none, startindex stays 0 and the buffer is
                    // used as received.
                    for (ua = 0; ua <= str.Length - 1; ua++)
                    {
                        if (str[ua] == SOH)
                        {
                            startindex = (int)ua;
                            break; 
                        }
                    }
                    // Moves the frame to index 0 and cuts off the bytes before it, so every later
                    // offset counts from SOH. Example: 3 stray bytes before SOH in a 20-byte
                    // buffer leave a 17-byte array.
                    Array.Copy(str, startindex, str, 0, str.Length - startindex);
                    str = (byte[])Utils.CopyArray(str, new byte[str.Length - startindex - 1 + 1]);
                    startindex = 0;
                    // The parsing expects this reply layout: SOH, length, sequence, command, d
                    // data bytes from index 4, 0x04 at 4+d, six status bytes at 5+d, 0x05 at 11+d,
                    // four checksum bytes at 12+d and ETX at 16+d. The first 0x04 at or after
                    // index 4 gives d = startindex.
                    for (ua = 4; ua <= str.Length - 1; ua++)
                    {
                        if (str[ua] == 0x04)//(ETX,EOT)
                        {
                            startindex =(ua - 4);
                            break; 
                        }
                    }
                    if (startindex < 0)
                    {
                        er = "Eroare receptie";
                        MyPort.Close();
                        MyPort = null;
                        return;
                    }
                    

                    int CRC = 0;
                    // Sums bytes 1 through 11+d, from the length byte to the 0x05 byte, which is
                    // the same span BCC covers for outgoing frames; with d = 0 it sums indices 1
                    // to 11.
                    for (int j = 1; j <= startindex + 11; j++)
                    {
                        CRC +=str[j];
                    }
                    S = Conversion.Hex(CRC);
                    StrRet = new byte[6];
                    // The four received checksum bytes fill the first four of StrRet's six places;
                    // the whole array is then overwritten by the status bytes once the check
                    // passes.
                    Array.Copy(str, startindex + 12, StrRet, 0, 4);
                    if(!VerCRC( S, StrRet) )
                    {
                        er = "Eroare CRC";
                        MyPort.Close();
                        MyPort = null;
                        return;
                        
                    }
                    // The six status bytes start right after the 0x04 byte.
                    Array.Copy(str, startindex + 5, StrRet, 0, 6);
                    cStatus = StrRet;
                    // Both tests run, so when bit values 4 and 32 of byte 0 are both set, the
                    // second message is the one left in er.
                    if ((StrRet[0] & 4) == 4) er = "Data nesetata";
                    if ((StrRet[0] & 32) == 32) er = "Eroare comanda sau parola eronata";
                }
                else
                    er = "Eroare Port Comunicatie";

                MyPort.Close();
                MyPort = null;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                // Any exception, including a port that will not open or an index past the end of a
                // short reply, is turned into text in er, and an open port is closed.
                er = Information.Err().Description;
                if (MyPort.IsOpen) MyPort.Close();
                Information.Err().Clear();

            }

        }

        /// <summary>
        /// Sends command 0x61 with no data at 9600 baud and returns the reply's data bytes, decoded
        /// as UTF-8, in CoteTVA. Parsing follows SetDatetime, except that the reply must carry at
        /// least one data byte. CoteTVA is assigned only after the checksum passes, so a receive or
        /// checksum error leaves the caller's value unchanged.
        /// </summary>
        public void CoteTVA(string Com, ref string CoteTVA, ref string er)
        {
            int ua, ub;
            byte[] Snd ;
            SerialPort MyPort = new SerialPort();
            MyPort.BaudRate = (System.Int32)Conversions.ToInteger("9600");
            MyPort.PortName = Com;
            MyPort.Parity = System.IO.Ports.Parity.None;
            MyPort.DataBits = 8;
            MyPort.StopBits = System.IO.Ports.StopBits.One;
            string S="";
            byte[] B = new byte[0];

            Snd = new byte[9+B.Length+1];//0x01 len '' Pass CRC 0x05 ';' 0x03

            // With empty data the frame is 10 bytes long and its length byte is 36.
            Snd = SndCmdWithData(0x61, B, 0);



            er = "";
            Information.Err().Clear();
            try
            {
                MyPort.Open();
                MyPort.Write(Snd, 0, Snd.Length);
                System.Threading.Thread.Sleep(100);//asteptare raspuns aparat
                byte[] str;
                int i = MyPort.BytesToRead;
                string S1 = "";
                byte[] StrRet;

                S = "";
                str = ReadBuf(MyPort);
                i = str.Length;
                if (i > 0)
                {
                    int startindex = 0;
                    for (ua = 0; ua <= str.Length - 1; ua++)
                    {
                        if (str[ua] == SOH)
                        {
                            startindex = (int)ua;
                            break;
                        }
                    }
                    Array.Copy(str, startindex, str, 0, str.Length - startindex);
                    str = (byte[])Utils.CopyArray(str, new byte[str.Length - startindex - 1 + 1]);
                    startindex = 0;
                    for (ua = 4; ua <= str.Length - 1; ua++)
                    {
                        if (str[ua] == 0x04)//(ETX,EOT)
                        {
                            startindex = (ua - 4);
                            break;
                        }
                    }
                    // d must be at least 1 here. A reply whose 0x04 sits at index 4 has no data
                    // and counts as a receive error, as does a reply with no 0x04 from index 4 on.
                    if (startindex < 1)
                    {
                        er = "Eroare receptie";
                        MyPort.Close();
                        MyPort = null;
                        return;
                    }


                    int CRC = 0;
                    for (int j = 1; j <= startindex + 11; j++)
                    {
                        CRC += str[j];
                    }
                    S = Conversion.Hex(CRC);
                    StrRet = new byte[6];
                    Array.Copy(str, startindex + 12, StrRet, 0, 4);
                    if (!VerCRC(S, StrRet))
                    {
                        er = "Eroare CRC";
                        MyPort.Close();
                        MyPort = null;
                        return;

                    }
                    // The data bytes are indices 4 to 3+d; GetString takes d = startindex bytes
                    // starting at index 4.
                    S = Encoding.UTF8.GetString(str, 4, startindex);
                    CoteTVA = S;
                   
                    Array.Copy(str, startindex + 5, StrRet, 0, 6);
                    cStatus = StrRet;
                    // This er text does not undo the CoteTVA result that was already set above.
                    if ((StrRet[0] & 2) == 2) er = "Rulati Raport Z";

                }
                else
                    er = "Eroare Comunicatie";
                MyPort.Close();
                MyPort = null;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                er = Information.Err().Description;
                if (MyPort.IsOpen) MyPort.Close();
                Information.Err().Clear();

            }

        }


        /// <summary>
        /// Maps bit values of status byte 2 to a message, testing bit 1 first, then 2, then 4, and
        /// returns the first match; an empty string means none of the three is set. Bits 1 and 4
        /// give the same text. Example: byte 2 = 6 has bit 2 set before bit 4 is tested, so the
        /// result is " - hartie insuficienta!".
        /// </summary>
        private string SECR(byte[] ST)
        {
            if ((ST[2] & 1) == 1) return " - Lipsa hartie!";
            if ((ST[2] & 2) == 2) return " - hartie insuficienta!";
            if ((ST[2] & 4) == 4) return " - Lipsa hartie!";
            return "";
        }

        
        /// <summary>
        /// Sends command 0x27 with no data at 115200 baud. It reports in er whether the reply
        /// arrived and passed its checksum, and also reports bit value 1 of status byte 2. Parsing
        /// follows SetDatetime, except for the 0x04 search noted below.
        /// </summary>
        public void CancelNonFiscalMode(string Com, ref string er)
        {
            int ua, ub;
            byte[] Snd ;
            SerialPort MyPort = new SerialPort();
         
            MyPort.BaudRate = (System.Int32)Conversions.ToInteger("115200");
            MyPort.PortName = Com;
            MyPort.Parity = System.IO.Ports.Parity.None;
            MyPort.DataBits = 8;
            MyPort.StopBits = System.IO.Ports.StopBits.One;
            string S = "";
            byte[] B = new byte[0];

            Snd = new byte[9 + B.Length + 1];//0x01 len '' Pass CRC 0x05 ';' 0x03

            Snd = SndCmdWithData(0x27, B, 0);



            er = "";
            Information.Err().Clear();
            try
            {
                MyPort.Open();
                MyPort.Write(Snd, 0, Snd.Length);
                System.Threading.Thread.Sleep(50);//asteptare raspuns aparat
                byte[] str;
                int i = MyPort.BytesToRead;
                string S1 = "";
                byte[] StrRet;

                S = "";
                str = ReadBuf(MyPort);
                i = str.Length;
                if (i > 0)
                {
                    int startindex = 0;
                    for (ua = 0; ua <= str.Length - 1; ua++)
                    {
                        if (str[ua] == SOH)
                        {
                            startindex = (int)ua;
                            break;
                        }
                    }
                    Array.Copy(str, startindex, str, 0, str.Length - startindex);
                    str = (byte[])Utils.CopyArray(str, new byte[str.Length - startindex - 1 + 1]);
                    startindex = 0;
                    // This search starts at index 1, not 4, so a 0x04 at index 1 to 3 gives
                    // startindex -3 to -1, which the check below reports as a communication error.
                    for (ua = 1; ua <= str.Length - 1; ua++)
                    {
                        if (str[ua] == 0x04)//(ETX,EOT)
                        {
                            startindex = (ua - 4);
                            break;
                        }
                    }
                    if (startindex < 0)
                    {
                        er = "Eroare comunicatie";
                        MyPort.Close();
                        MyPort = null;
                        return;
                    }


                    int CRC = 0;
                    for (int j = 1; j <= startindex + 11; j++)
                    {
                        CRC += str[j];
                    }
                    S = Conversion.Hex(CRC);
                    StrRet = new byte[6];
                    Array.Copy(str, startindex + 12, StrRet, 0, 4);
                    if (!VerCRC(S, StrRet))
                    {
                        er = "Eroare CRC";
                        MyPort.Close();
                        MyPort = null;
                        return;

                    }
                    Array.Copy(str, startindex + 5, StrRet, 0, 6);
                    cStatus = StrRet;
                    // Tests the same bit that SECR reports first.
                    if ((StrRet[2] & 1) == 1)
                    {
                        er = "Lipsa hartie";
                        MyPort.Close();
                        MyPort = null;
                        return;
                    }

                }
                else
                    er = "Eroare Comunicatie";
                MyPort.Close();
                MyPort = null;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                er = Information.Err().Description;
                if (MyPort.IsOpen) MyPort.Close();
                Information.Err().Clear();

            }
        }
        /// <summary>
        /// Sends command 0x68 carrying the user number and password as "user,psw" at 9600 baud.
        /// Parsing matches CancelNonFiscalMode, and bit value 2 of status byte 1 sets er.
        /// </summary>
        public void ResetUser(string Com,int user, string psw, ref string er)
        {
            int ua,ub;
            byte[] Snd ;
            SerialPort MyPort = new SerialPort();

            MyPort.BaudRate =(System.Int32) Conversions.ToInteger("9600");
            MyPort.PortName = Com;
            MyPort.Parity = System.IO.Ports.Parity.None;
            MyPort.DataBits = 8;
            MyPort.StopBits = System.IO.Ports.StopBits.One;

            string S = "";
            // Conversion.Str puts a leading space before a non-negative number, so Trim is needed:
            // user 2 with password x gives "2,x".
            S = Strings.Trim(Conversion.Str(user)) + "," + psw;
            byte[] B = Encoding.UTF8.GetBytes(S);

            Snd = new byte[9 + B.Length + 1];//0x01 len '' Pass CRC 0x05 ';' 0x03

            Snd = SndCmdWithData(0x68, B, 0);



            er = "";
            Information.Err().Clear();
            try
            {
                MyPort.Open();
                MyPort.Write(Snd, 0, Snd.Length);
                System.Threading.Thread.Sleep(50);//asteptare raspuns aparat
                byte[] str;
                int i = MyPort.BytesToRead;
                string S1 = "";
                byte[] StrRet;

                S = "";
                str =ReadBuf(MyPort);
                i = str.Length;
                if (i > 0)
                {
                    int startindex = 0;
                    for (ua = 0; ua <= str.Length - 1; ua++)
                    {
                        if (str[ua] == SOH)
                        {
                            startindex = (int)ua;
                            break;
                        }
                    }
                    Array.Copy(str, startindex, str, 0, str.Length - startindex);
                    str = (byte[])Utils.CopyArray(str, new byte[str.Length - startindex - 1 + 1]);
                    startindex = 0;
                    for (ua = 1; ua <= str.Length - 1; ua++)
                    {
                        if (str[ua] == 0x04)//(ETX,EOT)
                        {
                            startindex = (ua - 4);
                            break;
                        }
                    }
                    if (startindex < 0)
                    {
                        er = "Eroare comunicatie";
                        MyPort.Close();
                        MyPort = null;
                        return;
                    }


                    int CRC = 0;
                    for (int j = 1; j <= startindex + 11; j++)
                    {
                        CRC += str[j];
                    }
                    S = Conversion.Hex(CRC);
                    StrRet = new byte[6];
                    Array.Copy(str, startindex + 12, StrRet, 0, 4);
                    if (!VerCRC(S, StrRet))
                    {
                        er = "Eroare CRC";
                        MyPort.Close();
                        MyPort = null;
                        return;

                    }
                    Array.Copy(str, startindex + 5, StrRet, 0, 6);
                    cStatus = StrRet;
                    if ((StrRet[1] & 2) == 2) er = "Comanda Invalida";

                }
                else
                    er = "Eroare Comunicatie";
                MyPort.Close();
                MyPort = null;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                er = Information.Err().Description;
                if (MyPort.IsOpen) MyPort.Close();
                Information.Err().Clear();

            }
        }



        /// <summary>
        /// Sends command 0x5a with the single data byte "0", retries when the reply is empty or a
        /// lone 0x15, and stores reply field 4 in NUI. The reply needs at least 20 data bytes and
        /// five comma-separated fields. When it has them, the status bytes go to cStatus and three
        /// status bits choose er in a fixed order.
        /// </summary>
        public void DiagnosticECR(string Com, ref string er)
        {
            int ua, ub;
            byte[] Snd= new byte[11];
            SerialPort MyPort = new SerialPort();
            MyPort.BaudRate = (System.Int32)Conversions.ToInteger("115200");
            MyPort.PortName = Com;
            MyPort.Parity = System.IO.Ports.Parity.None;
            MyPort.DataBits = 8;
            MyPort.StopBits = System.IO.Ports.StopBits.One;


            string S = "0";
            byte[] B = Encoding.UTF8.GetBytes(S);

            Snd = new byte[9 + B.Length + 1];//0x01 len '' Pass CRC 0x05 ';' 0x03

            // One data byte makes an 11-byte frame, which matches the fixed count of 11 passed to
            // Write in the loop below.
            Snd = SndCmdWithData(0x5a, B, 0);



            er = "";
            Information.Err().Clear();
            try
            {
                MyPort.Open();
                
                byte[] str;
                int i;
                string S1 = "";
                int nr = 0;

                // Makes up to three attempts: each writes the frame, waits 50 ms and reads, and a
                // further 400 ms pause separates the attempts. After the third empty or 0x15 reply
                // the method gives up with "Eroare Comunicatie".
                while (true)
                {
                    MyPort.Write(Snd, 0, 11);
                    System.Threading.Thread.Sleep(50);
                    i = (int)MyPort.BytesToRead;
                    S1 = "";
                    S = "";
                    str = ReadBuf(MyPort);
                    i = str.Length;
                    // Any reply that is not empty and not exactly the single byte 0x15 ends the
                    // loop, even one that later fails parsing.
                    if (!(i == 1 && str[0] == 0x15) && i != 0) break;//retransmit
                    nr++;
                    if (nr >= 3)
                    {
                        MyPort.Close();
                        MyPort = null;
                        er = "Eroare Comunicatie";
                        return;
                    }
                    System.Threading.Thread.Sleep(400);
                }

                if (i > 0)
                {
                    int startindex =0;
                    
                    // No SOH alignment is done here, so offsets count from index 0 of the buffer
                    // as received. The loop does not stop at a match, so the last 0x04 at or after
                    // index 4 sets d.
                    for (ua = 4; ua <= str.Length - 1; ua++)
                    {
                        if (str[ua] == 0x04)//(ETX,EOT)
                            startindex =(ua - 4);
                    }
                    // Replies with fewer than 20 data bytes, or with no 0x04, are rejected.
                    if (startindex < 20)
                    {
                        er = "Eroare receptie";
                        MyPort.Close();
                        MyPort = null;
                        return;
                    }

                    
                    int CRC = 0;
                    for (int j = 1; j <= startindex + 11; j++)
                    {
                        CRC += str[j];
                    }
                    S = Conversion.Hex(CRC);
                    byte[] StrRet = new byte[6];
                    Array.Copy(str, startindex + 12, StrRet, 0, 4);
                    if (!VerCRC(S, StrRet))
                    {
                        er = "Eroare CRC";
                        MyPort.Close();
                        MyPort = null;
                        return;

                    }
                    S = Encoding.UTF8.GetString(str, 4, startindex);
                    // Split keeps empty fields, so "a,,b" gives three entries.
                    string[] Valori = Strings.Split(S, ",", -1, Microsoft.VisualBasic.CompareMethod.Binary);
                    if (Valori.Length > 4)
                    {
                        NUI = Valori[4];
                        Array.Copy(str, startindex + 5, StrRet, 0, 6);
                        cStatus = StrRet;
                        // Only one message is kept: the command-error bit wins over the FM bit,
                        // which wins over the password bit.
                        if ((StrRet[0] & 32) == 32) er = "Eroare Comanda";
                        else if ((StrRet[5] & 1) == 1) er = "FM plina";
                        else if ((StrRet[1] & 64) == 64) er = "Password gresit";
                    }
                    else
                        er = "Eroare Raspuns";

                }
                else
                    er = "Eroare Comunicatie";
                MyPort.Close();
                MyPort = null;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                er = Information.Err().Description;
                if (MyPort.IsOpen) MyPort.Close();
                Information.Err().Clear();

            }
        }
        /// <summary>
        /// Sends the fixed frame for command 0x6e, using the same retry loop as DiagnosticECR. It
        /// fills Card, Cash, NrZ, ID and NrInv from a reply that has at least 100 data bytes and
        /// twelve comma-separated fields.
        /// </summary>
        public void StatusECR(string Com, ref string er)
        {
            int ua,ub;
            byte[] Snd= new byte[11];
            SerialPort MyPort = new SerialPort();

            MyPort.BaudRate = (System.Int32)Conversions.ToInteger("115200");
            MyPort.PortName = Com;
            MyPort.Parity = System.IO.Ports.Parity.None;
            MyPort.DataBits = 8;
            MyPort.StopBits = System.IO.Ports.StopBits.One;
            Snd = SndCmd(0x6e);
  


            er = "";
            Information.Err().Clear();
            try
            {
                MyPort.Open();
                byte[] str;
                int i;
                string S1 = "";
                string S = "";
                int nr = 0;
                while (true)
                {

                    MyPort.Write(Snd, 0, 11);
                    System.Threading.Thread.Sleep(50);

                
                    i = (int)MyPort.BytesToRead;
                    S1 = "";
                    S = "";
                    str = ReadBuf(MyPort);
                    i = str.Length;


                    if (!(i == 1 && str[0] == 0x15) && i != 0) break;//retransmit
                    nr++;
                    if (nr >= 3)
                    {
                        MyPort.Close();
                        MyPort = null;
                        er = "Eroare Comunicatie";
                        return;
                    }
                    System.Threading.Thread.Sleep(400);

                }


                if (i > 0)
                {
                    int startindex = 0;
                   
                    for (ua = 4; ua <= str.Length - 1; ua++)
                    {
                        if (str[ua] == 0x04)//(ETX,EOT)
                            startindex = (ua - 4);
                    }
                    // At least 100 data bytes are required; a shorter reply, or one without 0x04,
                    // is a receive error.
                    if (startindex < 100)
                    {
                        er = "Eroare receptie";
                        MyPort.Close();
                        MyPort = null;
                        return;
                    }

                    
                    int CRC = 0;
                    for (int j = 1; j <= startindex + 11; j++)
                    {
                        CRC += str[j];
                    }
                    S = Conversion.Hex(CRC);
                    byte[] StrRet = new byte[6];
                    Array.Copy(str, startindex + 12, StrRet, 0, 4);
                    if (!VerCRC(S, StrRet))
                    {
                        er = "Eroare CRC";
                        MyPort.Close();
                        MyPort = null;
                        return;

                    }
                    // cStatus is set before the field count is checked, so it is updated even when
                    // er becomes "Eroare Raspuns".
                    Array.Copy(str, startindex + 5, StrRet, 0, 6);
                    cStatus = StrRet;
                    S = Encoding.UTF8.GetString(str, 4, startindex);
                    string[] Valori = Strings.Split(S, ",", -1, Microsoft.VisualBasic.CompareMethod.Binary);
                    if (Valori.Length > 11)
                    {
                        // Conversion.Int drops any fraction before the division, so a field
                        // "12345" gives 123.45 and "12345.9" gives the same.
                        Card = Conversions.ToDecimal(Operators.DivideObject(Conversion.Int((object)Valori[1]), 100));
                        Cash = Conversions.ToDecimal(Operators.DivideObject(Conversion.Int((object)Valori[2]), 100));
                        // ToLong throws on text that is not a number. The catch then puts that
                        // message in er, and Card and Cash may already be set by then.
                        NrZ = Conversions.ToLong(Valori[9]);
                        ID = Conversions.ToLong(Valori[10]);
                        NrInv = Conversions.ToLong(Valori[11]);
                        // The FM bit wins over the password bit; the command-error bit is not
                        // tested here.
                        if ((StrRet[5] & 1) == 1) er = "FM plina"; else if ((StrRet[1] & 64) == 64) er = "Password gresit";
                    }
                    else
                        er = "Eroare Raspuns";

                }
                else
                    er = "Eroare Comunicatie";
                MyPort.Close();
                MyPort = null;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                er = Information.Err().Description;
                if (MyPort.IsOpen) MyPort.Close();
                Information.Err().Clear();

            }
        }


        /// <summary>
        /// Sends the fixed frame for command 0x45 at 9600 baud with no retries, then sets NrZ from
        /// reply field 0 and Cash from field 2. Parsing follows SetDatetime. cStatus is set from
        /// any reply that passes the checksum, even one with no data.
        /// </summary>
        public void RapZ(string Com, ref string er)
        {
            int ua, ub;
            byte[] Snd = new byte[11];
            SerialPort MyPort = new SerialPort();
            MyPort.BaudRate = (System.Int32)Conversions.ToInteger("9600");
            MyPort.PortName = Com;
            MyPort.Parity = System.IO.Ports.Parity.None;
            MyPort.DataBits = 8;
            MyPort.StopBits = System.IO.Ports.StopBits.One;

            Snd = SndCmd(0x45);
            er = "";
            Information.Err().Clear();
            try
            {
                MyPort.Open(); 
                MyPort.Write(Snd, 0, 11);
                System.Threading.Thread.Sleep(100);//asteptare raspuns aparat
                byte[] str;
                int i = MyPort.BytesToRead;
                string S1 = "";
                string S = "";
                str = ReadBuf(MyPort);
        
                if (str.Length > 0)
                {
                    int startindex = 0;
                    for (ua = 0; ua <= (str.Length - 1); ua++)
                    {
                        if (str[ua] == SOH)
                        {
                            startindex = (int)ua;
                            break;
                        }
                    }
                    Array.Copy(str, startindex, str, 0, str.Length - startindex);
                    str = (byte[])Utils.CopyArray(str, new byte[str.Length - startindex - 1 + 1]);
                    startindex = 0;
                    for (ua = 4; ua <= str.Length - 1; ua++)
                    {
                        if (str[ua] == 0x04)//(ETX,EOT)
                        {
                            startindex =(ua - 4);
                            break; 
                        }
                    }
                    if (startindex < 0)
                    {
                        er = "Eroare receptie";
                        MyPort.Close();
                        MyPort = null;
                        return;
                    }
                    

                    int CRC = 0;
                    for (int j = 1; j <= startindex + 11; j++)
                    {
                        CRC +=str[j];
                    }
                    S = Conversion.Hex(CRC);
		            byte[] StrRet = new byte[6];
                    Array.Copy(str, startindex + 12, StrRet, 0, 4);
                    if(!VerCRC( S, StrRet) )
                    {
                        er = "Eroare CRC";
                        MyPort.Close();
                        MyPort = null;
                        return;
                        
                    }
                    S = Encoding.UTF8.GetString(str, 4, startindex);
                    // An empty data part (d = 0) means no values are read and er is set.
                    if (Operators.CompareString(S, "", false) != 0)
                    {
                        string[] Valori = Strings.Split(S, ",", -1, Microsoft.VisualBasic.CompareMethod.Binary);
                        // The field count is not checked, so a reply with fewer than three fields
                        // throws here. The catch turns that into er text and leaves Cash and NrZ
                        // unchanged.
                        Cash = Conversions.ToDecimal(Operators.DivideObject(Conversion.Int((object)Valori[2]), 100));
                        NrZ = Conversions.ToLong(Valori[0]);

                    }
                    else//response empty
                        er = "Eroare";
		            Array.Copy(str, startindex + 5, StrRet, 0, 6);
		            cStatus = StrRet;

                }
                else
                    er = "eroare comunicatie";
                MyPort.Close();
                MyPort = null;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                er = Information.Err().Description;
                MyPort.Close();
                Information.Err().Clear();

            }

        }


        /// <summary>
        /// Sends command 0x4c with data "T" and fills its ref parameters from the reply. BonDeschis
        /// is true when field 0 is nonzero, NrItem gets the item count, amount and Tender are
        /// divided by 100, and Remainder is field 4 unscaled. The parameters are written only after
        /// the reply passes its checksum and has at least five fields; a conversion that throws
        /// part way leaves the earlier ones written.
        /// </summary>
        public void FRStatus(string Com, ref bool BonDeschis, ref int NrItem, ref decimal amount, ref decimal Tender, ref decimal Remainder, ref string er)
        {
            int ua, ub;
            byte[] Snd = new byte[0];
            SerialPort MyPort = new SerialPort();

            MyPort.BaudRate = (System.Int32)Conversions.ToInteger("115200");
            MyPort.PortName = Com;
            MyPort.Parity = System.IO.Ports.Parity.None;
            MyPort.DataBits = 8;
            MyPort.StopBits = System.IO.Ports.StopBits.One;
            string S = "T";
            byte[] B = Encoding.UTF8.GetBytes(S);

            Snd = new byte[9 + B.Length + 1];//0x01 len '' Pass CRC 0x05 ';' 0x03

            Snd = SndCmdWithData(0x4c, B, 0);


            er = "";
            Information.Err().Clear();
            try
            {
                MyPort.Open(); 
                // No pause follows the write, because ReadBuf polls every 30 ms until ETX arrives
                // or a second passes without data.
                MyPort.Write(Snd, 0, Snd.Length);
                byte[] str;
                int i = MyPort.BytesToRead;
                string S1 = "";

                S = "";
                str = ReadBuf(MyPort);
                i = str.Length;
                if (i > 0)
                {
                    int startindex = 0;
                    // As in DiagnosticECR, the buffer is not aligned on SOH, and the last 0x04
                    // from index 4 on sets d, which must be at least 1.
                    for (ua = 4; ua <= str.Length - 1; ua++)
                    {
                        if (str[ua] == 0x04)//(ETX,EOT)
                            startindex = (ua - 4);
                    }
                    if (startindex < 1)
                    {
                        er = "Eroare receptie";
                        MyPort.Close();
                        MyPort = null;
                        return;
                    }


                    int CRC = 0;
                    for (int j = 1; j <= startindex + 11; j++)
                    {
                        CRC += str[j];
                    }
                    S = Conversion.Hex(CRC);
                    byte[] StrRet = new byte[6];
                    Array.Copy(str, startindex + 12, StrRet, 0, 4);
                    if (!VerCRC(S, StrRet))
                    {
                        er = "Eroare CRC";
                        MyPort.Close();
                        MyPort = null;
                        return;

                    }
                    S = Encoding.UTF8.GetString(str, 4, startindex);
                    string[] Valori = Strings.Split(S, ",", -1, Microsoft.VisualBasic.CompareMethod.Binary);
                    // Field 4 is read below, so five fields are required.
                    if (Valori.Length > 4)
                    {
                        // Any value other than 0 in field 0, including a negative one, makes
                        // BonDeschis true; a field that is not numeric throws into the catch.
                        BonDeschis = Conversions.ToBoolean(Interaction.IIf(Conversions.ToDouble(Valori[0]) == 0, false, true));
                        NrItem = Conversions.ToInteger(Valori[1]);
                        // Example: field 2 = "2550" gives amount 25.5.
                        amount = (decimal)(Conversions.ToDouble(Valori[2]) / 100);
                        Tender = (decimal)(Conversions.ToDouble(Valori[3]) / 100);
                        // Unlike amount and Tender, field 4 is converted as it is, with no
                        // division by 100.
                        Remainder = Conversions.ToDecimal(Valori[4]);


                        Array.Copy(str, startindex + 5, StrRet, 0, 6);
                        cStatus = StrRet;
                        if ((StrRet[0] & 32) == 32) er = "Eroare Comanda";
                    }
                    else
                        er = "Eroare Receptie";

                }
                else
                    er = "Eroare Comunicatie";
                MyPort.Close();
                MyPort = null;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                er = Information.Err().Description;
                if (MyPort.IsOpen) MyPort.Close();
                Information.Err().Clear();

            }
        }

      
       

        /// <summary>
        /// Collects a reply by polling BytesToRead every 30 ms and appending each chunk to a
        /// growing array. It returns at once when the buffer ends with byte 3. Otherwise it returns
        /// whatever it has, possibly nothing, after a pause with no incoming bytes that DateDiff
        /// counts as at least one second. Each chunk resets that timer, so a device that keeps
        /// sending keeps the loop running.
        /// </summary>
        private byte[] ReadBuf(SerialPort Sp)
        {
          byte[] Buff=new byte[0];
          byte[] TmpBuff;
          int c=0;
          int cBuff;
	
	
          bool wait_complete;
          DateTime  t0 = DateAndTime.Now;
          int i = 0;
          wait_complete = false;
	      while (!wait_complete  ){
	    
		        c =Sp.BytesToRead;
		        if (c>0){
			        cBuff=Buff.Length;
                    TmpBuff=new byte[c-1+1];
			        Sp.Read(TmpBuff, 0, c);
                    // Skips the sync bytes (22) a busy device sends ahead of its reply: only the
                    // bytes after them are added to Buff, so a chunk made only of 22 adds nothing.
                    for (i = 0; i <= TmpBuff.Length - 1; i++)
                    if(TmpBuff[i]!=22)
                        break; 
			        // Grows Buff by the chunk minus its skipped leading bytes; CopyArray keeps the
			        // old contents at the front.
			        Buff = (byte[])Microsoft.VisualBasic.CompilerServices.Utils.CopyArray((Array)Buff, (Array)new byte[cBuff + c - i]);
                    Array.Copy(TmpBuff, i, Buff, cBuff, c - i);
                    t0 = DateAndTime.Now;
                    // Only the last byte is tested, so an ETX followed by more bytes in the same
                    // chunk does not end the read.
                    if (Buff.Length > 0 && Buff[Buff.Length - 1] == 3)//if last char is ETX,exit
                        return Buff;
                
		        }
		        else//if serial buffer empty
                { //timeout after one second
			        // DateDiff with "s" returns whole seconds as a long, so > 0.9 means a value of
			        // 1 or more.
			        if (DateAndTime.DateDiff("s", t0, DateAndTime.Now, FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1) > 0.9) wait_complete = true;
		        }
		        System.Threading.Thread.Sleep(30);//Check every 30ms

	        }  
            return Buff;
        }

        /// <summary>
        /// Sends the fixed frame for command 0x6f at 115200 baud. After the same SOH alignment and
        /// checksum test as RapZ, it stores the reply's status bytes in cStatus. er stays empty
        /// unless the exchange itself fails.
        /// </summary>
        public void RapZeroArt(string Com, ref string er)
        {
            int ua,ub;
            byte[] Snd = new byte[0];
            SerialPort MyPort = new SerialPort();
            MyPort.BaudRate = (System.Int32)Conversions.ToInteger("115200");
            MyPort.PortName = Com;
            MyPort.Parity = System.IO.Ports.Parity.None;
            MyPort.DataBits = 8;
            MyPort.StopBits = System.IO.Ports.StopBits.One;

            Snd = SndCmd(0x6f);
            er = "";
            Information.Err().Clear();
            try
            {
                MyPort.Open();
                MyPort.Write(Snd, 0, 11);
                System.Threading.Thread.Sleep(50);//asteptare raspuns aparat
                byte[] str;
                int i = MyPort.BytesToRead;
                string S1 = "";
                string S = "";
                str = ReadBuf(MyPort);
                if (str.Length > 0)
                {
                    int startindex = 0;
                    for (ua = 0; ua <= (str.Length - 1); ua++)
                    {
                        if (str[ua] == SOH)
                        {
                            startindex = (int)ua;
                            break;
                        }
                    }
                    Array.Copy(str, startindex, str, 0, str.Length - startindex);
                    str = (byte[])Utils.CopyArray(str, new byte[str.Length - startindex - 1 + 1]);
                    startindex = 0;
                    for (ua = 4; ua <= str.Length - 1; ua++)
                    {
                        if (str[ua] == 0x04)//(ETX,EOT)
                        {
                            startindex = (ua - 4);
                            break;
                        }
                    }
                    if (startindex < 0)
                    {
                        er = "Eroare receptie";
                        MyPort.Close();
                        MyPort = null;
                        return;
                    }


                    int CRC = 0;
                    for (int j = 1; j <= startindex + 11; j++)
                    {
                        CRC += str[j];
                    }
                    S = Conversion.Hex(CRC);
                    byte[] StrRet = new byte[6];
                    Array.Copy(str, startindex + 12, StrRet, 0, 4);
                    if (!VerCRC(S, StrRet))
                    {
                        er = "Eroare CRC";
                        MyPort.Close();
                        MyPort = null;
                        return;

                    }
                    S = Encoding.UTF8.GetString(str, 4, startindex);

                    Array.Copy(str, startindex + 5, StrRet, 0, 6);
                    cStatus = StrRet;

                }
                else
                    er = "Eroare Comunicatie";
                MyPort.Close();
                MyPort = null;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                er = Information.Err().Description;
                if (MyPort.IsOpen) MyPort.Close();
                Information.Err().Clear();

            }

        }
    }
}
