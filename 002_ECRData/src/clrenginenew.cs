/*
 * Keeps an append-only binary log of trips, tickets, Z reports, card writes and GPS positions, and
 * provides a WPF button that needs two presses in a row. Each Save method writes one framed
 * record: a 4-byte header (type 1–5, a status byte, and a little-endian payload length), then the
 * payload from the entity's Serialize, then a 5-byte end marker. GetData reads the whole file back
 * under the ExcAccess lock. It rebuilds the flat Objects list, groups tickets under the most
 * recent trip and under Z reports, and resynchronises on the end marker after every record. Byte 0
 * of the file is a transfer status that GetData, CreateFile and LogUploaded read or write, and the
 * second header byte of each record carries a per-record status.
 */
using DaisyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace ECRData
{
    /// <summary>
    /// Z report record. Only sver, NrZ, Suma and Data go into the payload; Position, Byte1 and
    /// Error are filled in by the reader from the record header and the parse outcome.
    /// </summary>
    public class RaportZ
    {
        private List<BiletCasa> articole;
        public byte sver { get; set; }

        public int NrZ { get; set; }
        public decimal Suma { get; set; }

        public DateTime Data { get; set; }

        public int Position { get; set; }
        public byte Byte1 { get; set; }
        //NU se memoreaza direct in fisier. Se face legatura
        public List<BiletCasa> Articole
        {
            get { return articole; }
            set { articole = value; }
        }
        /// <summary>
        /// Position -1 means the report has not been written yet, so a Save appends it instead of
        /// rewriting it in place.
        /// </summary>
        public RaportZ(int nr)
        {
            NrZ = nr;
            sver = 0;
            Position = -1;
            Byte1 = 0;
            articole = new List<BiletCasa>();
        }
        /// <summary>
        /// Writes the four fields through datelogfunc into a 256-byte scratch buffer, so they must
        /// fit in it. The result is trimmed to the bytes used and followed by the two check bytes.
        /// </summary>
        public byte[] Serialize()
        {
            byte[] b = new byte[256];
            int index = 0;
            datelogfunc.GetBytes(this, typeof(RaportZ).GetProperty(nameof(sver)), 0, ref b, ref index);
            datelogfunc.GetBytes(this, typeof(RaportZ).GetProperty(nameof(NrZ)), 0, ref b, ref index);
            datelogfunc.GetBytes(this, typeof(RaportZ).GetProperty(nameof(Suma)), 0, ref b, ref index);
            datelogfunc.GetBytes(this, typeof(RaportZ).GetProperty(nameof(Data)), 0, ref b, ref index);
            //la sfarsit se pune CRC pe 2 bytes
            int crc = datelogfunc.CRC(ref b, index);
            byte[] b1 = new byte[index + 2];
            Array.Copy(b, 0, b1, 0, index);
            // Low byte first, then high byte; for example, a check value of 1000 gives 232 and
            // then (1000 - 232) / 256 = 3.
            b1[index] = (byte)(crc % 256);
            b1[(index + 1)] = (byte)((crc - b1[index]) / 256);
            return b1;
        }
        public string Error { get; set; }
        /// <summary>
        /// Reads the fields starting at index and leaves index on the first check byte. Any
        /// failure, including a check mismatch, is stored in Error rather than thrown, so the
        /// caller always gets an object, possibly only partly filled.
        /// </summary>
        public static RaportZ Deserialize(ref byte[] buf, ref int index)
        {
            RaportZ b = new RaportZ(0);
            try
            {
                // Start of the payload, kept so the check below can add up exactly the bytes the
                // fields used.
                int lg = index;
                datelogfunc.SetValue(b, typeof(RaportZ).GetProperty(nameof(sver)), 0, ref buf, ref index);
                datelogfunc.SetValue(b, typeof(RaportZ).GetProperty(nameof(NrZ)), 0, ref buf, ref index);
                datelogfunc.SetValue(b, typeof(RaportZ).GetProperty(nameof(Suma)), 0, ref buf, ref index);
                datelogfunc.SetValue(b, typeof(RaportZ).GetProperty(nameof(Data)), 0, ref buf, ref index);
                // Rebuilds the stored 16-bit value in the same low/high order that Serialize
                // writes.
                int v = buf[index] + buf[(index + 1)] * 256;
                int c = 0;
                // The check is the plain sum of the field bytes, compared with the stored value.
                for (int i = lg; i < index; i++) c += buf[i];
                if (v != c) throw new Exception("Raport Z: crc error");
            }
            catch (Exception x)
            {
                b.Error = x.Message;
            }
            return b;
        }
    }
    /// <summary>
    /// Card-write record holding sver, IdCard and DeLa, with the same layout and check bytes as
    /// RaportZ.
    /// </summary>
    public class CardScris
    {
        public byte sver { get; set; }
        public int IdCard { get; set; }
        public DateTime DeLa { get; set; }
        public byte Byte1 { get; set; }
        public int Position { get; set; }
        public CardScris()
        {
            sver = 0;
            Byte1 = 0;
            Position = -1;
        }
        /// <summary>
        /// Same scheme as RaportZ.Serialize: fields into a 256-byte scratch buffer, trimmed, then
        /// two little-endian check bytes.
        /// </summary>
        public byte[] Serialize()
        {
            byte[] b = new byte[256];
            int index = 0;
            datelogfunc.GetBytes(this, typeof(CardScris).GetProperty(nameof(sver)), 0, ref b, ref index);
            datelogfunc.GetBytes(this, typeof(CardScris).GetProperty(nameof(IdCard)), 0, ref b, ref index);
            datelogfunc.GetBytes(this, typeof(CardScris).GetProperty(nameof(DeLa)), 0, ref b, ref index);
            //la sfarsit se pune CRC pe 2 bytes
            int crc = datelogfunc.CRC(ref b, index);
            byte[] b1 = new byte[index + 2];
            Array.Copy(b, 0, b1, 0, index);
            b1[index] = (byte)(crc % 256);
            b1[(index + 1)] = (byte)((crc - b1[index]) / 256);
            return b1;
        }
        public string Error { get; set; }
        /// <summary>
        /// Leaves index on the check bytes and stores any failure in Error instead of throwing.
        /// </summary>
        public static CardScris Deserialize(ref byte[] buf, ref int index)
        {
            CardScris b = new CardScris();
            try
            {
                int lg = index;
                datelogfunc.SetValue(b, typeof(CardScris).GetProperty(nameof(sver)), 0, ref buf, ref index);
                datelogfunc.SetValue(b, typeof(CardScris).GetProperty(nameof(IdCard)), 0, ref buf, ref index);
                datelogfunc.SetValue(b, typeof(CardScris).GetProperty(nameof(DeLa)), 0, ref buf, ref index);
                int v = buf[index] + buf[(index + 1)] * 256;
                int c = 0;
                for (int i = lg; i < index; i++) c += buf[i];
                if (v != c) throw new Exception("Scriere Card: crc error");
            }
            catch (Exception x)
            {
                b.Error = x.Message;
            }
            return b;
        }
    }
    /// <summary>
    /// GPS record. The payload holds IdLoc, Retur, Lat, Lon, ChangeLoc, Moment and IdSof in that
    /// order, but the reader accepts payloads that stop early.
    /// </summary>
    public class PozitieGPS
    {
        public int Position { get; set; }
        public byte Byte1 { get; set; }
        public int IdLoc { get; set; }
        public bool Retur { get; set; }
        public double Lat { get; set; }
        public double Lon { get; set; }
        public bool ChangeLoc { get; set; }
        public DateTime? Moment { get; set; }

        public int IdSof { get; set; }
        /// <summary>
        /// Writes every field, including the optional ones, so records written here always parse
        /// fully.
        /// </summary>
        public byte[] Serialize()
        {
            byte[] b = new byte[256];
            int index = 0;
            datelogfunc.GetBytes(this, typeof(PozitieGPS).GetProperty(nameof(IdLoc)), 0, ref b, ref index);
            datelogfunc.GetBytes(this, typeof(PozitieGPS).GetProperty(nameof(Retur)), 0, ref b, ref index);
            datelogfunc.GetBytes(this, typeof(PozitieGPS).GetProperty(nameof(Lat)), 0, ref b, ref index);
            datelogfunc.GetBytes(this, typeof(PozitieGPS).GetProperty(nameof(Lon)), 0, ref b, ref index);
            datelogfunc.GetBytes(this, typeof(PozitieGPS).GetProperty(nameof(ChangeLoc)), 0, ref b, ref index);
            datelogfunc.GetBytes(this, typeof(PozitieGPS).GetProperty(nameof(Moment)), 0, ref b, ref index);
            datelogfunc.GetBytes(this, typeof(PozitieGPS).GetProperty(nameof(IdSof)), 0, ref b, ref index);
            //la sfarsit se pune CRC pe 2 bytes
            int crc = datelogfunc.CRC(ref b, index);
            byte[] b1 = new byte[index + 2];
            Array.Copy(b, 0, b1, 0, index);
            b1[index] = (byte)(crc % 256);
            b1[(index + 1)] = (byte)((crc - b1[index]) / 256);
            return b1;
        }
        public string Error { get; set; }
        /// <summary>
        /// len is the payload length from the record header, check bytes included. It lets the
        /// reader tell how many optional fields the record carries.
        /// </summary>
        public static PozitieGPS Deserialize(ref byte[] buf, ref int index,int len)
        {
            PozitieGPS b = new PozitieGPS();
            try
            {
                // Payload start, used both for the optional-field tests and for the byte sum.
                int lg = index;
                datelogfunc.SetValue(b, typeof(PozitieGPS).GetProperty(nameof(IdLoc)), 0, ref buf, ref index);
                datelogfunc.SetValue(b, typeof(PozitieGPS).GetProperty(nameof(Retur)), 0, ref buf, ref index);
                datelogfunc.SetValue(b, typeof(PozitieGPS).GetProperty(nameof(Lat)), 0, ref buf, ref index);
                datelogfunc.SetValue(b, typeof(PozitieGPS).GetProperty(nameof(Lon)), 0, ref buf, ref index);
                //vezi daca are ChangeLoc si Moment
                if ((index - lg) < (len - 2))
                {
                    // Reached only while the bytes used so far are fewer than len - 2, meaning
                    // more field bytes come before the check bytes.
                    datelogfunc.SetValue(b, typeof(PozitieGPS).GetProperty(nameof(ChangeLoc)), 0, ref buf, ref index);
                    datelogfunc.SetValue(b, typeof(PozitieGPS).GetProperty(nameof(Moment)), 0, ref buf, ref index);
                }
                // Same test again for IdSof. A payload ending after Lon keeps ChangeLoc false,
                // Moment null and IdSof 0 from the constructor.
                if ((index - lg) < (len - 2))
                {
                    datelogfunc.SetValue(b, typeof(PozitieGPS).GetProperty(nameof(IdSof)), 0, ref buf, ref index);
                }
                // The check bytes sit right after the last field actually read, wherever that
                // field is.
                int v = buf[index] + buf[(index + 1)] * 256;
                int c = 0;
                for (int i = lg; i < index; i++) c += buf[i];
                if (v != c) throw new Exception("Scriere Card: crc error");
            }
            catch (Exception x)
            {
                b.Error = x.Message;
            }
            return b;
        }
        /// <summary>
        /// Defaults here are what a short record keeps for the fields it lacks.
        /// </summary>
        public PozitieGPS()
        {
            Byte1 = 0;
            Position = -1;
            ChangeLoc = false;
            IdSof = 0;
        }
    }
    /// <summary>
    /// The log file and its in-memory image. filepath must be set before any file call, and
    /// ExcAccess is the shared lock for reads and for Saves made with pLock set.
    /// </summary>
    public class datelog
    {
        /// <summary>
        /// Every parsed record in file order, including Z reports merged into an open group. Trips
        /// created for tickets with no preceding trip record are not included.
        /// </summary>
        private List<object> objects;
        /// <summary>
        /// Trips in file order, each holding its tickets in Articole.
        /// </summary>
        private List<Cursa> mCurse;
        /// <summary>
        /// Z report groups, including a group still open at the end of the file.
        /// </summary>
        private List<RaportZ> mRapoarteZ;
        public string filepath { get; set; }
        public int Index { get; set; }
        //datelog.log: byte0= 
        // =-1 deschis doar pt. citire; date corupte (necesita transfer)
        // = 0 transfer neinceput
        // = 1 transfer terminat
        public int byte0 { get; set; }
        //obiectele salvate in fisier
        public List<object> Objects { get { return objects; } }
        public List<Cursa> Curse { get { return mCurse; }}
        public List<RaportZ> RapoarteZ { get { return mRapoarteZ; }}

        //Acces exclusiv la fisier
        public BiletCasa ExcAccess { get; set; }

        /// <summary>
        /// Opens with FileShare.None, so any other handle on the file makes this call throw.
        /// FileMode.Open also throws when the file does not exist.
        /// </summary>
        private FileStream OpenFile(FileAccess fac)
        {
            FileStream f = File.Open(filepath, FileMode.Open, fac, FileShare.None);
            return f;
        }
        /// <summary>
        /// Read under the lock so it does not see the lists while GetData is clearing and refilling
        /// them; returns null when there are no trips.
        /// </summary>
        public Cursa LastCursa {
            get
            {
                Cursa c=null;
                lock (ExcAccess) { if (mCurse.Count > 0) c = mCurse[(mCurse.Count - 1)]; }
                return c;
            }
        }
        /// <summary>
        /// Walks Objects in order while remembering the last Cursa seen. It returns that trip when
        /// ob is found by reference, or null if ob is absent or comes before any trip record.
        /// Synthetic trips made by GetData are not in Objects, so tickets that precede the first
        /// trip record give null.
        /// </summary>
        public Cursa CursaFor(Object ob)
        {
            int c = objects.Count;
            Cursa c1 = null;
            for (int i=0;i<c;i++)
            {
                // Exact type test, so subclasses of Cursa are not treated as trips here.
                if (objects[i].GetType() == typeof(Cursa)) c1 = (Cursa)objects[i];
                if (objects[i] == ob) return c1;
            }
            return null;
        }
        /// <summary>
        /// Returns "" on success or the exception message; the lists are cleared first, so after an
        /// error they hold only what was parsed before the failure.
        /// </summary>
        public string GetData(bool pForce = false)
        {
            // pForce - citeste datele indiferent de valoarea byte0 
            string s = "";
            lock (ExcAccess)
            {
                if (objects.Count > 0) objects.Clear();
                mCurse.Clear();
                mRapoarteZ.Clear();
                FileStream f = null;
                try
                {
                    // A missing file is not an error: the lists stay empty and byte0 becomes 0.
                    if (File.Exists(filepath))
                    {
                        f = OpenFile(FileAccess.ReadWrite);
                        // An empty file gets its status byte written and returns with nothing
                        // parsed; byte0 keeps its previous value.
                        if (f.Length == 0)
                        {
                            byte b0 = 0;
                            f.WriteByte(b0);
                            return "";
                        }
                        byte0 = f.ReadByte();
                        // When the log is marked as transferred (1), nothing is loaded unless
                        // pForce is set.
                        if ((byte0 == 1)&&(!pForce)) return "";

                        Cursa c = null;
                        RaportZ rz = null;
                        // Scratch buffer reused for every record; the length test below keeps
                        // header plus payload inside it.
                        byte[] b = new byte[4096];
                        // Each pass handles one record and then lets SeekNextArticle move past its
                        // end marker, so the loop always advances even when a record is skipped.
                        while (f.Position < f.Length)
                        {
                            int pos = (int)f.Position;
                            f.Read(b, 0, 4);
                            // Payload length, little-endian, as written by the Save methods.
                            int lg = (b[2] + (b[3] * 256));
                            // Rejects a zero length, a payload that would not fit in the 4096-byte
                            // buffer, and a length that runs past the end of the file. A rejected
                            // record is not parsed, and the marker search starts right after its
                            // header.
                            if ((lg > 0) && (4 + lg < b.Length) && !(pos + 4 + lg > f.Length))
                            {
                                f.Read(b, 4, lg);
                                int index = 4;
                                // Payloads are parsed from index 4 because the header occupies
                                // b[0..3]; unknown type bytes are skipped.
                                if (b[0] == 1)
                                {
                                    //Cursa
                                    c = Cursa.Deserialize(ref b, ref index);
                                    c.Position = pos;
                                    objects.Add(c);
                                    mCurse.Add(c);
                                }
                                else if (b[0] == 2)
                                {
                                    //BiletCasa
                                    BiletCasa bil = BiletCasa.Deserialize(ref b, ref index,lg);
                                    bil.Byte1 = b[1];
                                    bil.Position = pos;
                                    objects.Add(bil);
                                    // A ticket before any trip record gets an in-memory trip dated
                                    // from the ticket. It is added to Curse only and has no file
                                    // position.
                                    if (c == null)
                                    {
                                        //curse goala
                                        c = new Cursa();
                                        c.DataStart = bil.DataOra;
                                        mCurse.Add(c);
                                    }
                                    c.Articole.Add(bil);


                                        // A new Z group starts when none is open or when both
                                        // numbers are nonzero and differ. A zero number on either
                                        // side joins the open group; for example, an open group
                                        // with NrZ 0 followed by a ticket with NrZ 7 takes on
                                        // number 7.
                                        if ((rz == null) || ((rz.NrZ != 0) && (bil.NrZ != 0) && (rz.NrZ != bil.NrZ)))
                                    {
                                        rz = new RaportZ(bil.NrZ);
                                        // Placeholder date for a group that may never be closed; a
                                        // matching Z record below replaces it.
                                        rz.Data = DateTime.Now;
                                        rz.Articole.Add(bil);
                                        mRapoarteZ.Add(rz);  //ia in calcul si raportul incomplet  
                                    }
                                    else
                                    {
                                        rz.Articole.Add(bil);
                                        if (rz.NrZ == 0) rz.NrZ = bil.NrZ;
                                    }
                                    
                                }
                                else if (b[0] == 3)
                                {
                                    //Raport Z
                                    RaportZ rz1 = RaportZ.Deserialize(ref b, ref index);

                                    rz1.Byte1 = b[1];
                                    rz1.Position = pos;
                                    
                                    // A Z record whose status is not 0xff, with a compatible open
                                    // group (number 0 or equal), closes that group. Its header and
                                    // payload values are copied onto the group object, which keeps
                                    // its tickets and its place in RapoarteZ.
                                    if (((rz1.Byte1 != 255)&&(rz!=null)) && ((rz.NrZ == 0) || (rz.NrZ == rz1.NrZ)))
                                    {
                                        //se actualizeaza ultima obiect de tip raport z
                                        rz.Position = rz1.Position;
                                        rz.Byte1 = rz1.Byte1;
                                        rz.NrZ = rz1.NrZ;
                                        rz.Data = rz1.Data;
                                        rz.Error = rz1.Error;
                                        rz.Suma = rz1.Suma;
                                        rz.sver = rz1.sver;
                                        objects.Add(rz);
                                        rz = null; //toate articolele sunt legate de un Raport Z
                                    }
                                    else
                                    {
                                        //incheie fara un articol precedent
                                        objects.Add(rz1);
                                        // A standalone Z record is listed only when its status is
                                        // not 0xff and it does not share the number of the open
                                        // group. Records with status 0xff are kept in Objects but
                                        // neither listed nor allowed to close a group.
                                        if ((rz1.Byte1 != 255)&&((rz == null)||(rz.NrZ!=rz1.NrZ))) mRapoarteZ.Add(rz1);
                                        // A record with status other than 0xff ends the open group
                                        // even when their numbers differ. The earlier group stays
                                        // in RapoarteZ as it was.
                                        if (rz1.Byte1 != 255) rz = null;  
                                    }
                                }
                                else if (b[0] == 4)
                                {
                                    //Scrie Card
                                    CardScris cs = CardScris.Deserialize(ref b, ref index);
                                    // For card and GPS records, Byte1 comes from the header here,
                                    // since their Save methods always write 0 there.
                                    cs.Byte1 = b[1];
                                    cs.Position = pos;
                                    objects.Add(cs);
                                }
                                else if (b[0] == 5)
                                {
                                    //GPS
                                    PozitieGPS pz = PozitieGPS.Deserialize(ref b, ref index, lg);
                                    // lg is passed so PozitieGPS can detect optional fields.
                                    pz.Byte1 = b[1];
                                    pz.Position = pos;
                                    objects.Add(pz);
                                }
                            }
                            // Also runs after rejected or unknown records, which is how the reader
                            // steps over damage.
                            SeekNextArticle(f);
                        }
                    }
                    else
                    { byte0 = 0; }

                }
                catch (Exception x)
                {
                    s = x.Message;
                }
                finally
                {
                    if (f != null) f.Close();
                }
            }
            HasErrors();
            return s;
        }
        /// <summary>
        /// Leaves f just past the next end marker, or at end of file if none is found. It first
        /// reads only as many bytes as the marker has, which covers the usual case of the marker
        /// right after the payload, then scans onward in chunks of up to 1024 bytes.
        /// </summary>
        private void SeekNextArticle(FileStream f)
        {
            //se cauta pozitionarea dupa elementul de terminare a articolului EndingBytes()

            byte[] b1 = EndingBytes();
            // The first chunk has exactly the marker's length; the b.Length test when a match is
            // found relies on this.
            byte[] b = new byte[b1.Length];
            int nr = (int)(f.Length - f.Position);
            // Fewer bytes left than a whole marker means no marker can follow, so the stream goes
            // to the end and the read loop stops.
            if (nr < b1.Length)
            {
                f.Seek(0, SeekOrigin.End); //ciuguleala din final - fisier corupt - sfarsit real
                return;
            }

            if (nr > b.Length) nr = b.Length;
            int startpos, pos,poswrr;
            int wrr=-1; //pozitie scris wrr 
            // wrr carries across chunks the index of the last marker byte matched at the end of
            // the previous chunk. The next chunk then resumes matching at wrr + 1 instead of
            // restarting.
            while (nr > 0)
            {
                startpos = (int)f.Position;
                f.Read(b, 0, nr);
                pos = wrr+1;  //+1=prima pozitie de unde putem compara /pozitia pana unde mergi poate avea erori
                poswrr = 0;
                while (poswrr < nr)
                {
                    // Tries to match the marker from chunk offset poswrr, starting at marker index
                    // pos, which is nonzero only for the first attempt in a chunk that continues a
                    // partial match.
                    wrr = -1; int i=pos;
                    for (; i < b1.Length; i++)
                    {
                        // Running off the end of the chunk stops the comparison with wrr still
                        // holding the last matched index.
                        if (poswrr + i - pos >= nr) break;
                        if (b[poswrr + i - pos] == b1[i])
                        {
                            wrr = i;
                            continue;
                        }
                        else break;
                    }
                    // Example: the first chunk holds x, y, FB, FC, FD and ends with wrr = 2. The
                    // next chunk starts FE, FF, matching indices 3 and 4, so i reaches 5. The seek
                    // goes to startpos + 0 + 5 - 3, which is just after FF. With a marker-sized
                    // first chunk the read already ended right after the marker, so no seek is
                    // made.
                    if (i == b1.Length)
                    { 
                        //s-a gasit ending bytes
                        
                        if (b.Length > b1.Length) f.Seek(startpos + poswrr + b1.Length - pos, SeekOrigin.Begin);  //pt. ca a aruncat si primele 2 bytes
                        return;
                    }
                    // Partial match reaching the chunk end: stop scanning this chunk and keep wrr
                    // for the next one.
                    if (poswrr + i - pos >= nr) break;
                    // After a mismatch the scan jumps past the bytes that did match. Since the
                    // five marker bytes are all distinct, no marker can start inside them, so none
                    // is missed.
                    if (i == pos) poswrr += 1; else poswrr += (i-pos);
                    pos = 0;
                }
                nr = (int)(f.Length - f.Position);

                // Later chunks are capped at 1024 bytes and the buffer is resized to fit. When
                // nothing is left, nr is 0 and the scan ends at end of file.
                if (nr > 1024) nr = 1024;
                if (b.Length != nr) b = new byte[nr];
            }
            return ;
        }
        /// <summary>
        /// Replaces any existing file with a single status byte 0 and sets byte0 to match. The
        /// in-memory lists are not cleared.
        /// </summary>
        public string CreateFile()
        {
            FileStream f = null;
            lock (ExcAccess)
            {
                try
                {
                    if (File.Exists(filepath)) File.Delete(filepath);
                    f = File.Open(filepath, FileMode.Create, FileAccess.Write);
                    byte b0 = 0;
                    f.WriteByte(b0);
                    byte0=0;
                    return "";
                }
                catch (Exception x)
                {
                    return x.Message;
                }
                finally
                {
                    if (f != null) f.Close();
                }
            }
        }
        /// <summary>
        /// Sets the status byte of the record whose header starts at pos to 1, the "uploaded" value
        /// that SaveBilet keeps. Nothing is written to an empty file.
        /// </summary>
        public string ArticolUploaded(int pos)
        {
            FileStream f = null;
            lock (ExcAccess)
            {
                try
                {
                    f = OpenFile(FileAccess.Write);
                    if (f.Length > 0)
                    {
                        // pos + 1 is the header's second byte; with pos = -1 this is offset 0, the
                        // file status byte.
                        f.Seek(pos+ 1, SeekOrigin.Begin);
                        byte b1 = 1;
                        f.WriteByte(b1);
                    }
                    return "";
                }
                catch (Exception x)
                {
                    return x.Message;
                }
                finally
                {
                    if (f != null) f.Close();
                }
            }
        }
        /// <summary>
        /// Marks the whole file as transferred by writing 1 at offset 0, after which GetData skips
        /// loading unless forced.
        /// </summary>
        public string LogUploaded()
        {
            //continutul de la pozitia pos se considera deja uploaded
            string s = ArticolUploaded(-1);
            // byte0 follows the file only when the write reported no error.
            if (string.IsNullOrWhiteSpace(s)) byte0 = 1;
            return s;
        }
        /// <summary>
        /// Uses reflection to find any parsed object exposing an Error string property that is not
        /// blank, meaning a record failed to parse.
        /// </summary>
        public bool HasErrors()
        {
            string s;
            foreach (Object o in objects)
            {
                PropertyInfo pe = o.GetType().GetProperty("Error");
                if (pe != null)
                {
                    s = (string)pe.GetValue(o, null);
                    if (!string.IsNullOrWhiteSpace(s)) return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Updates only the in-memory lists, not the file. The ticket joins the given trip and, if
        /// any Z report exists, the last one.
        /// </summary>
        public void AddBilet(BiletCasa bil,Cursa cu)
        {
            objects.Add(bil);
            cu.Articole.Add(bil);
            if (RapoarteZ.Count > 0) RapoarteZ[(RapoarteZ.Count - 1)].Articole.Add(bil);
        }

        /// <summary>
        /// Returns "" on success or the exception message. A Position below 0 appends and then
        /// records the offset; otherwise the record is rewritten at its old offset. That covers the
        /// same bytes only when the new payload has the old length.
        /// </summary>
        public string SaveCursa(Cursa cu,bool pLock)
        {
            FileStream f = null;
            object lc = ExcAccess;
            // With pLock false, the lock is taken on a fresh object no other caller shares, so the
            // write is not serialized with other callers of ExcAccess.
            if (!pLock) lc = new object();
            lock (lc)
            {
                try
                {
                    f = OpenFile(FileAccess.Write);

                    if (cu.Position < 0) f.Seek(0, SeekOrigin.End);
                    else f.Seek(cu.Position, SeekOrigin.Begin);
                    int pos = (int)f.Position;

                    byte[] db = new byte[4];
                    byte[] b = cu.Serialize();
                    db[0] = 1;
                    db[1] = 0;
                    int i = b.Length;
                    db[2] = (byte)(i % 256);
                    // Payload length in two bytes, low first; GetData accepts only payloads under
                    // 4092 bytes.
                    db[3] = (byte)((i - db[2]) / 256);

                    f.Write(db, 0, db.Length);
                    f.Write(b, 0, b.Length);

                    // The end marker lets GetData's SeekNextArticle find the next record even if
                    // this one is damaged.
                    b = EndingBytes();
                    f.Write(b, 0, b.Length);
                    // The header offset is recorded only after all writes succeed; a failed append
                    // leaves Position at -1.
                    if (cu.Position < 0) cu.Position = pos;
                    return "";

                }
                catch (Exception x)
                {
                    return x.Message;
                }
                finally
                {
                    if (f != null) f.Close();
                }
            }
        }
        /// <summary>
        /// pconfirm picks the header status written for a ticket that is not yet uploaded: 0 when
        /// confirmed, 0xff when not. A status already at 1 is kept.
        /// </summary>
        public string SaveBilet(BiletCasa bil,bool pconfirm,bool pLock)
        {
            FileStream f = null;
            object lc = ExcAccess;
            if (!pLock) lc = new object();
            lock (lc)
            {
                try
                {
                    f = OpenFile(FileAccess.Write);

                    if (bil.Position < 0) f.Seek(0, SeekOrigin.End);
                    else f.Seek(bil.Position, SeekOrigin.Begin);
                    int pos = (int)f.Position;

                    byte[] db = new byte[4];
                    byte[] b = bil.Serialize();
                    db[0] = 2;
                    // Without this test, rewriting an uploaded ticket would reset its status and
                    // it would be treated as not uploaded again.
                    if (bil.Byte1 != 1)
                    {
                        if (pconfirm) bil.Byte1 = 0; else bil.Byte1 = 0xff;
                    }
                    db[1] = bil.Byte1;
                    int i = b.Length;
                    db[2] = (byte)(i % 256);
                    db[3] = (byte)((i - db[2]) / 256);

                    f.Write(db, 0, db.Length);
                    f.Write(b, 0, b.Length);

                    b = EndingBytes();
                    f.Write(b, 0, b.Length);
                    if (bil.Position < 0) bil.Position = pos;
                    return "";

                }
                catch (Exception x)
                {
                    return x.Message;
                }
                finally
                {
                    if (f != null) f.Close();
                }
            }
        }
        /// <summary>
        /// Same framing as SaveCursa with type 3. The header status is 0 when pConfirm is set and
        /// 0xff otherwise, and GetData will not let a 0xff Z record close a ticket group.
        /// </summary>
        public string SaveRaportZ(RaportZ rz, bool pConfirm, bool pLock)
        {
            FileStream f = null;
            object lc = ExcAccess; //pLock - blocare de fisier - utilizator
            if (!pLock) lc = new object();
            lock (lc)
            {
                try
                {
                    f = OpenFile(FileAccess.Write);

                    if (rz.Position < 0) f.Seek(0, SeekOrigin.End);
                    else f.Seek(rz.Position, SeekOrigin.Begin);
                    int pos = (int)f.Position;

                    byte[] db = new byte[4];
                    byte[] b = rz.Serialize();
                    db[0] = 3; //Raport Z
                    if (pConfirm) db[1] = 0;
                    else db[1] = 0xff;
                    int i = b.Length;
                    db[2] = (byte)(i % 256);
                    db[3] = (byte)((i - db[2]) / 256);

                    f.Write(db, 0, db.Length);
                    f.Write(b, 0, b.Length);

                    b = EndingBytes();
                    f.Write(b, 0, b.Length);
                    if (rz.Position < 0) rz.Position = pos;
                    return "";

                }
                catch (Exception x)
                {
                    return x.Message;
                }
                finally
                {
                    if (f != null) f.Close();
                }
            }
        }
        /// <summary>
        /// Same framing as SaveCursa with type 4 and status 0.
        /// </summary>
        public string SaveCardScris(CardScris cs, bool pLock)
        {
            FileStream f = null;
            object lc = ExcAccess;
            if (!pLock) lc = new object();
            lock (lc)
            {
                try
                {
                    f = OpenFile(FileAccess.Write);

                    if (cs.Position < 0) f.Seek(0, SeekOrigin.End);
                    else f.Seek(cs.Position, SeekOrigin.Begin);
                    int pos = (int)f.Position;

                    byte[] db = new byte[4];
                    byte[] b = cs.Serialize();
                    db[0] = 4; //CardScris
                    db[1] = 0;
                    int i = b.Length;
                    db[2] = (byte)(i % 256);
                    db[3] = (byte)((i - db[2]) / 256);

                    f.Write(db, 0, db.Length);
                    f.Write(b, 0, b.Length);

                    b = EndingBytes();
                    f.Write(b, 0, b.Length);
                    if (cs.Position < 0) cs.Position = pos;
                    return "";

                }
                catch (Exception x)
                {
                    return x.Message;
                }
                finally
                {
                    if (f != null) f.Close();
                }
            }
        }
        /// <summary>
        /// Same framing as SaveCursa with type 5 and status 0.
        /// </summary>
        public string SavePozGPS(PozitieGPS pz, bool pLock)
        {
            FileStream f = null;
            object lc = ExcAccess;
            if (!pLock) lc = new object();
            lock (lc)
            {
                try
                {
                    f = OpenFile(FileAccess.Write);

                    if (pz.Position < 0) f.Seek(0, SeekOrigin.End);
                    else f.Seek(pz.Position, SeekOrigin.Begin);
                    int pos = (int)f.Position;

                    byte[] db = new byte[4];
                    byte[] b = pz.Serialize();
                    db[0] = 5; //PozitieGPS
                    db[1] = 0;
                    int i = b.Length;
                    db[2] = (byte)(i % 256);
                    db[3] = (byte)((i - db[2]) / 256);

                    f.Write(db, 0, db.Length);
                    f.Write(b, 0, b.Length);

                    b = EndingBytes();
                    f.Write(b, 0, b.Length);
                    if (pz.Position < 0) pz.Position = pos;
                return "";

                }
                catch (Exception x)
                {
                    return x.Message;
                }
                finally
                {
                    if (f != null) f.Close();
                }
            }
        }
        /// <summary>
        /// The five bytes 0xFB, 0xFC, 0xFD, 0xFE, 0xFF; their being distinct is what
        /// SeekNextArticle's skip-ahead depends on.
        /// </summary>
        private byte[] EndingBytes()
        {
            byte[] b = new byte[5];
            for (int i = 0; i < b.Length; i++) b[i] = (byte)(0xFB + i);
            return b;
        }
        /// <summary>
        /// byte0 starts at -1 until a file is read or created. ExcAccess gets its own instance so
        /// the locks have a non-null object.
        /// </summary>
        public datelog()
        {
            objects = new List<object>();
            byte0 = -1;
            ExcAccess = new BiletCasa();
            mCurse = new List<Cursa>();
            mRapoarteZ = new List<RaportZ>(); 
        }
    }


    /// <summary>
    /// Button that asks for a second press within Interval milliseconds: the first press turns it
    /// yellow, the second turns it red and raises DoubleClick with ClickNumber 2.
    /// </summary>
    public class DoubleClickButton : Button
    {
        private DispatcherTimer  tm;
        private Brush bBrush;

        bool firstload=true; 
        /// <summary>
        /// The timer is sized from the default Interval of 2000 ms here and resized whenever
        /// Interval changes.
        /// </summary>
        public DoubleClickButton()
        {
            this.Click += DoubleClickButton_Click;
            tm = new DispatcherTimer();
            tm.Tick += Tm_Tick;
            tm.Interval = TimeSpan.FromMilliseconds(this.Interval); //2sec default
            this.Loaded += DoubleClickButton_Loaded;
        }

        private void DoubleClickButton_Loaded(object sender, RoutedEventArgs e)
        {
            // Keeps only the first background seen, so later reloads while the button is yellow or
            // red do not overwrite the colour to restore.
            if (firstload) { bBrush = this.Background; firstload = false; }
        }

        public double Interval
        {
            get { return (double)this.GetValue(IntervalProperty); }
            set
            {
                this.SetValue(IntervalProperty, value);
                // Keeps the timer in step when the value is set through this wrapper.
                tm.Interval = TimeSpan.FromMilliseconds(value);
            }
        }

        /// <summary>
        /// Values set from XAML or bindings skip the wrapper and reach the timer only through the
        /// change callback.
        /// </summary>
        public static readonly DependencyProperty IntervalProperty = DependencyProperty.Register("Interval",
          typeof(double), typeof(DoubleClickButton), new UIPropertyMetadata(2000.0, IntervalPropertyChanged));

        public static void IntervalPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DoubleClickButton target = d as DoubleClickButton;

            // Goes through the wrapper to update the timer. Setting the same value again does not
            // raise another change in WPF, so there is no loop.
            if (target != null)
                target.Interval = (double)e.NewValue;
        }
        //  Status buton: 0 - nu a inceput nimic, presat prima data sau cu elapsedtime
        //  -- St.1 - butonul s-a presat prima data- se asteapta apasarea inca odata (max x msec); 
        //  -- St.2 - butonul a fost apasat a doua oara, argumentul e. ClickNumber=2
        //  -- in ambele cazuri se seteaza proprietatile: DoubleClickButton_Click.Cancel=true anulare actiune
        //  -- ------    "                                       "                    ClearButtonStatus=true sau false: revenire sau nu la 0       
        private int btstate = 0;
        /// <summary>
        /// 0 idle, 1 waiting for the second press, 2 second press handled but not cleared.
        /// </summary>
        public int ButtonStatus { get { return btstate; } }

        /// <summary>
        /// Returns to idle and restores the background captured on Loaded.
        /// </summary>
        public void ClearButtonStatus()
        {
            btstate = 0;
            Background = bBrush;
        }
        public delegate void ClickHandler(object sender, DoubleClickEvent e);
        public event ClickHandler DoubleClick;
        public delegate void TimeElapsedHandler(object sender);
        public event TimeElapsedHandler TimeElapsed;
        /// <summary>
        /// A press in state 2 does nothing, so the button stays inert until ClearButtonStatus is
        /// called.
        /// </summary>
        private void DoubleClickButton_Click(object sender, RoutedEventArgs e) 
        {
            //double click simulation  
            //prima apasare - shimba culoare, iese din click si daca nu e apasat in max 2 secunde -> revenire 
            //la apasare a doua oara returneaza ClickNumber=2, si puteti determina daca s-a apasat de 2 ori (ceea ce inseamna dublu click )  
            //parametri: object- obiectul care apeleaza, rooutedargs - daca aveti nevoie
            //rezultat - .Cancel=true - retrag actiunea
            DoubleClickEvent pdouble = new DoubleClickEvent(e);  

            // First press: subscribers can set Cancel to keep the button idle and start no timer.
            if (btstate == 0)
            {
                //Prima apasare
                pdouble.ClickNumber = 1;
                if (DoubleClick != null)
                    DoubleClick(this, pdouble);
                if (pdouble.Cancel) return;
                btstate = 1;
                Background = Brushes.Yellow;
                tm.Start();

            }
            else if (btstate == 1)
            {
                //Etapa st.2
                btstate = 2;
                tm.Stop();
                // The empty call at Background priority lets the dispatcher handle pending
                // higher-priority work, including rendering, so red shows before the handler runs.
                Background = Brushes.Red;
                
                //Force UI repaint
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
                               new Action(() => { }));
                
                pdouble.ClickNumber = 2;
                //apelat delegatul
                if (DoubleClick != null)
                    DoubleClick(this, pdouble);

                // Cancel is not consulted on the second press. Setting ClearButtonStatus to false
                // keeps the button in state 2.
                if (pdouble.ClearButtonStatus) { ClearButtonStatus(); }

            }

        }

        /// <summary>
        /// Fires once per first press, since the timer is stopped on each tick.
        /// </summary>
        private void Tm_Tick(object sender, EventArgs e)
        {
            tm.Stop();
            // Only a pending first press times out; state 2 is left for the caller to clear.
            if (btstate == 1)
            {
                if (TimeElapsed!=null) TimeElapsed(this); 
                //Timp elapsed st.1: se reintoarce la starea initiala daca nu s-a facut confirmarea a doua apasare
                btstate = 0;
                Background = bBrush;
            }
        }

        /// <summary>
        /// Event arguments passed to DoubleClick and updated by subscribers. The button reads
        /// Cancel after the first press and ClearButtonStatus after the second.
        /// </summary>
        public class DoubleClickEvent
        {
            private RoutedEventArgs ev;
            public RoutedEventArgs RoutedEventArgs
            {
                get
                {
                    return ev;
                }
            }
            public int ClickNumber { get; set; }
            public bool Cancel { get; set; }
            public bool ClearButtonStatus { get; set; }
            public DoubleClickEvent(RoutedEventArgs e)
            {
                ev = e;
                Cancel = false;
                ClickNumber = 0;
                // By default the button returns to idle after the second press is handled.
                ClearButtonStatus = true;
            }
        }
    }
}
