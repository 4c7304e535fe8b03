/*
 * Two records, BiletCasa and Cursa, are converted to and from compact byte records. Serialize
 * passes each property in a fixed order to datelogfunc.GetBytes in a scratch buffer and appends a
 * two-byte checksum of the byte sum. Deserialize reads the same order with datelogfunc.SetValue,
 * and each call advances a shared ref index. That order is the wire format, so each
 * Serialize/Deserialize pair must change together. Deserialize catches failures, stores the
 * message in Error and returns the partly filled object. Cursa also keeps BiletCasa items in
 * Articole, which is not part of its byte record, and raises PropertyChanged when its ids and
 * dates are set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Reflection;
using System.ComponentModel;
using DaisyLib;


namespace ECRData
{
    /// <summary>
    /// Record whose byte layout depends on TipBilet: a core group of fields is always present,
    /// later groups are optional trailers or appear only for Abonament or ValidareAbonament, as
    /// laid out in Deserialize.
    /// </summary>
    public class BiletCasa
    {
        /// <summary>
        /// Stored as the very first byte of the record and cast directly to and from a byte, so it
        /// does not go through the four-byte enum path in datelogfunc.
        /// </summary>
        public BiletCasaTip TipBilet { get; set; }

        public byte sver { get; set; }
        public DateTime DataOra { get; set; }
        public int IdCasier { get; set; }
        public int IdTras { get; set; }
        public int IdPlec { get; set; }
        public int IdSos { get; set; }
        /// <summary>
        /// Nullable ints take a flag byte plus four payload bytes on the wire, even when null, so
        /// the record width does not depend on them being set.
        /// </summary>
        public int? IdAbo { get; set; }
        public int? IdTipLeg { get; set; }
        public int NrZ { get; set; }
        public int NrBilet { get; set; }
        public decimal Pret { get; set; }
        public decimal Discount { get; set; }
        public String DiscountNume { get; set; }
        public decimal Incasat { get; set; }
        public decimal TVACota { get; set; }
        public decimal TVAValoare { get; set; }
        public bool Rezervare { get; set; }
        public DateTime? DataCursa { get; set; }
        public TimeSpan? OraCursa { get; set; }
        public string LocCursa { get; set; }
        public bool PrePayIncarc { get; set; }
        public bool PrePayPlata { get; set; }
        /// <summary>
        /// Depends only on PrePayPlata, not on TipBilet.
        /// </summary>
        public bool BonFiscal { get { return !PrePayPlata; } }
        public bool PortofelTran { get { return PrePayIncarc || PrePayPlata; } }
        // compatibitate ctv
        public String Trasee { get; set; }
        /// <summary>
        /// Trasee through DejaSalvat are serialized only when TipBilet is Abonament; for other
        /// types they keep their defaults after Deserialize.
        /// </summary>
        public int NrCal { get; set; }
        public DateTime? DeLa { get; set; }
        public DateTime? PanaLa { get; set; }
        public DateTime? DeLa2 { get; set; }
        public DateTime? PanaLa2 { get; set; }
        public int? CalZiTras { get; set; }
        public bool SaDu { get; set; }
        public bool CuSc { get; set; }
        public String NrZileText { get; set; }
        public bool DejaSalvat { get; set; }
        public byte TipPlata { get; set; }
        public byte Byte1 { get; set; }
        public int Position { get; set; }
        public string CardInvalid { get; set; }

        public string SerieCard { get; set; }
        public string DumpCard { get; set; }
        public bool Validare3 { get; set; }
        public byte WriteCardErr { get; set; }
        public byte BiletCardCali { get; set; }
        /// <summary>
        /// True only for a Normal ticket that carries an IdAbo; any other TipBilet gives false even
        /// when IdAbo is set.
        /// </summary>
        public bool BiletCard { get { if (this.TipBilet == BiletCasaTip.Normal && this.IdAbo.HasValue) return true; else return false; } }
        /// <summary>
        /// Sets Position to -1; the other assignments repeat the values the fields would already
        /// have.
        /// </summary>
        public BiletCasa()
        {
            Rezervare = false;
            this.Position = -1;
            PrePayIncarc = false;
            PrePayPlata = false;
            DejaSalvat = false;
            TipPlata = 0;
            WriteCardErr = (byte)0;
        }

        /// <summary>
        /// Extern is excluded first, so it gives false even with PrePayIncarc set; any other type
        /// gives true if it is Normal, Abonament or CtvCard, or if PrePayIncarc is set.
        /// </summary>
        public bool BonCasa
        {
            get
            {
                if (TipBilet == BiletCasaTip.Extern)
                    return false;
                bool b = (TipBilet == BiletCasaTip.Normal || TipBilet == BiletCasaTip.Abonament || TipBilet == BiletCasaTip.CtvCard || PrePayIncarc);
                return b;
            }
        }

        public String Error { get; set; }
        /// <summary>
        /// Reads one record starting at index; len is the whole record length including the two
        /// trailing checksum bytes and gates the optional trailers. On return index points at the
        /// checksum, not past it.
        /// </summary>
        public static BiletCasa Deserialize(ref byte[] buf, ref int index, int len)
        {
            BiletCasa my = new BiletCasa();
            try
            {
                int startindex = index;
                Byte b0 = buf[index];
                my.TipBilet = (BiletCasaTip)b0;
                index++;

                // Each call decodes one property at index and moves index past its encoded width,
                // so the sequence must match Serialize exactly.
                datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("sver"), 0, ref buf, ref index);
                datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("DataOra"), 0, ref buf, ref index);
                datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("IdCasier"), 0, ref buf, ref index);
                datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("IdTras"), 0, ref buf, ref index);
                datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("IdPlec"), 0, ref buf, ref index);
                datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("IdSos"), 0, ref buf, ref index);
                // The helpers ignore the 4 for TimeSpan: this field takes a null flag plus three
                // bytes for hours, minutes and seconds.
                datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("OraCursa"), 4, ref buf, ref index);
                datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("IdAbo"), 0, ref buf, ref index);
                datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("IdTipLeg"), 0, ref buf, ref index);
                datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("NrZ"), 0, ref buf, ref index);
                datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("NrBilet"), 0, ref buf, ref index);
                datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("Pret"), 0, ref buf, ref index);
                datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("Discount"), 0, ref buf, ref index);
                datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("Incasat"), 0, ref buf, ref index);
                datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("TVACota"), 0, ref buf, ref index);
                datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("TVAValoare"), 0, ref buf, ref index);
                // Trailer guard: a group is read only while fewer than len - 2 bytes have been
                // consumed, so shorter records that lack it still parse. Example: len 80 with 70
                // bytes read gives 70 < 78, so the group is read; at 78 only the checksum remains.
                if ((index - startindex) < (len - 2))
                {
                    datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("Rezervare"), 0, ref buf, ref index);
                    datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("DataCursa"), 0, ref buf, ref index);
                    datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("LocCursa"), 0, ref buf, ref index);
                }
                // DiscountNume is 0-terminated text, so its width varies with its content.
                if ((index - startindex) < (len - 2))
                {
                    datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("DiscountNume"), 0, ref buf, ref index);
                }
                if ((index - startindex) < (len - 2))
                {
                    datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("PrePayIncarc"), 0, ref buf, ref index);
                    datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("PrePayPlata"), 0, ref buf, ref index);
                }
                // This block has no length guard, so an Abonament record must contain it.
                if (my.TipBilet == BiletCasaTip.Abonament)
                {
                    datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("Trasee"), 0, ref buf, ref index);
                    datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("NrCal"), 0, ref buf, ref index);
                    datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("DeLa"), 0, ref buf, ref index);
                    datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("PanaLa"), 0, ref buf, ref index);
                    datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("DeLa2"), 0, ref buf, ref index);
                    datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("PanaLa2"), 0, ref buf, ref index);
                    datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("CalZiTras"), 0, ref buf, ref index);
                    datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("SaDu"), 0, ref buf, ref index);
                    datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("CuSc"), 0, ref buf, ref index);
                    datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("NrZileText"), 0, ref buf, ref index);
                    datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("DejaSalvat"), 0, ref buf, ref index);
                }
                if ((index - startindex) < (len - 2))
                {                    
                    datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("TipPlata"), 0, ref buf, ref index);
                }
                // ValidareAbonament and Abonament trailers both carry WriteCardErr and DumpCard
                // but in different orders; each step is guarded separately, so a record may end
                // after any of them.
                if (my.TipBilet == BiletCasaTip.ValidareAbonament)
                {
                    if ((index - startindex) < (len - 2))
                    {
                        datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("CardInvalid"), 0, ref buf, ref index);
                    }
                    if ((index - startindex) < (len - 2))
                    {
                        datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("DumpCard"), 0, ref buf, ref index);
                        datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("Validare3"), 0, ref buf, ref index);
                    }
                    if ((index - startindex) < (len - 2))
                    {
                        datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("WriteCardErr"), 0, ref buf, ref index);
                    }
                } else if (my.TipBilet == BiletCasaTip.Abonament)
                {
                    if ((index - startindex) < (len - 2))
                    {
                        datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("WriteCardErr"), 0, ref buf, ref index);
                    }
                    if ((index - startindex) < (len - 2))
                    {
                        datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("DumpCard"), 0, ref buf, ref index);
                    }
                }
                // BiletCardCali is the last optional byte for every type.
                if ((index - startindex) < (len - 2))
                    datelogfunc.SetValue(my, typeof(BiletCasa).GetProperty("BiletCardCali"), 0, ref buf, ref index);

                // Checksum is the plain sum of the record's bytes from startindex; its low and
                // high bytes are compared with the two bytes that follow the fields. Example: sum
                // 1000 gives 232 and 3. The byte casts keep only the low 16 bits of the sum.
                int crc, i;
                crc = 0;
                for (i = startindex; i < index; i++) crc = crc + buf[i];
                byte[] crcb = new byte[2];
                crcb[0] = (byte)(crc % 256);
                crcb[1] = (byte)((crc - crcb[0]) / 256);
                if (buf[index] != crcb[0] || buf[index + 1] != crcb[1])
                    throw new Exception("Bilet: crc error");
            }
            catch (Exception e)
            {
                // Any failure, such as a read past the buffer end or an impossible date, ends
                // parsing here; fields read before it keep their values.
                my.Error = e.Message;
            }
            return my;
        }

        /// <summary>
        /// Writes every optional trailer, so the output has the longest layout Deserialize accepts
        /// for its TipBilet. Fields go into a 5120-byte scratch buffer and the used bytes are
        /// copied out with the checksum appended, low byte first.
        /// </summary>
        public byte[] Serialize()
        {
            byte[] buf = new byte[5120];
            int index = 0;
            buf[0] = (byte)this.TipBilet;
            index++;
            datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("sver"), 0, ref buf, ref index);
            datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("DataOra"), 0, ref buf, ref index);
            datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("IdCasier"), 0, ref buf, ref index);
            datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("IdTras"), 0, ref buf, ref index);
            datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("IdPlec"), 0, ref buf, ref index);
            datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("IdSos"), 0, ref buf, ref index);
            datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("OraCursa"), 4, ref buf, ref index);
            datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("IdAbo"), 0, ref buf, ref index);
            datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("IdTipLeg"), 0, ref buf, ref index);
            datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("NrZ"), 0, ref buf, ref index);
            datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("NrBilet"), 0, ref buf, ref index);
            datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("Pret"), 0, ref buf, ref index);
            datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("Discount"), 0, ref buf, ref index);
            datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("Incasat"), 0, ref buf, ref index);
            datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("TVACota"), 0, ref buf, ref index);
            datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("TVAValoare"), 0, ref buf, ref index);
            datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("Rezervare"), 0, ref buf, ref index);
            datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("DataCursa"), 0, ref buf, ref index);
            datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("LocCursa"), 0, ref buf, ref index);
            datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("DiscountNume"), 0, ref buf, ref index);
            datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("PrePayIncarc"), 0, ref buf, ref index);
            datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("PrePayPlata"), 0, ref buf, ref index);

            if (this.TipBilet == BiletCasaTip.Abonament)
            {
                datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("Trasee"), 0, ref buf, ref index);
                datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("NrCal"), 0, ref buf, ref index);
                datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("DeLa"), 0, ref buf, ref index);
                datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("PanaLa"), 0, ref buf, ref index);
                datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("DeLa2"), 0, ref buf, ref index);
                datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("PanaLa2"), 0, ref buf, ref index);
                datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("CalZiTras"), 0, ref buf, ref index);
                datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("SaDu"), 0, ref buf, ref index);
                datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("CuSc"), 0, ref buf, ref index);
                datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("NrZileText"), 0, ref buf, ref index);
                datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("DejaSalvat"), 0, ref buf, ref index);
            }
            datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("TipPlata"), 0, ref buf, ref index);
            if (this.TipBilet == BiletCasaTip.ValidareAbonament)
            {
                datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("CardInvalid"), 0, ref buf, ref index);
                datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("DumpCard"), 0, ref buf, ref index);
                datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("Validare3"), 0, ref buf, ref index);
                datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("WriteCardErr"), 0, ref buf, ref index);
            }
            else if (this.TipBilet == BiletCasaTip.Abonament)
            {
                datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("WriteCardErr"), 0, ref buf, ref index);
                datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("DumpCard"), 0, ref buf, ref index);
            }
            datelogfunc.GetBytes(this, typeof(BiletCasa).GetProperty("BiletCardCali"), 0, ref buf, ref index);

            // The scratch buffer starts at 0, so summing its first index bytes covers exactly this
            // record's fields.
            int crc = datelogfunc.CRC(ref buf, index);
            byte[] buf1 = new byte[index + 2];
            Array.Copy(buf, 0, buf1, 0, index);
            buf1[index] = (byte)(crc % 256);
            buf1[index + 1] = (byte)((crc - buf1[index]) / 256);
            return buf1;
        }
    }

    /// <summary>
    /// Holds BiletCasa items in Articole together with ids, times and pricing; only sver, IdTras,
    /// DataStart, DataStop and IdPlec go into the byte record.
    /// </summary>
    public class Cursa : System.ComponentModel.INotifyPropertyChanged
    {
        private int? mIdTras;
        private int? mIdPlec;
        private int? mIdSos;
        private DateTime mDataStart;
        private DateTime? mDataStop;
        private decimal mDiscProc;
        /// <summary>
        /// Created in the constructor and exposed without a setter through Articole; it is neither
        /// serialized nor copied by CopyFrom.
        /// </summary>
        private List<BiletCasa> articole;

        public byte sver { get; set; }

        /// <summary>
        /// IdTras, IdPlec, IdSos, DataStart and DataStop raise PropertyChanged on every set, even
        /// when the value is unchanged; Pret, DiscProcent and the rest do not.
        /// </summary>
        public int? IdTras
        {
            get { return mIdTras; }
            set
            {
                mIdTras = value;
                OnPropertyChanged("IdTras");
            }
        }
        public int? IdPlec
        {
            get { return mIdPlec; }
            set
            {
                mIdPlec = value;
                OnPropertyChanged("IdPlec");
            }
        }
        public int? IdSos
        {
            get { return mIdSos; }
            set
            {
                mIdSos = value;
                OnPropertyChanged("IdSos");
            }
        }
        public Decimal Pret { get; set; }
        public Decimal DiscProcent
        {
            get { return mDiscProc; }
            set { mDiscProc = value; }
        }
        public bool DiscFix { get; set; }
        /// <summary>
        /// Price after a fractional discount, rounded to two decimals with Math.Round's default
        /// to-even rule. Example: Pret 10 and DiscProcent 0.15 give 8.50, so DiscProcent is a
        /// fraction, not a percent.
        /// </summary>
        public Decimal PretAfisat
        {
            get { return Math.Round(this.Pret * (1 - this.DiscProcent), 2); }
        }
        public DateTime DataStart
        {
            get { return mDataStart; }
            set
            {
                mDataStart = value;
                OnPropertyChanged("DataStart");
            }
        }
        public DateTime Data
        {
            get { return DataStart.Date; }
        }
        public DateTime? DataStop
        {
            get { return mDataStop; }
            set
            {
                mDataStop = value;
                OnPropertyChanged("DataStop");
            }
        }
        /// <summary>
        /// The constructor sets Position to -1, so a new object reports false until a caller
        /// assigns a non-negative position.
        /// </summary>
        public bool Saved
        {
            get { return (Position >= 0); }
        }
        public bool Inchisa
        {
            get { return this.DataStop.HasValue; }
        }
        public int Position { get; set; }

        public List<BiletCasa> Articole { get { return articole; } }
        public Decimal? Cash { get; set; }

        

        public DateTime? DataCursa { get; set; }
        public TimeSpan? OraCursa { get; set; }
        public String LocCursa { get; set; }

        /// <summary>
        /// Writes one tab-separated line per ticket (time in invariant culture, the three ids,
        /// discount, price) to cursa.txt under General.AppsIniFolder(), replacing any existing
        /// file; the decimals use the current culture.
        /// </summary>
        public void Dump()
        {
            string t = "";
            foreach (BiletCasa b in articole)
            {
                t = t + b.DataOra.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\t" +
                    b.IdTras + "\t" +
                    b.IdPlec + "\t" +
                    b.IdSos + "\t" +
                    b.Discount.ToString() + "\t" +
                    b.Pret.ToString() + Environment.NewLine;
            }
            String ss = General.AppsIniFolder() + "\\cursa.txt";
            if (File.Exists(ss))
                File.Delete(ss);
            File.WriteAllText(ss, t);
        }

        /// <summary>
        /// Copies scalar data only; Articole, sver, Position and Error stay as they are. The id and
        /// date setters raise PropertyChanged for each copied value.
        /// </summary>
        public void CopyFrom(Cursa cu)
        {
            this.DataStart = cu.DataStart;
            this.DataStop = cu.DataStop;
            this.IdTras = cu.IdTras;
            this.IdPlec = cu.IdPlec;
            this.Cash = cu.Cash;
            this.IdSos = cu.IdSos;
            this.Pret = cu.Pret;
            this.DiscProcent = cu.DiscProcent;
            this.DiscFix = cu.DiscFix;
            this.DataCursa = cu.DataCursa;
            this.OraCursa = cu.OraCursa;
            this.LocCursa = cu.LocCursa;
        }

        public String Error { get; set; }
        /// <summary>
        /// Reads the fixed layout written by Serialize: 1 byte sver, 5 for IdTras, 6 for DataStart,
        /// 7 for DataStop and 5 for IdPlec, 24 in all. It then checks the two checksum bytes,
        /// leaving index on them; failures go to Error.
        /// </summary>
        public static Cursa Deserialize(ref byte[] buf, ref int index)
        {
            Cursa my = new Cursa();
            try
            {
                int startindex = index;
                datelogfunc.SetValue(my, typeof(Cursa).GetProperty("sver"), 0, ref buf, ref index);
                datelogfunc.SetValue(my, typeof(Cursa).GetProperty("IdTras"), 0, ref buf, ref index);
                datelogfunc.SetValue(my, typeof(Cursa).GetProperty("DataStart"), 0, ref buf, ref index);
                datelogfunc.SetValue(my, typeof(Cursa).GetProperty("DataStop"), 0, ref buf, ref index);
                datelogfunc.SetValue(my, typeof(Cursa).GetProperty("IdPlec"), 0, ref buf, ref index);
                // Here the stored value is compared with the whole sum; with 24 bytes the sum is
                // at most 6120, so two bytes hold it exactly.
                int crc0 = (int)buf[index] + (int)buf[index + 1] * 256;
                int crc1 = 0;
                for (int i = startindex; i < index; i++)
                    crc1 = crc1 + buf[i];
                if (crc0 != crc1)
                    throw new Exception("Cursa: crc error");
            }
            catch (Exception e)
            {
                my.Error = e.Message;
            }
            return my;
        }
        /// <summary>
        /// 256 bytes leaves ample room for the 24-byte layout; the result is 26 bytes, the fields
        /// plus the checksum, low byte first.
        /// </summary>
        public byte[] Serialize()
        {
            byte[] buf = new byte[256];
            int index = 0;
            datelogfunc.GetBytes(this, typeof(Cursa).GetProperty("sver"), 0, ref buf, ref index);
            datelogfunc.GetBytes(this, typeof(Cursa).GetProperty("IdTras"), 0, ref buf, ref index);
            datelogfunc.GetBytes(this, typeof(Cursa).GetProperty("DataStart"), 0, ref buf, ref index);
            datelogfunc.GetBytes(this, typeof(Cursa).GetProperty("DataStop"), 0, ref buf, ref index);
            datelogfunc.GetBytes(this, typeof(Cursa).GetProperty("IdPlec"), 0, ref buf, ref index);
            int crc = datelogfunc.CRC(ref buf, index);
            byte[] buf1 = new byte[index + 2];
            Array.Copy(buf, 0, buf1, 0, index);
            buf1[index] = (byte)(crc % 256);
            buf1[index + 1] = (byte)((crc - buf1[index]) / 256);
            return buf1;
        }

        public Cursa()
        { 
            this.articole = new List<BiletCasa>();
            this.sver = 0;
            this.Position = -1;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises the event only when a handler is attached; it is public, so other code can also
        /// signal a change by name.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
