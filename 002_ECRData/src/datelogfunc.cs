/*
 * Reflection-based binary codec shared by the record classes: SetValue reads one property from a
 * byte buffer at a ref index and GetBytes writes one, each moving the index by the encoded width
 * so callers chain calls in a fixed order. Nullable value types get a leading flag byte (1 null, 0
 * present) and still a full-width payload, which keeps positions fixed. Enums travel as four-byte
 * ints, dates as six bytes offset from year 2000, times as three bytes and decimals as their 16
 * GetBits bytes. The other helpers build standalone money and date bytes, sum bytes for checksums
 * and cut text at a 0 character.
 */
using System;
using System.Text;
using System.Reflection;

namespace ECRData
{
    public static class datelogfunc 
    {
        /// <summary>
        /// Decodes the property at index into obj and advances index; len matters only for strings,
        /// where 0 or less means 0-terminated. Unsupported types throw, as do flag or bool bytes
        /// other than 0 and 1.
        /// </summary>
        public static void SetValue(object obj, PropertyInfo p, int len, ref byte[] buf, ref int index)
        {
            Type pt = p.PropertyType;
            byte isnull = 0;
            Type U = Nullable.GetUnderlyingType(pt);
            if (U != null)
            {
                pt = U;
                // Flag 1 sets null, but the payload that follows is still skipped below so the
                // next field lines up.
                if (buf[index] == 1)
                {
                    p.SetValue(obj, null, null);
                    isnull = 1;
                }
                else
                {
                    if (buf[index] != 0) throw new Exception("Valoare de null invalida");
                }
                index++;
            }

            if (pt.IsEnum)
            {
                pt = typeof(int);
            }

            if (pt == typeof(string))
            {
                // Variable-length string: the length counts up to and including the first 0 byte.
                // Example: bytes A, B, 0 give len 3, value "AB", and index moves 3. With no
                // terminator the rest of the buffer is taken.
                if (len <= 0)
                {
                    // cauta valoare finala                
                    int k = index;
                    while (k < buf.Length)
                    {
                        if (buf[k] == 0)
                            break;
                        k = k + 1;
                    }
                    len = k - index + (k < buf.Length ? 1 : 0);
                }
                String valInitial = System.Text.Encoding.ASCII.GetString(buf, index, len);
                // Fixed-width strings are padded after a 0 byte by GetBytes, so the text is cut at
                // that first 0.
                valInitial = datelogfunc.GetString(valInitial);
                index = index + len;
                p.SetValue(obj, valInitial, null);
            }
            else if (pt == typeof(bool))
            {
                // calitatea poate avea valoarea nula
                if (isnull == 0)
                {
                    if (buf[index] == 1)
                        p.SetValue(obj, true, null);
                    else if (buf[index] == 0)
                        p.SetValue(obj, false, null);
                    else
                        throw new Exception("Valoare false invalida");
                }
                index = index + 1;
            }
            else if (pt == typeof(Byte))
            {
                if (isnull == 0)
                    p.SetValue(obj, buf[index], null);
                index = index + 1;

            }
            else if (pt == typeof(Int32))
            {
                if (isnull == 0)
                {
                    // BitConverter uses the machine's byte order, the same order GetBytes writes
                    // with.
                    Int32 val = BitConverter.ToInt32(buf, index);
                    p.SetValue(obj, val, null);
                }
                index = index + 4;
            }
            else if (pt == typeof(UInt16))
            {
                if (isnull == 0)
                {
                    UInt16 val = BitConverter.ToUInt16(buf, index);
                    p.SetValue(obj, val, null);
                }
                index = index + 2;
            }
            else if (pt == typeof(Int16))
            {
                if (isnull == 0)
                {
                    Int16 val = BitConverter.ToInt16(buf, index);
                    p.SetValue(obj, val, null);
                }
                index = index + 2;
            }
            else if (pt == typeof(DateTime))
            {
                if (isnull == 0)
                {
                    // The year is an offset from 2000; an impossible month, day or time makes the
                    // constructor throw, which the record's Deserialize turns into Error.
                    DateTime d = new DateTime(2000 + buf[index], buf[index + 1], buf[index + 2], buf[index + 3], buf[index + 4], buf[index + 5]);
                    p.SetValue(obj, d, null);
                } 
                index = index + 6;
            }
            else if (pt == typeof(TimeSpan))
            {
                if (isnull == 0)
                {
                    // Only hours, minutes and seconds are stored; days and fractions of a second
                    // are lost.
                    TimeSpan t = new TimeSpan(buf[index], buf[index + 1], buf[index + 2]);
                    p.SetValue(obj, t, null);
                }
                index = index + 3;
            }
            else if (pt == typeof(Decimal))
            {
                if (isnull == 0)
                {
                    // Rebuilds the decimal from the four ints in the same order GetBytes wrote
                    // them from Decimal.GetBits.
                    Int32[] bits = new Int32[4];
                    bits[0] = BitConverter.ToInt32(buf, index);
                    index = index + 4;
                    bits[1] = BitConverter.ToInt32(buf, index);
                    index = index + 4;
                    bits[2] = BitConverter.ToInt32(buf, index);
                    index = index + 4;
                    bits[3] = BitConverter.ToInt32(buf, index);
                    index = index + 4;

                    Decimal d = new Decimal(bits);
                    p.SetValue(obj, d, null);
                }
                else
                    index = index + 16;
            }
            else if (pt == typeof(Double))
            {
                if (isnull == 0)
                {
                    double d = BitConverter.ToDouble(buf, index);
                    index = index + 8;
                    p.SetValue(obj, d, null);
                }
                else
                    index = index + 8;
            }
            else
                throw new Exception(pt.ToString() + ": caz netratat.");
        }

        /// <summary>
        /// Encodes the property into buf at index and advances index; buf must have room, since
        /// writing past its end throws. For nullable value types a null is written as flag 1
        /// followed by a default payload (zero, or DateTime.Now for dates), so it has the same
        /// width the reader skips.
        /// </summary>
        public static void GetBytes(object obj, PropertyInfo p, int len, ref byte[] buf, ref int index)
        {
            Type pt = p.PropertyType;
            bool isNullable = false;
            byte isnull = 0;
            Type U = Nullable.GetUnderlyingType(pt);
            if (U != null)
            {
                pt = U;
                isNullable = true;
            }

            if (pt.IsEnum)
            {
                pt = typeof(int);
            }

            object o = p.GetValue(obj, null);
            if (o == null) isnull = 1;
            byte[] bb0=null;
            if (pt == typeof(string))
            {
                // A null string is written as empty text; ASCII encoding turns non-ASCII
                // characters into '?'. With len 0 or less a 0 terminator is appended and counted
                // in the width.
                if (o == null) o = "";
                bb0 = Encoding.ASCII.GetBytes((String)o);
                if (len <= 0)
                {
                    byte[] bb1 = new byte[bb0.Length + 1];
                    Array.Copy(bb0, bb1, bb0.Length);
                    bb1[bb0.Length] = 0;
                    bb0 = bb1;
                    len = bb0.Length;
                }
            }
            else if (pt == typeof(byte) || pt==typeof(bool))
            {
                // Byte and bool are written here and return early: one byte, or for nullable types
                // the flag then the value, two bytes.
                len = 1;
                if (pt == typeof(bool))
                {
                    if (o != null && (bool)o == true)
                        o = (byte)1;
                    else o = (byte)0;
                }
                if (isNullable)
                {
                    buf[index] = isnull;
                    if (o == null) o = (byte)0;
                    buf[index + 1] = (byte)(o);
                    len = 2;
                }
                else buf[index] = (byte)o;
                index = index + len;
                return;
            }
            else if (pt == typeof(Int32))
            {
                if (isNullable && o == null) o = 0;
                bb0 = BitConverter.GetBytes((Int32)o);
                len = bb0.Length;
            } 
            else if (pt == typeof(UInt16))
            {
                if (isNullable && o == null) o = (ushort)0;
                bb0 = BitConverter.GetBytes((UInt16)o);
                len = bb0.Length;
            }
            else if (pt == typeof(Int16))
            {
                if (isNullable && o == null) o = (short)0;
                bb0 = BitConverter.GetBytes((Int16)o);
                len = bb0.Length;
            }
            else if (pt == typeof(DateTime))
            {
                if (isNullable && o == null) o = DateTime.Now;
                len = 6;
                bb0 = new byte[len];
                DateTime d = (DateTime)o;
                // Only years 2000 to 2255 fit in the offset byte; milliseconds are dropped.
                bb0[0] = (byte)(d.Year - 2000);
                bb0[1] = (byte)(d.Month);
                bb0[2] = (byte)(d.Day);
                bb0[3] = (byte)(d.Hour);
                bb0[4] = (byte)(d.Minute);
                bb0[5] = (byte)(d.Second);
            }
            else if (pt == typeof(TimeSpan))
            {
                if (isNullable && o == null) o = TimeSpan.Zero;
                len = 3;
                bb0 = new byte[len];
                TimeSpan d = (TimeSpan)o;
                bb0[0] = (byte)(d.Hours);
                bb0[1] = (byte)(d.Minutes);
                bb0[2] = (byte)(d.Seconds);
            }
            else if (pt == typeof(Decimal))
            {
                if (isNullable && o == null) o = decimal.Zero;
                Int32[] bits = Decimal.GetBits((decimal)o);
                // GetBits returns four ints, so the payload is 16 bytes.
                len = bits.Length * 4;
                bb0 = new byte[len];
                for (int i = 0; i < 4; i++)
                {
                    byte[] bb = BitConverter.GetBytes(bits[i]);
                    Array.Copy(bb, 0, bb0, i * 4, 4);
                }
            }
            else if (pt == typeof(Double))
            {
                if (isNullable && o == null) o = 0.0d;
                bb0 = BitConverter.GetBytes((Double)o);
                len = bb0.Length;
            }
            if (isNullable)
            {
                buf[index] = isnull;
                index++;
            }
            // For fixed-width strings, longer text is cut to len with no terminator; shorter text
            // gets a 0 and then random printable bytes 32 to 127, which the reader drops after the
            // 0. Example: "AB" with len 5 gives A, B, 0 and two random bytes.
            Array.Copy(bb0, 0, buf, index, Math.Min(bb0.Length, len));            
            if (bb0.Length < len)
            {
                buf[index + bb0.Length] = 0;
                Random r = new Random();
                if (pt == typeof(string))
                    for (int i = index + bb0.Length + 1; i < index + len; i++) buf[i] = (byte)r.Next(32, 128); 
                else
                    for (int i = index + bb0.Length; i < index + len; i++) buf[i] = (byte)0;
            }            
            index = index + len;
        }

        /// <summary>
        /// Six-byte money value: an Int16 of ten-thousandths followed by an Int32 whole part.
        /// Example: stored 3456 and 12 read back as 12.3456.
        /// </summary>
        public static decimal bytesToMoney(ref byte[] buf, int index)
        {
            // primii 2 bytes = zecimale
            // ultimii 4 bytes = intregi
            Int16 zec = BitConverter.ToInt16(buf, index);
            decimal zecimala = (decimal)zec / (decimal)10000;
            Int32 intreg = BitConverter.ToInt32(buf, index + 2);
            return (decimal)intreg + zecimala;
        }

        public static byte[] moneyToBytes(decimal val)
        {
            // The casts truncate toward zero, so digits past the fourth decimal are lost and a
            // negative value keeps its sign in both parts: -1.5 becomes -1 and -5000, which reads
            // back as -1.5.
            Int32 intreg = (Int32)val;
            byte[] b1 = BitConverter.GetBytes(intreg);
            Int16 zec = (Int16)((val - intreg) * 10000);
            byte[] b2 = BitConverter.GetBytes(zec);
            byte[] b = new byte[b1.Length + b2.Length];
            // primii 2 bytes = zecimale
            // ultimii 4 bytes = intregi
            Array.Copy(b2, 0, b, 0, b2.Length);
            Array.Copy(b1, 0, b, b2.Length, b1.Length);
            return b;
        }

        /// <summary>
        /// Same six-byte layout as the DateTime case of GetBytes.
        /// </summary>
        public static byte[] dateToBytes(DateTime d)
        {
            int len = 6;
            byte[] b = new byte[len];
            b[0] = (byte)(d.Year - 2000);
            b[1] = (byte)(d.Month);
            b[2] = (byte)(d.Day);
            b[3] = (byte)(d.Hour);
            b[4] = (byte)(d.Minute);
            b[5] = (byte)(d.Second);
            return b;
        }

        public static DateTime bytesToDateTime(ref byte[] buf, int index)
        {
            // A zero first byte is taken as no date and returns the current time, so a date in the
            // year 2000 cannot be read back here.
            if (buf[index] == 0) return DateTime.Now;
            DateTime d = new DateTime(2000 + buf[index], buf[index + 1], buf[index + 2], buf[index + 3], buf[index + 4], buf[index + 5]);
            return d;
        }

        /// <summary>
        /// Plain sum of the first len bytes as an int; callers store it in two bytes, low byte
        /// first.
        /// </summary>
        public static int CRC(ref byte[] buf, int len)
        {
            int i;
            int crc = 0;
            for (i = 0; i < len; i++) crc += buf[i];
            return crc;
        }

        /// <summary>
        /// Returns the text before the first 0 character, or s unchanged if there is none.
        /// </summary>
        public static String GetString(String s)
        {
            int i = 0; 
            while (i < s.Length)
            {
                if (s[i] == 0) return s.Substring(0, i);
                i++;
            }
            return s; 
        }

    }
}
