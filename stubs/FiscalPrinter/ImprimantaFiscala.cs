// Stand-in for a Daisy fiscal printer (a device), not the printer itself. It opens one end of a
// socat pseudo-terminal pair by path and answers the frames that 001_DaisyLib/src/Daisy.cs sends,
// the way Daisy.cs reads them, from its own state; like the printer it checks each frame's checksum.
// Amounts are kept in hundredths (bani).
using System.Globalization;
using System.IO.Ports;
using System.Text;

namespace FiscalPrinter;

public class Utilizator
{
    public string Parola = "";
    public long Vanzari;
}

public class Bon
{
    public int Articole;
    public long Suma, Platit;
}

public class ImprimantaFiscala : IDisposable
{
    /// <summary>Password that the date and time command (0x3D) must start with.</summary>
    public string Parola = "0000";
    /// <summary>Printer clock minus this machine's clock; null until the date is set.</summary>
    public TimeSpan? Decalaj;
    public DateTime? Ceas => Decalaj is { } d ? DateTime.Now + d : null;
    public decimal[] CoteTVA = { 19m, 9m, 5m, 0m };
    /// <summary>Number of the last Z report, and the payments taken since it.</summary>
    public long NrZ, Card, Numerar;
    public long ID = 1, NrInv;
    public string NUI = "DY0000000001";
    /// <summary>The open fiscal receipt, null when none is open.</summary>
    public Bon? BonFiscal;
    public bool BonNefiscal;
    public Dictionary<int, Utilizator> Useri =
        Enumerable.Range(1, 30).ToDictionary(i => i, i => new Utilizator { Parola = i.ToString() });
    /// <summary>Set by a test: the next reply carries a wrong last checksum digit.</summary>
    public bool CrcGresit;
    /// <summary>Set by a test: the next reply is cut short after its 0x04 separator and ends in ETX.</summary>
    public bool Scurt;
    /// <summary>Set by a test: sync bytes (0x16) that the next reply is preceded by, as from a busy printer.</summary>
    public int Sincron;

    readonly SerialPort port;
    readonly Thread fir;
    volatile bool oprit;

    public ImprimantaFiscala(string cale)
    {
        port = new SerialPort(cale, 115200) { ReadTimeout = 200 };
        port.Open();
        fir = new Thread(Asculta) { IsBackground = true };
        fir.Start();
    }

    public void Dispose()
    {
        oprit = true;
        fir.Join();
        port.Close();
    }

    // Frame: SOH, length, sequence, command, data, 0x05, four checksum bytes, ETX.
    void Asculta()
    {
        var cadru = new List<byte>();
        while (!oprit)
        {
            int b;
            try { b = port.ReadByte(); }
            catch (TimeoutException) { continue; }
            if (b == 1) cadru.Clear();
            cadru.Add((byte)b);
            if (b != 3 || cadru[0] != 1 || cadru.Count < 10) continue;
            var f = cadru.ToArray();
            cadru.Clear();
            // A frame with a wrong checksum is refused with a lone NAK (0x15), on which the driver resends.
            var r = f.AsSpan(f.Length - 5, 4).SequenceEqual(Bcc(f.Skip(1).Take(f.Length - 6)))
                ? Raspunde(f[2], f[3], Encoding.UTF8.GetString(f, 4, f.Length - 10)) : new byte[] { 0x15 };
            if (Sincron > 0)
            {
                port.Write(Enumerable.Repeat((byte)0x16, Sincron).ToArray(), 0, Sincron);
                Sincron = 0;
                Thread.Sleep(100);
            }
            port.Write(r, 0, r.Length);
        }
    }

    byte[] Raspunde(byte secv, byte cmd, string date)
    {
        string text = "";
        bool eroare = false, nepermis = false;
        switch (cmd)
        {
            case 0x3d: // "parola,dd-MM-yy HH:mm:ss"
                var p = date.Split(',', 2);
                if (p.Length == 2 && p[0] == Parola && DateTime.TryParseExact(p[1], "dd-MM-yy HH:mm:ss",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
                    Decalaj = t - DateTime.Now;
                else eroare = true;
                break;
            case 0x61:
                text = string.Join(",", CoteTVA.Select(c => c.ToString("0.00", CultureInfo.InvariantCulture)));
                break;
            case 0x27:
                if (BonNefiscal) BonNefiscal = false; else nepermis = true;
                break;
            case 0x68: // "utilizator,parola"
                var u = date.Split(',', 2);
                if (BonFiscal != null) nepermis = true;
                else if (u.Length == 2 && int.TryParse(u[0], out var nr) && Useri.TryGetValue(nr, out var ut) && ut.Parola == u[1])
                    ut.Vanzari = 0;
                else eroare = true;
                break;
            case 0x5a:
                text = "FiscalPrinter,1.00,01-01-25,00:00," + NUI;
                break;
            case 0x6e: // fixed-width fields; DaisyLib reads 1 card, 2 cash, 9 Z number, 10 ID, 11 invoice number
                var c = new long[12];
                (c[1], c[2], c[9], c[10], c[11]) = (Card, Numerar, NrZ, ID, NrInv);
                text = string.Join(",", c.Select(v => v.ToString("D10")));
                break;
            case 0x45: // Z report with clearing
                if (BonFiscal != null) { nepermis = true; break; }
                NrZ++;
                text = $"{NrZ},{Card},{Numerar}";
                Card = Numerar = 0;
                break;
            case 0x4c: // "T": open, items, amount, tender, remainder
                var bon = BonFiscal;
                text = bon == null ? "0,0,0,0,0" : $"1,{bon.Articole},{bon.Suma},{bon.Platit},{bon.Suma - bon.Platit}";
                break;
            case 0x6f: // zero-article report
                if (BonFiscal != null) nepermis = true;
                break;
            default:
                eroare = true;
                break;
        }
        // Every status byte has bit 7 set, so none equals the 0x04 separator.
        var st = new byte[] { 0x80, 0x80, 0x80, 0x80, 0x80, 0x80 };
        if (Decalaj == null) st[0] |= 4;
        if (eroare) st[0] |= 32;
        if (nepermis) st[1] |= 2;
        if (BonFiscal != null) st[2] |= 8;
        if (BonNefiscal) st[2] |= 32;

        var d = Encoding.UTF8.GetBytes(text);
        var r = new List<byte> { 1, (byte)(32 + d.Length + 11), secv, cmd };
        r.AddRange(d);
        r.Add(4);
        r.AddRange(st);
        r.Add(5);
        var crc = Bcc(r.Skip(1));
        if (CrcGresit) { crc[3] ^= 1; CrcGresit = false; }
        if (Scurt) { Scurt = false; return r.Take(r.IndexOf(4) + 1).Append((byte)3).ToArray(); }
        r.AddRange(crc);
        r.Add(3);
        return r.ToArray();
    }

    /// <summary>Sum from the length byte through 0x05, four hex digits, each sent as digit + 48.</summary>
    static byte[] Bcc(IEnumerable<byte> b) =>
        b.Sum(x => x).ToString("X4").Select(h => (byte)(Convert.ToInt32(h.ToString(), 16) + 48)).ToArray();
}
