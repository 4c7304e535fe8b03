using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ECRData.Abonamente;

namespace ECRData
{
    /// <summary>
    /// The rules of the register's screens that need no window: the GPS position read from an NMEA
    /// sentence, the subscription check when a card is validated and the price of a subscription.
    /// </summary>
    public static class CasaMarcatReguli
    {
        /// <summary>
        /// Reads one RMC sentence ("$GPRMC,hhmmss,A,4426.1234,N,02606.5678,E,...*hh", any talker). True
        /// when the line is such a sentence with a good checksum; fix is then its status (A = valid), and
        /// only a valid fix changes lat and lon (degrees, south and west negative). Any other line gives
        /// false and changes nothing.
        /// </summary>
        public static bool PozitieNMEA(string linie, ref bool fix, ref double lat, ref double lon)
        {
            if (linie == null) return false;
            linie = linie.Trim();
            int st = linie.IndexOf('*');
            if (!linie.StartsWith("$") || st < 0 || linie.Length < st + 3) return false;
            // The checksum is the XOR of the characters between '$' and '*', in two hex digits.
            int cs = 0;
            for (int i = 1; i < st; i++) cs ^= linie[i];
            if (string.Compare(cs.ToString("X2"), linie.Substring(st + 1, 2), true) != 0) return false;
            string[] f = linie.Substring(1, st - 1).Split(',');
            if (f.Length < 7 || !f[0].EndsWith("RMC")) return false;
            double la = 0, lo = 0;
            fix = f[2] == "A" && Grade(f[3], f[4], out la) && Grade(f[5], f[6], out lo);
            if (fix)
            {
                lat = la;
                lon = lo;
            }
            return true;
        }

        /// <summary>
        /// (d)ddmm.mmmm: the last two digits before the point and the decimals are minutes. 4426.5 N gives
        /// 44.441666...; S and W give the value negative.
        /// </summary>
        private static bool Grade(string v, string emisfera, out double g)
        {
            g = 0;
            double d;
            if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return false;
            g = Math.Floor(d / 100);
            g += (d - g * 100) / 60;
            if (emisfera == "S" || emisfera == "W") g = -g;
            return true;
        }

        /// <summary>
        /// The card's subscription valid on zi: the first of the two whose period, or second period,
        /// holds zi. Null when neither does.
        /// </summary>
        public static Abonament AbonamentValabil(Abonament ab1, Abonament ab2, DateTime zi)
        {
            foreach (Abonament a in new Abonament[] { ab1, ab2 })
            {
                if (a == null) continue;
                if (zi >= a.DeLa.Date && zi <= a.PanaLa.Date) return a;
                if (a.Perioada2 && a.DeLa2.HasValue && a.PanaLa2.HasValue && zi >= a.DeLa2.Value.Date && zi <= a.PanaLa2.Value.Date) return a;
            }
            return null;
        }

        /// <summary>
        /// Why the subscription cannot be validated on route idTras on day zi; null when it can. A
        /// subscription without SaDu holds Monday to Friday only, and one with a trip count (NrCal
        /// above 0) ends when NrCalEf reaches it.
        /// </summary>
        public static string Validare(Abonament ab, int? idTras, DateTime zi)
        {
            if (ab == null) return "Abonament expirat";
            if (!ab.SaDu && (zi.DayOfWeek == DayOfWeek.Saturday || zi.DayOfWeek == DayOfWeek.Sunday))
                return "Abonament fara sambata si duminica";
            if (!ab.ToateTraseele && (ab.TraseeCard == null || !ab.TraseeCard.Exists(t => t.Id == idTras)))
                return "Traseul nu este pe abonament";
            if (ab.NrCal > 0 && ab.NrCalEf >= ab.NrCal) return "Calatorii epuizate";
            return null;
        }

        /// <summary>
        /// The travel days of the subscription: every day of its period and of its second period,
        /// Saturdays and Sundays only with SaDu.
        /// </summary>
        private static int ZileCalatorie(Abonament abo)
        {
            int n = Zile(abo.DeLa, abo.PanaLa, abo.SaDu);
            if (abo.Perioada2 && abo.DeLa2.HasValue && abo.PanaLa2.HasValue)
                n += Zile(abo.DeLa2.Value, abo.PanaLa2.Value, abo.SaDu);
            return n;
        }

        private static int Zile(DateTime dela, DateTime panala, bool sadu)
        {
            int n = 0;
            for (DateTime d = dela.Date; d <= panala.Date; d = d.AddDays(1))
                if (sadu || (d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday)) n++;
            return n;
        }

        /// <summary>
        /// The price of the subscription from its routes' ticket prices (TraseuAbonament.Pret): one
        /// ticket per route and trip, CalZiTras trips a day (2, there and back, when not limited), on each
        /// travel day. Routes with the same two stops in either direction count once, as on the receipt.
        /// Example: 5.00 and 3.00 on two routes, 20 travel days, 2 trips a day give 320.00.
        /// </summary>
        public static decimal PretAbonament(Abonament abo, List<TraseuAbonament> trasee)
        {
            List<TraseuAbonament> ir = new List<TraseuAbonament>();
            foreach (TraseuAbonament ta in trasee)
                if (!ir.Exists(x => (x.IdPlec == ta.IdPlec && x.IdSos == ta.IdSos) || (x.IdPlec == ta.IdSos && x.IdSos == ta.IdPlec)))
                    ir.Add(ta);
            decimal pret = ir.Sum(x => x.Pret ?? 0m);
            return Math.Round(pret * ZileCalatorie(abo) * (abo.CalZiTras ?? 2), 2);
        }
    }
}
