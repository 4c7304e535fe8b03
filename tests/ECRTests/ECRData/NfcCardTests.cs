/*
 * Drives NfcCard through a PC/SC library that reads the card from the file named by NFC_CARD_FILE.
 * Writing the file puts a card on the reader; deleting it takes the card away. The static
 * constructor sets that variable once through libc setenv, and each test starts by deleting the
 * file. Porneste starts the reader loop and polls until the reader is listed and the card state
 * has settled. Reciteste stops and restarts the loop so the card is read fresh. Dispose stops the
 * loop and pauses before removing the file.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using ECRData;
using ECRData.Abonamente;
using Xunit;

namespace ECRTests;

/// <summary>NfcCard's reader loop and card jobs on the PC/SC stand-in (stubs/winscard): the card is
/// the file named by NFC_CARD_FILE; no file, no card.</summary>
public class NfcCardTests : IDisposable
{
    [DllImport("libc")] static extern int setenv(string name, string value, int overwrite);
    /// <summary>
    /// The process id in the name keeps separate test processes from sharing one card file.
    /// </summary>
    static readonly string Fisier = Path.Combine(Path.GetTempPath(), $"nfc-card-{Environment.ProcessId}.bin");
    static NfcCardTests() => setenv("NFC_CARD_FILE", Fisier, 1);

    NfcCard nfc;

    /// <summary>
    /// Every test starts with no card on the reader.
    /// </summary>
    public NfcCardTests() => File.Delete(Fisier);

    public void Dispose()
    {
        nfc?.Stop();
        Thread.Sleep(400);
        File.Delete(Fisier);
    }

    /// <summary>A MIFARE Classic 1K as it leaves the factory: transport keys FF.., data zero.</summary>
    static byte[] CardGol()
    {
        // 1 KB: 16 sectors of four 16-byte blocks; only the first eight bytes of block 0 are set.
        var b = new byte[1024];
        new byte[] { 0xC1, 0x5E, 0x7A, 0x02, 0x81, 0x08, 0x04, 0x00 }.CopyTo(b, 0);
        // Each sector's trailer is its last block, at offset 48 of the 64-byte sector: key A as
        // six 0xFF bytes, four access bytes, then key B as six 0xFF bytes.
        for (int t = 48; t < 1024; t += 64)
            new byte[] { 255, 255, 255, 255, 255, 255, 0xFF, 0x07, 0x80, 0x69, 255, 255, 255, 255, 255, 255 }.CopyTo(b, t);
        return b;
    }

    /// <summary>
    /// Key A is the first six bytes of the sector trailer, e.g. sector 2 gives bytes 176 to 181.
    /// </summary>
    static byte[] CheieA(byte[] card, int sector) => card.Skip(sector * 64 + 48).Take(6).ToArray();

    static void Asteapta(Func<bool> cond) => Assert.True(SpinWait.SpinUntil(cond, 5000));

    /// <summary>Starts the reader loop as the windows do and waits for the card in the file.</summary>
    NfcCard Porneste(string cif, byte[] card)
    {
        if (card != null)
            File.WriteAllBytes(Fisier, card);
        nfc = new NfcCard { CIF = cif, Firma = "Transport SRL" };
        nfc.Start();
        // A card counts as settled once it was read as new, or gave an error, or gave a holder
        // name.
        Asteapta(() => nfc.NfcDevices.Count > 0 && nfc.CardPrezent == (card != null) && (card == null || nfc.CardNou || nfc.CardError != null || nfc.Nume != null));
        return nfc;
    }

    NfcCard Reciteste(string cif)
    {
        nfc.Stop();
        Thread.Sleep(400);
        return Porneste(cif, File.ReadAllBytes(Fisier));
    }

    /// <summary>
    /// Fills every field that the write-then-read test checks.
    /// </summary>
    static void Titular(NfcCard c)
    {
        c.IdCard = 70001; c.Nume = "Popescu"; c.Prenume = "Ion"; c.CarteId = "AB123"; c.CNP = "1900101123456"; c.DataNasterii = new(1990, 1, 1);
        c.IdTipLeg = 3; c.LegText = "Legea 147"; c.Student = true; c.SoldPrePaid = 35.5m; c.NrImagini = 2;
        c.AlimetariPrePaidInAsteptare.Add(new() { Data = new(2024, 3, 5, 8, 30, 0), Suma = 20m, Plata = 1 });
        // One route with stops reads back as "12(3-4)"; the two routes without stops in Abonament2
        // read back as "300/301".
        c.Abonament1 = new() { DeLa = new(2024, 3, 1), PanaLa = new(2024, 3, 31), NrZile = 31, TraseeCard = new() { new() { Id = 12, IdPlec = 3, IdSos = 4 } } };
        c.Abonament2 = new() { DeLa = new(2024, 4, 1), PanaLa = new(2024, 4, 30), NrZile = 30, TraseeCard = new() { new() { Id = 300 }, new() { Id = 301 } } };
    }

    [Fact]
    public void Start_ListsTheReader_AndSeesTheCardArriveAndLeave()
    {
        int schimbari = 0;
        var c = Porneste("RO 12345678", null);
        // Subscribed after Porneste, so only the arrival and the removal below are counted.
        c.CardStateChanged += () => schimbari++;
        Assert.Equal(new[] { "Stand-in NFC Reader 0" }, c.NfcDevices);

        File.WriteAllBytes(Fisier, CardGol());
        Asteapta(() => schimbari == 1);
        Assert.Equal((true, true, (string)null, "Mifare Standard 1K", "Card nou"), (c.CardPrezent, c.CardNou, c.CardError, c.CardTypeName, c.Text));

        File.Delete(Fisier);
        Asteapta(() => schimbari == 2);
        Assert.False(c.CardPrezent);
    }

    [Fact]
    public void WriteCard_ThenReadCard_GivesBackTheHolder_AndFormatCardMakesItBlankAgain()
    {
        var c = Porneste("12345678", CardGol());
        Titular(c);
        Assert.Null(c.WriteCard());
        Assert.False(c.CardNou);
        var scris = File.ReadAllBytes(Fisier);
        // WriteCard replaces sector 0's factory key, and sectors 1 to 15 end up sharing one key
        // that differs from sector 0's.
        Assert.NotEqual(CheieA(CardGol(), 0), CheieA(scris, 0));
        Assert.NotEqual(CheieA(scris, 0), CheieA(scris, 1));
        Assert.All(Enumerable.Range(1, 15), s => Assert.Equal(CheieA(scris, 1), CheieA(scris, s)));

        var r = Reciteste("12345678");
        Assert.Equal(((string)null, false, 70001, "Popescu", "Ion", true, false, 35.5m), (r.CardError, r.CardNou, r.IdCard, r.Nume, r.Prenume, r.Student, r.Elev, r.SoldPrePaid));
        Assert.Equal(("AB123", "1900101123456", (DateTime?)new DateTime(1990, 1, 1), (int?)3, "Legea 147"), (r.CarteId, r.CNP, r.DataNasterii, r.IdTipLeg, r.LegText));
        var ap = Assert.Single(r.AlimetariPrePaidInAsteptare);
        Assert.Equal((new DateTime(2024, 3, 5, 8, 30, 0), 20m, (byte)1), (ap.Data, ap.Suma, ap.Plata));
        Assert.Equal((new DateTime(2024, 3, 1), new DateTime(2024, 3, 31), "12(3-4)"), (r.Abonament1.DeLa, r.Abonament1.PanaLa, r.Abonament1.Trasee));
        Assert.Equal((new DateTime(2024, 4, 1), new DateTime(2024, 4, 30), "300/301"), (r.Abonament2.DeLa, r.Abonament2.PanaLa, r.Abonament2.Trasee));
        // CreateCard builds a Card with one Card2 carrying the card id, and both subscriptions get
        // IdCard -1 and IdCard2 equal to that id.
        Card card = r.CreateCard();
        Assert.Equal(("Popescu", "Ion", "AB123", "1900101123456", (int?)3, true), (card.Nume, card.Prenume, card.CI, card.CNP, card.IdTipLeg, card.DinCardNfc));
        var c2 = Assert.Single(card.Carduri);
        Assert.Equal((70001, (bool?)true, false), (c2.Id, c2.Student, c2.Anulat));
        Assert.Equal(new[] { r.Abonament1, r.Abonament2 }, card.Abonamente);
        Assert.All(card.Abonamente, a => Assert.Equal((-1, (int?)70001), (a.IdCard, a.IdCard2)));

        string terminat = "?";
        r.WriteFinished += e => terminat = e;
        r.FormatCard();
        // WriteFinished reports null on success, and the card counts as new again.
        Assert.Equal(((string)null, true), (terminat, r.CardNou));
        var gol = File.ReadAllBytes(Fisier);
        Assert.All(Enumerable.Range(0, 16), s => Assert.Equal(CheieA(CardGol(), 0), CheieA(gol, s)));
        // Every key is back to the factory value, and the data blocks 1, 2, 4, 5 and 6 are all
        // zero.
        Assert.All(new[] { 1, 2, 4, 5, 6 }, b => Assert.All(gol.Skip(b * 16).Take(16), x => Assert.Equal(0, x)));
    }

    [Fact]
    public void ParseBuffer_ReadsBackATripCountWithAnFFByte()
    {
        var c = new NfcCard { IdCard = 5, Nume = "Pop", NrImagini = 1, Abonament1 = new() { DeLa = new(2024, 3, 1), PanaLa = new(2024, 3, 31), NrCal = 255 } };
        var r = new NfcCard();
        // A trip count of 255 is a single 0xFF byte, and it survives the WriteBuffer and
        // ParseBuffer round trip.
        r.ParseBuffer(c.WriteBuffer());
        Assert.Equal(255, r.Abonament1.NrCal);
    }

    [Fact]
    public void ReadCard_RefusesAnotherCompanysCard_NoOwnCif_AndAWrongSectorKey()
    {
        var c = Porneste("12345678", CardGol());
        Titular(c);
        Assert.Null(c.WriteCard());

        // A card written under CIF 12345678 and read under another CIF is refused, and the message
        // names the company written on the card.
        Assert.Equal("Card invalid (Transport SRL)", Reciteste("87654321").CardError);
        var d = Reciteste("12345678");
        d.Firma = "Călători Iași";  // 16 bytes in UTF-8: ";" and the CIF go to block 2
        Assert.Null(d.WriteCard());
        Assert.Equal("Card invalid (Călători Iași)", Reciteste("87654321").CardError);
        // A CIF of just "RO" is treated as missing, both when reading and when writing.
        var faraCif = Reciteste("RO");
        Assert.Equal("Eroare initializare: lipseste CF propriu.", faraCif.CardError);
        Assert.Equal("Eroare initializare: lipseste CF propriu.", faraCif.WriteCard());

        var card = File.ReadAllBytes(Fisier);
        // Flips one bit of sector 2's key A, so authenticating block 8, the first block of sector
        // 2, fails.
        card[2 * 64 + 48] ^= 1;
        File.WriteAllBytes(Fisier, card);
        Assert.Equal("Eroare autentificare block 8", Reciteste("12345678").CardError);
    }
}
