/*
 * Round-trips subscriptions through NfcCard's write and parse, and checks Abonament's copy, card
 * import and date rules against fixed data. Abo builds a subscription with two periods and two
 * route trips, and Integral builds a whole-month one. Citit writes both as the two images of one
 * card and returns the card as parsed, so each card test sees what a real read would give.
 */
using System;
using System.Linq;
using ECRData;
using ECRData.Abonamente;
using Xunit;

namespace ECRTests;

/// <summary>Abonament: its card image as NfcCard reads it back, the extension copy, the import from
/// the card and the period rules.</summary>
public class AbonamentTests
{
    /// <summary>
    /// The route text that the two trips built by Abo describe; both Trasee and the joined Denumire
    /// values are compared with it.
    /// </summary>
    const string Rute = "12(3-4)/300(700-8-c)";

    /// <summary>
    /// The periods of 10 days (1 to 10 March) and 5 days (20 to 24 March) make the 15 days in
    /// NrZile.
    /// </summary>
    static Abonament Abo(bool siLoc) => new()
    {
        DeLa = new(2024, 3, 1), PanaLa = new(2024, 3, 10), Perioada2 = true, DeLa2 = new(2024, 3, 20), PanaLa2 = new(2024, 3, 24),
        NrZile = 15, NrZileText = "15", SaDu = true, CalZiTras = 2, Val = 123.5m, TVA = 19m, BonEmis = true, NrCal = 300, NrCalEf = 7,
        TraseeSiLoc = (byte)(siLoc ? 1 : 0),
        TraseeCard = new() { new() { Id = 12, IdPlec = 3, IdSos = 4, Factura = true, ZiCard = 5, ZiCardCal = 1 },
                             new() { Id = 300, IdPlec = 700, IdSos = 8, Comutare = true, ZiCard = 6, ZiCardCal = 2 } },
    };

    static Abonament Integral() => new() { DeLa = new(2024, 4, 1), PanaLa = new(2024, 4, 30), NrZile = 30, Integral = true, ToateTraseele = true, CuSc = true };

    /// <summary>Writes the card through NfcCard.WriteBuffer and parses it as a card read would.</summary>
    static NfcCard Citit(bool v, Abonament a1, Abonament a2)
    {
        // NrImagini 2 holds both subscriptions; IdCard 77 is the id that the saved subscription in
        // Card_ImportFromCard carries.
        var c = new NfcCard { IdCard = 77, Nume = "Pop", Prenume = "Ana", VersiuneIxlevikQuavoto = v, NrImagini = 2, Abonament1 = a1, Abonament2 = a2 };
        var r = new NfcCard();
        Assert.True(r.ParseBuffer(c.WriteBuffer()));
        return r;
    }

    static string Denumiri(Abonament a) => string.Join("/", a.TraseeCard.Select(t => t.Denumire));

    [Theory]
    [InlineData(false, false, Rute)]
    [InlineData(true, true, Rute)]
    [InlineData(true, false, "12/300")]
    public void ImagineCard_IsReadBackByNfcCard(bool v, bool siLoc, string trasee)
    {
        // When VersiuneIxlevikQuavoto is set and TraseeSiLoc is 0, only the route ids come back
        // ("12/300"); the other two cases keep the full route text.
        var r = Citit(v, Abo(siLoc), Integral());
        var a = r.Abonament1;
        Assert.Equal((new DateTime(2024, 3, 1), new DateTime(2024, 3, 10), new DateTime?(new(2024, 3, 20)), new DateTime?(new(2024, 3, 24)), true, 15, "15"),
            (a.DeLa, a.PanaLa, a.DeLa2, a.PanaLa2, a.Perioada2, a.NrZile, a.NrZileText));
        Assert.Equal((true, false, (int?)2, (decimal?)123.5m, (decimal?)19m, true, 300, false),
            (a.SaDu, a.CuSc, a.CalZiTras, a.Val, a.TVA, a.AreBonEmis, a.NrCal, a.ToateTraseele));
        Assert.Equal((trasee, trasee), (a.Trasee, Denumiri(a)));
        Assert.Equal(new byte[] { 1, 2 }, a.TraseeCard.Select(t => t.ZiCardCal));
        // The two card versions keep different trip data: ZiCard in one, NrCalEf and Factura in
        // the other.
        if (v)
            Assert.Equal(new byte[] { 5, 6 }, a.TraseeCard.Select(t => t.ZiCard));
        else
        {
            Assert.Equal(7, a.NrCalEf);
            Assert.Equal(new[] { true, false }, a.TraseeCard.Select(t => t.Factura));
        }

        var b = r.Abonament2;
        // An integral image reads back with NrZileText "Integral", NrCal -1 and no receipt issued.
        Assert.Equal((new DateTime(2024, 4, 1), new DateTime(2024, 4, 30), false, true, "Integral", true, true, -1, false),
            (b.DeLa, b.PanaLa, b.Perioada2, b.Integral, b.NrZileText, b.ToateTraseele, b.CuSc, b.NrCal, b.AreBonEmis));
    }

    [Fact]
    public void ImagineCard_TakesTheRoutesFromTheTraseeText_WithNoTrips()
    {
        var a = Abo(true);
        // With no trips, the image is built from the Trasee text, and the parsed trips carry no
        // day counts.
        a.TraseeCard = null;
        a.Trasee = Rute;
        var r = Citit(true, a, Integral()).Abonament1;
        Assert.Equal((Rute, Rute), (r.Trasee, Denumiri(r)));
        Assert.All(r.TraseeCard, t => Assert.Equal(0, t.ZiCard + t.ZiCardCal));
    }

    [Fact]
    public void CopyFrom_Nou_KeepsRoutesAndOptions_NotPriceReceiptOrTrips()
    {
        var ab = Abo(false);
        var nou = new Abonament();
        // With true, the copy keeps the options and routes but clears the price, the receipt and
        // the used count.
        nou.CopyFrom(ab, true);
        Assert.Equal((true, (int?)2, 300, Rute), (nou.SaDu, nou.CalZiTras, nou.NrCal, Denumiri(nou)));
        Assert.Equal(((decimal?)null, false, 0), (nou.Val, nou.AreBonEmis, nou.NrCalEf));
        Assert.All(nou.TraseeCard, t => Assert.Equal(0, t.ZiCard + t.ZiCardCal));
        // The new trips are new objects; none is shared with the source.
        Assert.DoesNotContain(nou.TraseeCard, ab.TraseeCard.Contains);

        var copie = new Abonament();
        // With false, everything is copied, trip day counts included.
        copie.CopyFrom(ab, false);
        Assert.Equal(((decimal?)123.5m, true, 7), (copie.Val, copie.AreBonEmis, copie.NrCalEf));
        Assert.Equal(new byte[] { 1, 2 }, copie.TraseeCard.Select(t => t.ZiCardCal));
    }

    [Fact]
    public void Card_ImportFromCard_TakesTripsAndReceiptFromTheCard()
    {
        var card = new Card();
        var salvat = new Abonament { IdCard2 = 77, DeLa = new(2024, 3, 1), NrCalEf = 2 };
        card.Abonamente.Add(salvat);
        // Set to Unchanged so that the import's change of state can be seen.
        salvat.State = ObjectState.Unchanged;
        var nfc = Citit(false, Abo(false), Integral());

        // The saved subscription has card id 77 and the first image's start date; the import takes
        // NrCalEf 7 and the issued receipt from the card and marks it Modified.
        Assert.True(card.ImportFromCard(nfc));
        Assert.Equal((7, true, ObjectState.Modified), (salvat.NrCalEf, salvat.AreBonEmis, salvat.State));
        // A second import finds nothing new and returns false.
        Assert.False(card.ImportFromCard(nfc));
    }

    [Fact]
    public void CheckDate_Integral_IsOneMonthLessADay_OtherwiseTheDayCount()
    {
        var a = new Abonament { DeLa = new(2024, 1, 16), PanaLa = new(2024, 2, 15), Integral = true };
        // 16 January to 15 February is one month less a day: 16 days of January plus 15 of
        // February make 31, and the subscription stays integral.
        a.CheckDate(null);
        Assert.Equal(((string)null, 31, true, "Integral"), (a.Error, a.NrZile, a.Integral, a.NrZileText));

        a.PanaLa = new(2024, 2, 20);
        // Five more days give 36 and drop the integral flag.
        a.CheckDate(null);
        Assert.Equal(((string)null, 36, false, "36"), (a.Error, a.NrZile, a.Integral, a.NrZileText));
    }

    [Fact]
    public void CheckDate_SecondPeriod_AddsItsDays_AndMustFollowTheFirst()
    {
        var a = Abo(false);
        // A second period without an end date is an error.
        a.PanaLa2 = null;
        a.CheckDate(null);
        Assert.NotNull(a.Error);
        a.PanaLa2 = new(2024, 3, 24);
        a.NrZile = 0;
        // NrZile is recomputed as 10 plus 5 days.
        a.CheckDate(null);
        Assert.Equal(((string)null, 15, "15"), (a.Error, a.NrZile, a.NrZileText));

        // Each of these makes one invalid case: the second period starting on the first's last
        // day, the second period ending before it starts, the first period reversed, or no start
        // date.
        foreach (Action<Abonament> strica in new Action<Abonament>[] {
            x => x.DeLa2 = x.PanaLa,
            x => x.PanaLa2 = x.DeLa2.Value.AddDays(-1),
            x => x.PanaLa = x.DeLa.AddDays(-1),
            x => x.DeLa = default })
        {
            var b = Abo(false);
            strica(b);
            b.CheckDate(null);
            Assert.NotNull(b.Error);
        }
    }
}
