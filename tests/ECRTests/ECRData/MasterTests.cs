/*
 * Exercises DatabaseMaster against the API server run by ApiServerFixture. Each test saves a
 * register through the operator context, then opens a separate ECRContext's master file for that
 * register. It saves tickets or Z reports and checks both the local journal and the sales the
 * server returns through GetVanzari. Uploads run in the background, so Transmite hooks
 * PropertyChanged and blocks until NrRamase is raised before anything is asserted. The constructor
 * deletes master.dat and every datelog file, so each test starts with no journal. The fixture's
 * server keeps its data across tests, which is why each test uses its own register series.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using ECRData;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ECRTests;

/// <summary>The register's master file (DatabaseMaster) and its journal against the web-API stand-in. The files
/// live in the program's folder (General.AppsIniFolder), emptied before each test.</summary>
public sealed class MasterTests : IClassFixture<ApiServerFixture>
{
    /// <summary>
    /// Every Open call takes this key; the last assert of the round-trip test shows that opening
    /// the saved master file with a different key throws.
    /// </summary>
    const string Cheie = "System.IO.Directory"; // as CasaMarcatWin opens it
    readonly ApiServerFixture srv;
    /// <summary>
    /// Operator context from the fixture: it saves the registers and supplies the token for the
    /// GetVanzari queries.
    /// </summary>
    readonly ECRContext op;

    public MasterTests(ApiServerFixture srv)
    {
        this.srv = srv;
        op = srv.Context();
        // Only the master file and the journal files are removed; other files in the folder, such
        // as the ini, stay.
        foreach (var f in Directory.GetFiles(General.AppsIniFolder()).Where(f => Path.GetFileName(f) == "master.dat" || Path.GetFileName(f).StartsWith("datelog")))
            File.Delete(f);
    }

    /// <summary>A register of company 1 made as ucCaseToate makes it, and its tablet with the master file open.</summary>
    DatabaseMaster Casa(string serie, string cod = null)
    {
        // The password is "Pw" plus the series, e.g. "CK1" gives "PwCK1", and Casa uses it as the
        // access code unless cod is given.
        var cm = new CasaMarcat { Serie = serie, Pwd = "Pw" + serie, NrAuto = "B" + serie, IdFirma = 1 };
        op.SaveCasaMarcat(cm, false);
        // A second context plays the tablet, so its master file is separate from op's.
        var tab = new ECRContext { UriApi = srv.UriApi };
        tab.MasterFile.Open(Cheie, tab);
        tab.MasterFile.SerieCasa = serie;
        tab.MasterFile.AccessCode = cod ?? cm.Pwd;
        return tab.MasterFile;
    }

    /// <summary>Runs a, then waits for the upload it starts (it ends by raising NrRamase).</summary>
    static void Transmite(DatabaseMaster m, Action a)
    {
        using var gata = new ManualResetEventSlim();
        // Only NrRamase marks the end of an upload pass; every other property change is ignored.
        PropertyChangedEventHandler h = (s, e) => { if (e.PropertyName == "NrRamase") gata.Set(); };
        m.PropertyChanged += h;
        a();
        // Fails the test after 30 seconds instead of letting it hang when no upload finishes.
        Assert.True(gata.Wait(30000));
        m.PropertyChanged -= h;
    }

    /// <summary>
    /// The seconds of DataOra equal the ticket number, so tickets differ in time; NrZ 5 and IdTras
    /// 7 match the filters used in the queries.
    /// </summary>
    static BiletCasa Bilet(int nrBilet) => new BiletCasa
    {
        DataOra = new DateTime(2024, 5, 1, 8, 40, nrBilet), IdCasier = 3, IdTras = 7, IdPlec = 1, IdSos = 2, NrZ = 5, NrBilet = nrBilet,
        Pret = 10.5m, Discount = 2m, DiscountNume = "Elev", Incasat = 8.5m
    };

    /// <summary>
    /// Returns the server's sales for company 1, filtered by a semicolon-separated key=value
    /// string.
    /// </summary>
    JArray Vanzari(string filtru)
    {
        var api = new HttpApi();
        api.AddParameter("token", op.token);
        api.AddParameter("idFirma", "1");
        api.AddParameter("pfiltru", filtru);
        return JArray.Parse(api.Get(srv.UriApi, "GetVanzari"));
    }

    [Fact]
    public void CheckCasa_AcceptsTheRightAccessCodeAndRefusesAWrongOne()
    {
        var m = Casa("CK1");
        m.CheckCasa();
        Assert.True(m.SerieOK);
        Assert.Null(m.SerieError);

        // Differs from "PwCK1" only in letter case, yet the check fails, so the access code is
        // compared case-sensitively.
        m.AccessCode = "Pwck1";
        m.CheckCasa();
        Assert.False(m.SerieOK);
        Assert.StartsWith("Eroare: ", m.SerieError);

        // The characters &, space, # and % must survive the request for the check to pass.
        var cm = new CasaMarcat { Serie = "CK2", Pwd = "P&w #1%", IdFirma = 1 };  // reaches the server whole
        op.SaveCasaMarcat(cm, false);
        (m.SerieCasa, m.AccessCode) = ("CK2", cm.Pwd);
        m.CheckCasa();
        Assert.True(m.SerieOK);
    }

    [Fact]
    public void SaveObject_WritesTheTicketToTheJournalUploadsItOnceAndMarksItUploaded()
    {
        var m = Casa("UP1");
        // A trip on route 7 starting at 08:30 is saved first, so the ticket can be found below
        // with OraPlecCursa=08:30.
        Assert.Equal("", m.Jurnal.SaveCursa(new Cursa { IdTras = 7, DataStart = new DateTime(2024, 5, 1, 8, 30, 0) }, true));
        var bilet = Bilet(1);
        Transmite(m, () => Assert.Equal("", m.SaveObject(bilet, true, true)));
        bilet.WriteCardErr = 1; // rewritten in place, as AbonamentSofer does after writing the card: not sent again
        Transmite(m, () => Assert.Equal("", m.SaveObject(bilet, true, true)));

        Assert.Equal(0, m.NrRamase);
        // Lower-case filter values ("up1", "elev") still match, and IdSofer matches the ticket's
        // IdCasier 3.
        var rand = (JObject)Assert.Single(Vanzari("SerieCasa=up1;NrAuto=BUP1;IdSofer=3;NrZ=5;IdTras=7;OraPlecCursa=08:30;Discount=elev"));
        Assert.Equal((1, 10.5m, 8.5m), ((int)rand["NrBilet"], (decimal)rand["Pret"], (decimal)rand["Incasat"]));
        // The same register with another departure time gives no rows, so the trip filter is
        // applied.
        Assert.Empty(Vanzari("SerieCasa=UP1;OraPlecCursa=09:30"));
        Assert.Equal("", m.Jurnal.GetData(true));
        // After the journal is reloaded with GetData(true), a Byte1 of 1 marks the ticket as
        // uploaded.
        Assert.Equal(1, m.Jurnal.Objects.OfType<BiletCasa>().Single().Byte1);
    }

    [Fact]
    public void SaveObject_WithAWrongAccessCode_KeepsTheTicketUntilACheckWithTheRightCode()
    {
        var m = Casa("WR1", "gresit");
        // The save itself succeeds; only the upload is refused, so the ticket stays pending
        // (NrRamase 1).
        Transmite(m, () => Assert.Equal("", m.SaveObject(Bilet(1), true, true)));
        Assert.Equal(1, m.NrRamase);
        Assert.Empty(Vanzari("SerieCasa=WR1"));

        m.AccessCode = "PwWR1";
        // NrRamase is 0 right after this call, so a successful CheckCasa sends the pending tickets
        // before it returns.
        m.CheckCasa();
        Assert.Equal(0, m.NrRamase);
        Assert.Single(Vanzari("SerieCasa=WR1"));
    }

    [Fact]
    public void SaveObject_AfterAZReportIsUploaded_StartsANewJournalFile()
    {
        var m = Casa("Z1");
        Transmite(m, () => m.SaveObject(Bilet(1), true, true));
        Transmite(m, () => m.SaveObject(new RaportZ(5) { Data = new DateTime(2024, 5, 1, 22, 0, 0) }, true, true));
        // Uploading the Z report sets byte0 to 1, and the next save then starts a new journal
        // file.
        Assert.Equal(1, m.Jurnal.byte0);

        Transmite(m, () => Assert.Equal("", m.SaveObject(Bilet(2), true, true)));
        // Only one datelog file remains, so the old journal is replaced rather than kept beside
        // the new one.
        Assert.Single(Directory.GetFiles(General.AppsIniFolder(), "datelog_*.log"));
        Assert.Equal("", m.Jurnal.GetData());
        // The new journal holds only ticket 2, while the server keeps both tickets.
        Assert.Equal(2, Assert.Single(m.Jurnal.Objects.OfType<BiletCasa>()).NrBilet);
        Assert.Equal(2, Vanzari("SerieCasa=Z1").Count);
    }

    [Fact]
    public void OpenSaveHeaderClose_RoundTripsTheMasterFileAndTheIniSettings()
    {
        // VideoFtpPwd is stored in the ini as hex of the AES-encrypted bytes, two upper-case
        // digits per byte; Open decrypts it back to "ftp!".
        byte[] pwd = Protect.EncryptStringToBytes_Aes("ftp!", typeof(CultureInfo).ToString(), typeof(File).ToString());
        General.SaveSetting("Config", "VideoFtpPwd", string.Concat(pwd.Select(b => b.ToString("X2"))), General.AppsIniFile());
        General.SaveSetting("Config", "GPSPlecare", new TimeSpan(8, 30, 0).ToString(), General.AppsIniFile());
        var tab = new ECRContext { UriApi = srv.UriApi };
        var m = tab.MasterFile;
        m.Open(Cheie, tab);
        // Both ini settings are available right after Open, before any header is saved.
        Assert.Equal(("ftp!", new TimeSpan(8, 30, 0)), (m.VideoFtpPwd, m.GPSPlecare));
        m.SerieCasa = "RT1";
        m.AccessCode = "c0dAcces";
        m.Autobuz = true;
        m.NrFisiere = 7;
        m.UserName = "ion";
        m.SaveHeader(null);
        m.Close();
        Assert.False(m.Opened);
        string fisier = Path.Combine(General.AppsIniFolder(), "master.dat");
        // The access code must not appear as plain text in master.dat.
        Assert.DoesNotContain("c0dAcces", File.ReadAllText(fisier));

        var tab2 = new ECRContext { UriApi = srv.UriApi };
        tab2.MasterFile.Open(Cheie, tab2);
        var m2 = tab2.MasterFile;
        Assert.True(m2.Opened);
        Assert.Equal(("RT1", "c0dAcces", true, 7, "ion"), (m2.SerieCasa, m2.AccessCode, m2.Autobuz, m2.NrFisiere, m2.UserName));
        Assert.ThrowsAny<Exception>(() => new DatabaseMaster().Open("System.IO.File", tab2));
    }

    [Fact]
    public void CloneAndRestore_TakeBackTheEditedSettingsAndNotifyThem()
    {
        var m = new DatabaseMaster { SerieCasa = "A1", AccessCode = "x", VideoFtp = true, VideoFtpPwd = "p", NrFisiere = 5, GPSPlecare = TimeSpan.FromHours(6) };
        var schimbate = new System.Collections.Generic.List<string>();
        m.PropertyChanged += (s, e) => schimbate.Add(e.PropertyName);
        // Clone takes a snapshot; later edits to m leave copie unchanged.
        var copie = m.Clone();
        m.SerieCasa = "B2";
        m.VideoFtp = false;
        m.VideoFtpPwd = "q";
        m.NrFisiere = 9;
        m.GPSPlecare = TimeSpan.Zero;
        Assert.Equal("A1", copie.SerieCasa);
        // Cleared so that only the notifications raised by Restore are checked.
        schimbate.Clear();
        m.Restore(copie);
        Assert.Equal(("A1", true, "p", 5, TimeSpan.FromHours(6)), (m.SerieCasa, m.VideoFtp, m.VideoFtpPwd, m.NrFisiere, m.GPSPlecare));
        Assert.Contains("SerieCasa", schimbate);
    }
}
