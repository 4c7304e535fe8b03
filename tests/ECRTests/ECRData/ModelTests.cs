/*
 * Unit tests for model classes. RanduriButoane splits towns or routes into rows of seven buttons,
 * and General reads and writes ini files without regard to case. Traseu, PLU, Localitate,
 * ObjectCollection and datelogfunc each have an edge case checked. Only User_LoginCasa needs a
 * server: it starts its own EcrApiServer on a temporary database path and a free port, then stops
 * it in finally.
 */
using System;
using System.IO;
using System.Linq;
using ECRData;
using ECRData.Abonamente;
using ECRData.butoane;
using Xunit;

namespace ECRTests;

/// <summary>The model rules: button rows, the ini file, routes, prices, towns, the collection's
/// state on Add and the register's login.</summary>
public class ModelTests
{
    [Theory]
    [InlineData(10, new[] { 7, 3 })]
    [InlineData(14, new[] { 7, 7 })]
    [InlineData(3, new[] { 3 })]
    public void RanduriButoane_OrasePeRanduriDeSapte(int n, int[] randuri)
    {
        // Town 9 is disabled; with more than 8 towns it lands in the second row's second cell.
        var orase = Enumerable.Range(1, n).Select(i => new Localitate { Id = i, Denumire = "Oras" + i, Enabled = i != 9 }).ToList<object>();
        var rb = new RanduriButoane();
        var rl = rb.filldata(orase);
        // Counts the filled cells in each row, e.g. 10 towns give rows of 7 and 3, and 14 give 7
        // and 7.
        Assert.Equal(randuri, rl.Select(r => new[] { r.cell1, r.cell2, r.cell3, r.cell4, r.cell5, r.cell6, r.cell7 }.Count(c => c != null)));
        Assert.Equal((uint)randuri.Length, rb.GetTotalCount());
        // Every town is in a row and can be found there by name.
        Assert.All(orase.Cast<Localitate>(), o => Assert.Same(o, rl[(o.Id - 1) / 7].GetObject("ORAS" + o.Id)));
        // Town 9 is at index 8, so it sits in row 1, cell 2.
        if (n > 8) Assert.False(rl[1].enabled2);
    }

    [Fact]
    public void RanduriButoane_TraseeUltimulRandPartial()
    {
        // Eight routes: a row of seven and a row of one; a route button needs a name.
        var trasee = Enumerable.Range(0, 8).Select(i => (object)new Traseu(null) { Denumire = i % 2 == 0 ? "T" + i : " " }).ToList();
        var rl = new RanduriButoane().filldata(trasee);
        Assert.Equal((true, false, 2), (rl[0].enabled1, rl[0].enabled2, rl.Count));
        // Route 7 (odd, so unnamed) sits alone in row 1, where it is disabled and the empty cells
        // stay null and disabled.
        Assert.Equal((trasee[7], false, null, false), (rl[1].cell1, rl[1].enabled1, rl[1].cell2, rl[1].enabled2));
    }

    [Fact]
    public void General_IniSalvareSiCitire()
    {
        string f = Path.GetTempFileName();
        try
        {
            // The file holds a comment line, a key and value padded with spaces, and a blank line
            // between sections.
            File.WriteAllLines(f, new[] { "; setari", "[Config]", " offline = false ", "", "[LoginWin]", "Firma=Alfa" });
            // Section and key match regardless of case, and the value comes back trimmed.
            Assert.Equal("false", General.GetSetting("config", "OFFLINE", f, "true"));
            // A new key in an existing section goes after that section's last entry, before the
            // blank line, as the final file shows.
            General.SaveSetting("Config", "NfcReader", "ACS 1", f);
            // An existing key is rewritten keeping the case it already has in the file ("Firma").
            General.SaveSetting("LoginWin", "firma", "Beta", f);
            // A missing section is appended at the end of the file.
            General.SaveSetting("Nou", "Users", "ana;ion", f);
            Assert.Equal("ACS 1", General.GetSetting("Config", "NfcReader", f, ""));
            Assert.Equal("Beta", General.GetSetting("LoginWin", "Firma", f, ""));
            Assert.Equal("ana;ion", General.GetSetting("Nou", "Users", f, ""));
            Assert.Equal("-", General.GetSetting("LoginWin", "NfcReader", f, "-"));
            // Untouched lines are kept as they were, including the spaces in " offline = false ".
            Assert.Equal(new[] { "; setari", "[Config]", " offline = false ", "NfcReader=ACS 1", "", "[LoginWin]", "Firma=Beta", "[Nou]", "Users=ana;ion" }, File.ReadAllLines(f));
        }
        finally { File.Delete(f); }
        // With the file gone, GetSetting returns the default.
        Assert.Equal("implicit", General.GetSetting("Config", "offline", f, "implicit"));
    }

    [Theory]
    [InlineData("Cluj - Dej", " cluj - DEJ ", true)]
    [InlineData("Cluj - Dej", "Cluj-Dej", false)]
    public void Traseu_DenumireEquals(string den, string text, bool egal) => Assert.Equal(egal, new Traseu(null) { Denumire = den }.DenumireEquals(text));

    [Fact]
    public void PLU_RandNouSiAnulare()
    {
        var p = new PLU();
        // A new grid row has no stops chosen, which PLUValidation reports as missing.
        Assert.True(p.IdPlec < 0 && p.IdSos < 0);
        p.BeginEdit();
        p.IdPlec = 3; p.IdSos = 4; p.Pret = 5;
        Assert.True(p.IsEditing);
        p.CancelEdit();
        // CancelEdit restores the values held at BeginEdit: stops -1, price zero.
        Assert.Equal((-1, -1, 0m, false), (p.IdPlec, p.IdSos, p.Pret, p.IsEditing));
    }

    [Fact]
    public void Localitate_CoordonateCuVirgula()
    {
        var l = new Localitate { Lat = " 46,77 ", Lon = "" };
        // A comma becomes a point and spaces are trimmed; an empty string becomes null.
        Assert.Equal(("46.77", null), (l.Lat, l.Lon));
    }

    [Fact]
    public void Traseu_CursaFaraZileMergeZilnic()
    {
        var t = new Traseu(null);
        t.Curse.Add(new CursaTraseu { OraPlecare = new TimeSpan(8, 5, 0) });
        t.Curse.Add(new CursaTraseu { Zile = "67" });
        // A trip with no days gets all seven, "1234567"; one that has days keeps them.
        t.CursaTraseuDefaultZi();
        Assert.Equal(new[] { "1234567", "67" }, t.Curse.Select(c => c.Zile));
    }

    [Fact]
    public void ObjectCollection_AddMarcheazaNouDoarCeNuEUrmarit()
    {
        var card = new Card();
        var nou = new Card2(card);
        card.Carduri.Add(nou);
        // Adding a new object to a collection marks it Added.
        Assert.Equal(ObjectState.Added, nou.State);
        // Loaded for display: untracked cards become Unchanged and stay so through Add.
        var sursa = new Card { Nume = "Pop" };
        var incarcat = new Card2(sursa);
        sursa.Carduri.Add(incarcat);
        incarcat.State = ObjectState.Detached;
        var afisat = new Card();
        afisat.CopyFrom(sursa, false);
        Assert.Equal(ObjectState.Unchanged, afisat.Carduri.Single().State);
    }

    [Fact]
    public void Datelogfunc_NullableBool_IsWrittenAndReadBackAsNull()
    {
        var p = typeof(Abonament).GetProperty("BonEmis");
        byte[] buf = new byte[2];
        int i = 0;
        // A null bool? is written into the two-byte buffer and read back over a true value as
        // null, and the index advances by 2.
        datelogfunc.GetBytes(new Abonament { BonEmis = null }, p, 0, ref buf, ref i);
        var r = new Abonament { BonEmis = true };
        i = 0;
        datelogfunc.SetValue(r, p, 0, ref buf, ref i);
        Assert.Equal(((bool?)null, 2), (r.BonEmis, i));
    }

    [Fact]
    public void User_LoginCasa()
    {
        string f = Path.GetTempFileName();
        File.Delete(f);
        // Port 0 lets the server pick a free port, which is then read from app.Urls.
        using var app = EcrApiServer.Server.Start(f, "http://127.0.0.1:0/");
        string uri = app.Urls.First() + "/api/transportation/";
        try
        {
            bool? ok = null;
            var u = new User { UserName = "ADMIN", Pwd = "1234" };
            u.LoginReady += b => ok = b;
            u.BackgroundLogin(uri);
            // The result is checked right after BackgroundLogin returns, so LoginReady has already
            // run by then.
            Assert.Equal((true, true), (ok, u.Admin));
            Assert.False(string.IsNullOrEmpty(u.token));
            // Lower-case "admin" with a wrong password fails and leaves token null.
            var gresit = new User { UserName = "admin", Pwd = "12" };
            gresit.LoginReady += b => ok = b;
            gresit.BackgroundLogin(uri);
            Assert.Equal((false, null), (ok, gresit.token));
        }
        finally { app.StopAsync().Wait(); File.Delete(f); }
    }
}
