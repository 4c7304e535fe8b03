using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using ECRData;
using ECRData.Abonamente;
using Newtonsoft.Json;
using Xunit;

namespace ECRTests;

/// <summary>ECRContext's jobs against the web-API stand-in; each test works in its own new company.</summary>
public sealed class ContextTests : IClassFixture<ApiServerFixture>
{
    readonly ApiServerFixture srv;
    readonly ECRContext op;

    public ContextTests(ApiServerFixture srv)
    {
        this.srv = srv;
        // xUnit builds a new instance for each test, so every test logs in afresh.
        op = srv.Context();
    }

    /// <summary>A call made with HttpApi as ucFirma, ucConfigAltele and ucCaseFirma make theirs.</summary>
    static string Apel(ECRContext c, string func, string data, params object[] p)
    {
        // Parameters are sent in the order added: the token first, then the name and value pairs
        // from p.
        var api = new HttpApi();
        api.AddParameter("token", c.token);
        // p alternates names and values, so it must have an even length.
        for (int i = 0; i < p.Length; i += 2) api.AddParameter((string)p[i], p[i + 1].ToString());
        // Without a body the call is a GET; otherwise data is posted.
        return data == null ? api.Get(c.UriApi, func) : api.Post(c.UriApi, func, data);
    }

    /// <summary>A new company saved as ucFirma saves it, then selected in op.</summary>
    int FirmaNoua(string nume)
    {
        // The reply text is the new company's id.
        int id = Convert.ToInt32(Apel(op, "SaveFirmaNoua", JsonConvert.SerializeObject(new Firma { Id = 0, Denumire = nume, dbname = nume.ToLower(), CF = "RO" + nume })));
        // Selecting the company makes later loads in op read it.
        op.SetFirma(id);
        return id;
    }

    Localitate Loc(int firma, string nume)
    {
        var l = new Localitate { Denumire = nume };
        op.SaveLocalitate(l, firma, false, true);
        return l;
    }

    Traseu Ruta(int firma, string nume, params Localitate[] statii)
    {
        var t = new Traseu(op) { Denumire = nume };
        foreach (var l in statii) t.Localitati.Add(l);
        op.SaveTraseu(t, firma, false, true);
        return t;
    }

    User Utilizator(string nume, string pwd)
    {
        // Sofer without Admin makes a plain driver user of the company op has selected.
        var u = new User { UserName = nume, Pwd = pwd, Sofer = true, Activ = true };
        op.SaveUser(u, false);
        return u;
    }

    CasaMarcat Casa(int firma, string serie)
    {
        var cm = new CasaMarcat { Serie = serie, Pwd = "Pw" + serie, IdFirma = firma };
        op.SaveCasaMarcat(cm, false);
        return cm;
    }

    [Fact]
    public void ListaFirme_GivesTheCompaniesOfTheLoggedInUser()
    {
        int a = FirmaNoua("Beta"), b = FirmaNoua("Alfa"), c = FirmaNoua("Gama");
        op.SetFirma(a);
        // ion is a driver user of Beta and Ion below is an admin of Alfa; Gama has neither.
        var ua = Utilizator("ion", "77");
        op.SetFirma(b);
        var ub = new User { UserName = "Ion", Pwd = "77", Admin = true, Activ = true };
        op.SaveUser(ub, false);

        // The login is accepted for Alfa written in capitals, and the reply lists one line per
        // company where the user name exists in either case, with the admin flag.
        string r = srv.Login("ion", "77", "ALFA");
        Assert.Equal(new[] { $"IdFirma={a};IdUser={ua.Id};Admin=0", $"IdFirma={b};IdUser={ub.Id};Admin=1" },
            r.Substring(r.IndexOf('}') + 1).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        // ListaFirme gives only this user's companies, sorted by name, even though Gama's id is
        // passed too.
        Assert.Equal(new[] { "Alfa", "Beta" }, srv.Context("ion", "77", "alfa").ListaFirme($"{a},{b},{c}").Select(f => f.Denumire));
        // The admin context still sees Gama.
        Assert.Contains(op.ListaFirme("1"), f => f.Id == c);
    }

    [Fact]
    public void SaveCasaMarcat_AllocatesAndFreesARegister()
    {
        int a = FirmaNoua("Delta");
        var cm = new CasaMarcat { Serie = "DL1", Pwd = "k3y0000A" };
        // Saved first with no company, then assigned to Delta in a second save.
        op.SaveCasaMarcat(cm, false);
        cm.IdFirma = a;
        op.SaveCasaMarcat(cm, false);
        op.SetFirma(a);
        // SetFirma reloads CaseMarcat with only that company's registers.
        Assert.Equal("DL1", Assert.Single(op.CaseMarcat).Serie);

        cm.IdFirma = null;
        // Freeing the register takes it off the company's list but keeps it among all registers,
        // with no company.
        op.SaveCasaMarcat(cm, false);
        op.SetFirma(a);
        Assert.Empty(op.CaseMarcat);
        Assert.Contains(op.ToateCasele, x => x.Id == cm.Id && x.IdFirma == null);

        // A deletion replies with an empty string on success.
        Assert.Equal("", op.SaveCasaMarcat(cm, true));
        op.SetFirma(a);
        Assert.DoesNotContain(op.ToateCasele, x => x.Id == cm.Id);
    }

    [Fact]
    public void SaveCasaMarcat_FreedAndGivenToAnotherCompany_LeavesItsRoutesAndUsersFree()
    {
        int a = FirmaNoua("Lambda"), b = FirmaNoua("Miu");
        op.SetFirma(a);
        Traseu t = Ruta(a, "L", Loc(a, "L1"), Loc(a, "L2"));
        var u = Utilizator("lambda", "41");
        var cm = Casa(a, "LM1");
        // The route and the user are assigned to the register first; "id-1" gives the user slot 1.
        op.UploadCasaMarcatTrasee(a, cm.Id, $"{t.Id}");
        op.UploadCasaMarcatUsers(a, cm.Id, $"{u.Id}-1");

        cm.IdFirma = null;
        op.SaveCasaMarcat(cm, false);
        cm.IdFirma = b;
        // Moving the register through the free state to Miu must not carry Lambda's routes or
        // users along.
        op.SaveCasaMarcat(cm, false);
        op.SetFirma(a);
        Assert.Null(op.Trasee.Single(x => x.Id == t.Id).IdCasa);
        var ul = op.Users.Single(x => x.Id == u.Id);
        Assert.Equal(((int?)null, (int?)null), (ul.IdCasa, ul.IdUserCasa));

        var tab = new ECRContext { UriApi = srv.UriApi };
        tab.MasterFile.SerieCasa = "LM1";
        tab.MasterFile.AccessCode = cm.Pwd;
        // A register's own context logs in by serial and access code instead of a user token; it
        // sees Miu with nothing assigned.
        tab.GetData(true, 2);
        Assert.Equal((b, 0, 0), (tab.IdFirma, tab.Trasee.Count, tab.Users.Count));
    }

    [Fact]
    public void UploadCasaMarcat_AssignsRoutesInOrderAndUsersWithSlots()
    {
        int a = FirmaNoua("Epsilon");
        Localitate l1 = Loc(a, "E1"), l2 = Loc(a, "E2"), l3 = Loc(a, "E3");
        Traseu t1 = Ruta(a, "R1", l1, l2), t2 = Ruta(a, "R2", l2, l3), t3 = Ruta(a, "R3", l3, l1);
        User u1 = Utilizator("e1", "11"), u2 = Utilizator("e2", "12");
        var cm = Casa(a, "EP1");
        // Routes keep the listed order, t3 before t1.
        op.UploadCasaMarcatTrasee(a, cm.Id, $"{t3.Id},{t1.Id}");
        // "u1-2" gives u1 slot 2, and "u2-" gives u2 no slot.
        op.UploadCasaMarcatUsers(a, cm.Id, $"{u1.Id}-2,{u2.Id}-");

        op.SetFirma(a);
        var trasee = new ObservableCollection<Traseu>();
        var users = new ObservableCollection<User>();
        op.GetCasaTraseeUsers(a, cm.Id, ref trasee, ref users);
        Assert.Equal(new[] { op.Trasee.Single(x => x.Id == t3.Id), op.Trasee.Single(x => x.Id == t1.Id) }, trasee);
        // Users come back with u2 first and u1 second, holding slots null and 2.
        Assert.Equal(new[] { op.Users.Single(x => x.Id == u2.Id), op.Users.Single(x => x.Id == u1.Id) }, users);
        Assert.Equal(new int?[] { null, 2 }, users.Select(u => u.IdUserCasa));
        // Saving an assigned route again with the last flag false leaves it on the register and in
        // its place.
        op.SaveTraseu(trasee[1], a, false, false);
        op.GetCasaTraseeUsers(a, cm.Id, ref trasee, ref users);
        Assert.Equal(new[] { t3.Id, t1.Id }, trasee.Select(t => t.Id));
        // t2 was never assigned, so its IdCasa is null.
        Assert.Equal(new int?[] { cm.Id, null, cm.Id }, op.Trasee.Select(t => t.IdCasa));
        Assert.Equal("3", Apel(op, "GetNrLocCasa", null, "idFirma", a, "idcasa", cm.Id));

        // A new upload replaces the old lists, so t3 and all users are freed.
        op.UploadCasaMarcatTrasee(a, cm.Id, $"{t1.Id}");
        op.UploadCasaMarcatUsers(a, cm.Id, "");
        op.SetFirma(a);
        Assert.Equal(new int?[] { cm.Id, null, null }, op.Trasee.Select(t => t.IdCasa));
        Assert.All(op.Users, u => Assert.Null(u.IdCasa));
    }

    [Fact]
    public void GetDBParams_ReadsTheSortSetting()
    {
        int a = FirmaNoua("Zeta");
        // A new company's sort flag is not true; the update posts an empty body and replies OK.
        Assert.NotEqual(true, Assert.Single(op.GetDBParams(a)).TraseeCasaSortTrasee);
        Assert.Equal("OK", Apel(op, "UpdateTraseeCasaSortTrasee", "", "idFirma", a, "pval", true));
        Assert.True(op.GetDBParams(a)[0].TraseeCasaSortTrasee);
    }

    [Fact]
    public void SaveUserRouteLocality_AreLoadedWithTheCompany()
    {
        int a = FirmaNoua("Eta");
        Localitate l1 = Loc(a, "H1"), l2 = Loc(a, "H2");
        var t = new Traseu(op) { Denumire = "H1-H2" };
        t.Localitati.Add(l1);
        t.Localitati.Add(l2);
        t.Preturi.Add(new PLU { IdPlec = l1.Id, IdSos = l2.Id, Pret = 7.5m });
        t.Curse.Add(new CursaTraseu { OraPlecare = new TimeSpan(8, 30, 0) });
        op.SaveTraseu(t, a, false, true);
        var u = Utilizator("eta", "55");
        int id = u.Id;
        // Changing the password and saving again must update the same user, not add another.
        u.Pwd = "56";
        op.SaveUser(u, false);
        Assert.Equal(id, u.Id);

        var ctx = srv.Context();
        string schimbat = null;
        // Records whether a change notice for IdFirma arrives during SetFirma.
        ctx.PropertyChanged += (s, e) => schimbat = e.PropertyName == "IdFirma" ? "IdFirma" : schimbat;
        ctx.SetFirma(a);
        Assert.Equal("IdFirma", schimbat);
        var tr = Assert.Single(ctx.Trasee);
        // Loaded routes point back to the context that loaded them.
        Assert.Same(ctx, tr.ECRContext);
        Assert.Equal(new[] { "H1", "H2" }, tr.Localitati.Select(x => x.Denumire));
        Assert.Equal(7.5m, Assert.Single(tr.Preturi).Pret);
        Assert.Equal(new TimeSpan(8, 30, 0), Assert.Single(tr.Curse).OraPlecare);
        Assert.Equal("56", Assert.Single(ctx.Users).Pwd);
        Assert.Equal("H2", ctx.Localitate(l2.Id).Denumire);

        // Deleting the user replies with an empty string, and a reload then shows no users.
        Assert.Equal("", op.SaveUser(u, true));
        ctx.SetFirma(a);
        Assert.Empty(ctx.Users);
    }

    [Fact]
    public void DiscountsAndHeaderFooter_AreSavedAndLoaded()
    {
        int a = FirmaNoua("Theta");
        // The first discount carries extra fields and the second a null TipVis; the server accepts
        // both.
        Apel(op, "UpdateDiscounts", """[{"Val":50.0,"Nume":"Pensionar","TipVis":2,"State":3,"Nr":1,"IsEditing":false,"Original":null},{"Val":10.0,"Nume":"Elev","TipVis":null,"Nr":2}]""", "idFirma", a);
        // Antet set outside IniAlteSetari reaches the server, while Subsol set with IniAlteSetari
        // true does not, so the reply has an empty footer after the ##.
        op.Antet = "SC Theta\nCF RO9";
        op.IniAlteSetari = true;
        op.Subsol = "la incarcare";
        op.IniAlteSetari = false;
        Assert.Equal("SC Theta\nCF RO9##", Apel(op, "GetHeaderFooter", null, "idFirma", a));

        var ctx = srv.Context();
        ctx.SetFirma(a);
        // TipVis 2 loads as Autobuz and null as Default.
        Assert.Equal(new[] { ("Pensionar", 50m, DiscountVisibility.Autobuz), ("Elev", 10m, DiscountVisibility.Default) },
            ctx.Discounts.Select(d => (d.Denumire, d.Value, d.DiscountVisible)));
        Assert.Equal("SC Theta\nCF RO9", ctx.Antet);
        // Loading the company does not mark the offline file as changed.
        Assert.False(ctx.FileChanged);
    }

    [Fact]
    public void Cards_AreListedAndFoundByPhysicalCard()
    {
        op.SetFirma(1);
        op.GetListaCarduri();
        // Company 1 holds the fixture's one card, with its two physical cards C1 and C2.
        Assert.Equal(2, Assert.Single(op.Carduri).Carduri.Count);
        var lista = op.Carduri;
        op.GetListaCarduri();
        // A second load keeps the same collection instance.
        Assert.Same(lista, op.Carduri);
        Assert.All(op.Carduri[0].Carduri, x => Assert.Equal(ObjectState.Unchanged, x.State));
        // Looking up physical card 71 returns card 7 holding only that physical card, which is the
        // cancelled one; an unknown id gives null.
        var c = op.Card2Info(71);
        Assert.Equal(7, c.Id);
        Assert.True(Assert.Single(c.Carduri).Anulat);
        Assert.Null(op.Card2Info(99));
        // Searching for serial c2 in lower case finds card 7.
        Assert.Equal("7", Apel(op, "CarduriFiltruSerie", null, "idFirma", 1, "pserie", "c2"));
    }

    [Fact]
    public void SaveCard_StoresTheCardWithItsNewRows()
    {
        FirmaNoua("Mu");
        var card = new Card { Nume = "Ionescu", Serie = "MU1" };
        card.Carduri.Add(new Card2(card) { Id = 500, Serie = "MU-C" });
        card.Abonamente.Add(new Abonament { Val = 40m });
        // The reply is the stored card: a new id, the physical card's given id 500, and the
        // subscription with its own new id and IdCard set.
        var s = op.SaveCard(card);
        Assert.True(s.Id > 0);
        Assert.Equal(500, Assert.Single(s.Carduri).Id);
        Assert.Equal(s.Id, Assert.Single(s.Abonamente).IdCard);
        Assert.True(s.Abonamente[0].Id > 0);

        op.GetListaCarduri();
        // The reloaded list holds only this card because the company is new.
        Assert.Equal(("Ionescu", 40m), Assert.Single(op.Carduri) is var c ? (c.Nume, c.Abonamente.Single().Val) : default);
        Assert.Equal(s.Id, op.Card2Info(500).Id);
    }

    [Fact]
    public void GetData_LoadsTheRegistersDataOnlyForItsSerialAndAccessCode()
    {
        int a = FirmaNoua("Iota");
        Localitate l1 = Loc(a, "I1"), l2 = Loc(a, "I2");
        Traseu t1 = Ruta(a, "Tur", l1, l2), t2 = Ruta(a, "Retur", l2, l1);
        var u = Utilizator("iota", "31");
        var cm = Casa(a, "IO1");
        op.UploadCasaMarcatTrasee(a, cm.Id, $"{t2.Id},{t1.Id}");
        op.UploadCasaMarcatUsers(a, cm.Id, $"{u.Id}-1");
        op.Antet = "Iota";

        var tab = new ECRContext { UriApi = srv.UriApi };
        // Serial IO1 is matched even in lower case.
        tab.MasterFile.SerieCasa = "io1";
        tab.MasterFile.AccessCode = cm.Pwd;
        tab.GetData(true, 2);
        Assert.Equal(a, tab.IdFirma);
        // Routes come in upload order, Retur before Tur.
        Assert.Equal(new[] { "Retur", "Tur" }, tab.Trasee.Select(t => t.Denumire));
        Assert.Equal(1, Assert.Single(tab.Users).IdUserCasa);
        Assert.Equal(2, tab.Localitati.Count);
        Assert.Equal("Iota", tab.Antet);

        tab.MasterFile.SerieCasa = "IO2";
        // An unknown serial makes GetData throw the server's Eroare reply.
        Assert.StartsWith("Eroare: ", Assert.Throws<Exception>(() => tab.GetData(true, 2)).Message);
    }

    [Fact]
    public void EroareReply_IsThrownOnSaveAndReturnedOnDelete()
    {
        FirmaNoua("Kappa");
        Utilizator("kappa", "9");
        // kappa is a plain user of Kappa only.
        var k = srv.Context("kappa", "9", "kappa");
        var cm = new CasaMarcat { Serie = "KP1" };
        // Saves throw the Eroare reply, while a delete returns it as its result.
        Assert.StartsWith("Eroare: ", Assert.Throws<Exception>(() => k.SaveCasaMarcat(cm, false)).Message);
        Assert.StartsWith("Eroare: ", k.SaveCasaMarcat(cm, true));
        // kappa has no access to company 1.
        Assert.StartsWith("Eroare: ", Assert.Throws<Exception>(() => k.SetFirma(1)).Message);
    }

    [Fact]
    public void Login_RefusesAWrongPasswordOrCompany_AcceptsAnEmptyOne()
    {
        // The company name is matched in any case.
        Assert.StartsWith("token{", srv.Login("admin", "1234", "Operator"));
        Assert.StartsWith("Eroare", srv.Login("admin", "gresit", "operator"));
        Assert.StartsWith("Eroare", srv.Login("admin", "1234", "alta"));
        FirmaNoua("Lambda");
        op.SaveUser(new User { UserName = "lambda", Pwd = "", Activ = true }, false);
        // Login sends an empty password as a marker, and it is accepted; giving a password for a
        // user whose password is empty is refused.
        Assert.StartsWith("token{", srv.Login("lambda", "", "lambda"));
        Assert.StartsWith("Eroare", srv.Login("lambda", "1", "lambda"));
    }

    [Fact]
    public void MissingOrUnknownToken_IsRefused()
    {
        var c = new ECRContext { UriApi = srv.UriApi };
        // Without a token, or with an unknown one, the server's reply becomes the exception
        // message.
        Assert.Equal("Eroare: lipseste token-ul", Assert.Throws<Exception>(() => c.ListaFirme("1")).Message);
        c.token = "necunoscut";
        Assert.Equal("Eroare: token necunoscut", Assert.Throws<Exception>(() => c.GetDBParams(1)).Message);
    }

    [Fact]
    public void OfflineFile_IsWrittenAndReadBack()
    {
        var c = new ECRContext();
        Localitate l1 = new() { Id = 1, Denumire = "A", Lat = "45.5" }, l2 = new() { Id = 2, Denumire = "B" };
        c.Localitati.Add(l1);
        c.Localitati.Add(l2);
        var t = new Traseu(c) { Id = 1, Denumire = "A-B" };
        t.Localitati.Add(l1);
        t.Localitati.Add(l2);
        t.Preturi.Add(new PLU { IdPlec = 1, IdSos = 2, Pret = 4.5m });
        t.Curse.Add(new CursaTraseu { OraPlecare = new TimeSpan(6, 15, 0), Zile = "12345" });
        c.Trasee.Add(t);
        c.Users.Add(new User { Id = 3, UserName = "s1", Pwd = "12", Sofer = true });
        c.Soferi.Add(new Sofer { Nume = "Pop", Prenume = "Ion", Pin = "4" });
        c.Discounts.Add(new Discount(c) { Denumire = "Elev", Value = 50, DiscountVisible = DiscountVisibility.Agentie });
        c.Antet = "Antet";
        // Setting Antet marks the offline file as changed; Save clears that flag.
        Assert.True(c.FileChanged);
        c.Subsol = "Subsol\nrandul 2";
        string f = Path.GetTempFileName();
        c.Save(f);
        Assert.False(c.FileChanged);

        var d = new ECRContext();
        // The temp file is deleted once it has been read.
        d.Open(f);
        File.Delete(f);
        var tr = Assert.Single(d.Trasee);
        // Open links each route back to the context that read it.
        Assert.Same(d, tr.ECRContext);
        Assert.Equal(new[] { "A", "B" }, tr.Localitati.Select(x => x.Denumire));
        Assert.Equal((1, 2, 4.5m), Assert.Single(tr.Preturi) is var p ? (p.IdPlec, p.IdSos, p.Pret) : default);
        Assert.Equal((new TimeSpan(6, 15, 0), "12345"), Assert.Single(tr.Curse) is var k ? (k.OraPlecare, k.Zile) : default);
        Assert.Equal("45.5", d.Localitate(1).Lat);
        Assert.Equal(("s1", "12", true), Assert.Single(d.Users) is var u ? (u.UserName, u.Pwd, u.Sofer) : default);
        Assert.Equal("Ion", Assert.Single(d.Soferi).Prenume);
        Assert.Equal(("Elev", 50m, DiscountVisibility.Agentie), Assert.Single(d.Discounts) is var s ? (s.Denumire, s.Value, s.DiscountVisible) : default);
        Assert.Equal(("Antet", "Subsol\nrandul 2"), (d.Antet, d.Subsol));
        Assert.False(d.FileChanged);
    }
}
