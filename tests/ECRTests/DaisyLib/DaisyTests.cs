using System;
using System.IO;
using System.Linq;
using DaisyLib;
using FiscalPrinter;
using Xunit;

namespace ECRTests;

/// <summary>DaisyLib's jobs against the stand-in printer, each on a fresh socat pair.</summary>
public sealed class DaisyTests : IDisposable
{
    readonly ImprimantaPty pty = new();
    readonly Daisy d = new();
    string er = "";

    ImprimantaFiscala P => pty.P;
    public void Dispose() => pty.Dispose();

    [Fact]
    public void SetDatetime_SetsThePrinterClock_OnlyWithItsPassword()
    {
        d.SetDatetime(pty.A, "gresit", ref er);
        Assert.Equal("Eroare comanda sau parola eronata", er);
        Assert.Null(P.Ceas);
        d.SetDatetime(pty.A, P.Parola, ref er);
        Assert.Equal("", er);
        // Decalaj is the parsed time minus the local clock, so a clock set from the current time
        // lands within seconds of it.
        Assert.InRange((P.Ceas.Value - DateTime.Now).Duration().TotalSeconds, 0, 3);
    }

    [Fact]
    public void CoteTVA_ReadsThePrintersRates()
    {
        P.CoteTVA = new[] { 21m, 11m, 0m };
        string cote = "";
        d.CoteTVA(pty.A, ref cote, ref er);
        Assert.Equal(("", "21.00,11.00,0.00"), (er, cote));
    }

    [Fact]
    public void CancelNonFiscalMode_ClosesTheNonFiscalReceipt()
    {
        P.BonNefiscal = true;
        d.CancelNonFiscalMode(pty.A, ref er);
        Assert.Equal("", er);
        Assert.False(P.BonNefiscal);
        Assert.Equal(0, d.Status()[2] & 32);
    }

    [Fact]
    public void ResetUser_ClearsThatUsersSales_NotWhileAReceiptIsOpen()
    {
        P.Useri[1].Vanzari = 500;
        P.Useri[2].Vanzari = 700;
        d.ResetUser(pty.A, 2, P.Useri[2].Parola, ref er);
        Assert.Equal(("", 0L, 500L), (er, P.Useri[2].Vanzari, P.Useri[1].Vanzari));

        P.BonFiscal = new Bon();
        d.ResetUser(pty.A, 1, P.Useri[1].Parola, ref er);
        Assert.Equal(("Comanda Invalida", 500L), (er, P.Useri[1].Vanzari));
    }

    [Fact]
    public void DiagnosticECR_ReadsTheNUI()
    {
        P.NUI = "DY4400012345";
        d.DiagnosticECR(pty.A, ref er);
        // The NUI travels as the fifth comma field of the 0x5a reply.
        Assert.Equal(("", "DY4400012345"), (er, d.NUI));
    }

    [Fact]
    public void StatusECR_ReadsTotalsAndCounters()
    {
        (P.Card, P.Numerar, P.NrZ, P.ID, P.NrInv) = (1250, 34567, 41, 7, 12);
        // Amounts go out in hundredths as ten-digit fields, so 1250 reads back as 12.50 and 34567
        // as 345.67.
        d.StatusECR(pty.A, ref er);
        Assert.Equal(("", 12.50m, 345.67m, 41L, 7L, 12L), (er, d.Card, d.Cash, d.NrZ, d.ID, d.NrInv));

        (P.Sincron, P.NrZ) = (3, 42);  // busy: sync bytes ahead of the reply
        // Three 0x16 bytes and a 100 ms pause come ahead of this reply; the driver must skip them
        // and still read Z number 42.
        d.StatusECR(pty.A, ref er);
        Assert.Equal(("", 42L), (er, d.NrZ));
    }

    [Fact]
    public void RapZ_AdvancesTheCounterAndClearsTheCash_NotWhileAReceiptIsOpen()
    {
        (P.NrZ, P.Numerar, P.Card) = (41, 34567, 1250);
        d.RapZ(pty.A, ref er);
        // The 0x45 reply carries the new Z number and the cash taken before it is cleared: 41
        // becomes 42, and the cash is 345.67.
        Assert.Equal(("", 42L, 345.67m), (er, d.NrZ, d.Cash));
        d.StatusECR(pty.A, ref er);
        Assert.Equal(("", 42L, 0m, 0m), (er, d.NrZ, d.Cash, d.Card));

        P.BonFiscal = new Bon();
        // The report is refused while a receipt is open, so NrZ stays at 42.
        d.RapZ(pty.A, ref er);
        Assert.Equal(("Eroare", 42L), (er, P.NrZ));
    }

    [Fact]
    public void FRStatus_TellsTheOpenReceiptAndItsAmounts()
    {
        bool deschis = true; int articole = 0; decimal suma = 0, platit = 0, rest = 0;
        d.FRStatus(pty.A, ref deschis, ref articole, ref suma, ref platit, ref rest, ref er);
        Assert.Equal(("", false), (er, deschis));

        P.BonFiscal = new Bon { Articole = 3, Suma = 2750, Platit = 1000 };
        d.FRStatus(pty.A, ref deschis, ref articole, ref suma, ref platit, ref rest, ref er);
        Assert.Equal(("", true, 3, 27.50m, 10.00m), (er, deschis, articole, suma, platit));
    }

    [Fact]
    public void RapZeroArt_RunsOnlyWithNoReceiptOpen()
    {
        d.RapZeroArt(pty.A, ref er);
        Assert.Equal(("", 0), (er, d.Status()[1] & 2));
        P.BonFiscal = new Bon();
        d.RapZeroArt(pty.A, ref er);
        // The zero-article report is refused while a receipt is open, and the refusal raises bit 2
        // of the second status byte.
        Assert.Equal(2, d.Status()[1] & 2);
    }

    [Fact]
    public void ErrorPaths_WrongChecksum_NoAnswer_NoPort()
    {
        // Flipping the low bit of the last checksum digit is enough for the driver to reject the
        // reply.
        P.CrcGresit = true;  // only the last checksum digit is wrong
        d.StatusECR(pty.A, ref er);
        Assert.Equal("Eroare CRC", er);

        P.Dispose();  // nothing answers on the other end any more
        d.SetDatetime(pty.A, "0000", ref er);
        Assert.Equal("Eroare Port Comunicatie", er);
        string cote = "";
        d.CoteTVA(pty.A, ref cote, ref er);
        Assert.Equal("Eroare Comunicatie", er);
        d.ResetUser(pty.A, 1, "1", ref er);
        Assert.Equal("Eroare Comunicatie", er);
        d.RapZeroArt(pty.A, ref er);
        Assert.Equal("Eroare Comunicatie", er);

        // A path with no device behind it must also give some error.
        d.StatusECR(Path.Combine(Path.GetTempPath(), "no-such-port"), ref er);
        Assert.NotEqual("", er);
    }

    /// <summary>This process's open files on the driver's end of the line.</summary>
    int DeschiseA()
    {
        // A is a symlink made by socat; resolving it fully gives the pty device that open
        // descriptors point at.
        string tty = File.ResolveLinkTarget(pty.A, true).FullName;
        // On Linux, each /proc/self/fd entry is a link to the file that the descriptor holds open.
        return Directory.GetFiles("/proc/self/fd").Count(f => File.ResolveLinkTarget(f, false)?.FullName == tty);
    }

    [Fact]
    public void ShortReply_IsAnError_AndThePortIsClosed()
    {
        bool deschis = false; int articole = 0; decimal suma = 0, platit = 0, rest = 0;
        foreach (Action apel in new Action[] {
            () => d.SetDatetime(pty.A, P.Parola, ref er), () => d.ResetUser(pty.A, 1, "1", ref er),
            () => d.DiagnosticECR(pty.A, ref er), () => d.StatusECR(pty.A, ref er), () => d.RapZeroArt(pty.A, ref er),
            () => d.FRStatus(pty.A, ref deschis, ref articole, ref suma, ref platit, ref rest, ref er) })
        {
            // Scurt clears itself after one reply, so it is set again before each call; the reply
            // then ends at its 0x04 separator plus ETX, with no status bytes and no checksum.
            P.Scurt = true;
            apel();
            Assert.NotEqual("", er);
            // Zero open descriptors on A show that the driver closed its port even after this
            // failed read.
            Assert.Equal(0, DeschiseA());
        }
    }
}
