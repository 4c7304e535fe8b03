/*
 * Tests CasaMarcatReguli's static rules. PozitieNMEA turns RMC sentences into signed decimal
 * degrees. AbonamentValabil and Validare decide whether a subscription covers a date and a route.
 * PretAbonament prices a subscription from its routes and travel days. Ianuarie builds a January
 * 2025 subscription with route 1 in both directions and route 2.
 */
using System;
using System.Collections.Generic;
using ECRData;
using ECRData.Abonamente;
using Xunit;

namespace ECRTests;

/// <summary>The register screens' rules that run without WPF (CasaMarcatReguli): the GPS position
/// read from NMEA, the subscription check at validation, the subscription price.</summary>
public class ViewsRulesTests
{
    [Fact]
    public void PozitieNMEA_ReadsRmcOnly_WithSignsAndChecksum()
    {
        bool fix = false;
        double lat = 0, lon = 0;
        // 4807.038 N gives 48 + 7.038/60 = 48.1173, and 01131.000 E gives 11 + 31/60 = 11.516667.
        Assert.True(CasaMarcatReguli.PozitieNMEA("$GPRMC,123519,A,4807.038,N,01131.000,E,022.4,084.4,230394,003.1,W*6A\r", ref fix, ref lat, ref lon));
        Assert.True(fix);
        Assert.Equal(48.1173, lat, 4);
        Assert.Equal(11.516667, lon, 5);

        // S and W make both values negative: 33 + 51/60 = 33.85 and 151 + 12/60 = 151.2.
        Assert.True(CasaMarcatReguli.PozitieNMEA("$GNRMC,101500,A,3351.000,S,15112.000,W,0.0,0.0,010125,,*0C", ref fix, ref lat, ref lon));
        Assert.Equal(-33.85, lat, 6);
        Assert.Equal(-151.2, lon, 6);

        // No fix: reported, the last position kept.
        Assert.True(CasaMarcatReguli.PozitieNMEA("$GPRMC,101500,V,,,,,,,010125,,*33", ref fix, ref lat, ref lon));
        Assert.False(fix);
        Assert.Equal(-33.85, lat, 6);

        // A bad checksum or another sentence is not a report.
        fix = true;
        // The checksum 6B replaces the correct 6A; neither this nor the GGA sentence below changes
        // fix or the position.
        Assert.False(CasaMarcatReguli.PozitieNMEA("$GPRMC,123519,A,4807.038,N,01131.000,E,022.4,084.4,230394,003.1,W*6B", ref fix, ref lat, ref lon));
        Assert.False(CasaMarcatReguli.PozitieNMEA("$GPGGA,123519,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*47", ref fix, ref lat, ref lon));
        Assert.True(fix);
        Assert.Equal(-33.85, lat, 6);
    }

    static Abonament Ianuarie() => new()
    {
        DeLa = new(2025, 1, 1), PanaLa = new(2025, 1, 31), NrCal = -1,
        TraseeCard = new() { new() { Id = 1, IdPlec = 10, IdSos = 20, Pret = 5m }, new() { Id = 1, IdPlec = 20, IdSos = 10, Pret = 5m },
                             new() { Id = 2, IdPlec = 30, IdSos = 40, Pret = 3m } },
    };

    [Fact]
    public void Validare_RefusesExpiredWeekendOtherRouteAndUsedUpTrips()
    {
        var luni = new DateTime(2025, 1, 6);
        var ab1 = Ianuarie();
        var ab2 = new Abonament { DeLa = new(2025, 2, 1), PanaLa = new(2025, 2, 10), Perioada2 = true, DeLa2 = new(2025, 3, 1), PanaLa2 = new(2025, 3, 5) };
        // Returns the subscription whose period holds the date, and ab2's second period (1 to 5
        // March) counts too.
        Assert.Same(ab1, CasaMarcatReguli.AbonamentValabil(ab1, ab2, luni));
        Assert.Same(ab2, CasaMarcatReguli.AbonamentValabil(ab1, ab2, new DateTime(2025, 3, 3)));
        Assert.Null(CasaMarcatReguli.AbonamentValabil(ab1, ab2, new DateTime(2025, 2, 20)));

        Assert.Equal("Abonament expirat", CasaMarcatReguli.Validare(null, 1, luni));
        Assert.Null(CasaMarcatReguli.Validare(ab1, 2, luni));
        Assert.Equal("Traseul nu este pe abonament", CasaMarcatReguli.Validare(ab1, 3, luni));
        // 4 January 2025 is a Saturday, refused until SaDu is set.
        Assert.Equal("Abonament fara sambata si duminica", CasaMarcatReguli.Validare(ab1, 1, new DateTime(2025, 1, 4)));
        ab1.SaDu = true;
        Assert.Null(CasaMarcatReguli.Validare(ab1, 1, new DateTime(2025, 1, 4)));
        ab1.NrCal = 10;
        ab1.NrCalEf = 10;
        // All 10 trips have been used.
        Assert.Equal("Calatorii epuizate", CasaMarcatReguli.Validare(ab1, 1, luni));
        ab1.ToateTraseele = true;
        ab1.NrCal = -1;
        // ToateTraseele accepts route 3, which is not on the card.
        Assert.Null(CasaMarcatReguli.Validare(ab1, 3, luni));
    }

    [Fact]
    public void PretAbonament_TicketPricesTimesTravelDaysAndTrips()
    {
        var a = Ianuarie();
        // 5 + 3 (the reverse pair counts once), 23 weekdays in January 2025, 2 trips a day.
        Assert.Equal(368m, CasaMarcatReguli.PretAbonament(a, a.TraseeCard));
        a.SaDu = true;
        a.CalZiTras = 1;
        a.Perioada2 = true;
        a.DeLa2 = new(2025, 2, 10);
        a.PanaLa2 = new(2025, 2, 12);
        // With SaDu every day counts: 31 days in January plus 3 in February gives 34, at one trip
        // a day, so 8 × 34.
        Assert.Equal(8m * 34, CasaMarcatReguli.PretAbonament(a, a.TraseeCard));
    }
}
