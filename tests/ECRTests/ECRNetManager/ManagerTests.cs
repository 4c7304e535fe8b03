/*
 * Checks the server's login reply for a user who belongs to two companies. It creates a company
 * through SaveFirmaNoua and saves the admin user in it. The lines after the token's closing brace
 * are then parsed by UserInfo.GetData into company, user id and admin flag.
 */
using System;
using System.Linq;
using ECRData;
using ECRNetManager;
using Newtonsoft.Json;
using Xunit;

namespace ECRTests;

public class ManagerTests : IClassFixture<ApiServerFixture>
{
    readonly ApiServerFixture api;
    public ManagerTests(ApiServerFixture api) { this.api = api; }

    /// <summary>The stand-in's login reply read as LoginWin does: each line after the token that is not "Eroare..."
    /// goes through UserInfo.GetData.</summary>
    [Fact]
    public void LoginLines_GiveEachCompanyOfTheUserWithItsUserIdAndRights()
    {
        ECRContext ctx = api.Context();
        var h = new HttpApi();
        h.AddParameter("token", ctx.token);
        // SaveFirmaNoua returns the new company's id as text.
        int idFirma = int.Parse(h.Post(ctx.UriApi, "SaveFirmaNoua", JsonConvert.SerializeObject(new Firma { Denumire = "Beta", dbname = "beta", CF = "RO2" })));
        ctx.SetFirma(idFirma);
        var u = new User { UserName = "admin", Pwd = "1234", Activ = true };
        ctx.SaveUser(u, false);

        string r = api.Login("admin", "1234", "beta");
        // Splits on all three line-ending forms, drops blank lines and skips lines starting with
        // "Eroare".
        var uis = r.Substring(r.IndexOf('}') + 1).Split(new[] { "\n", "\r\n", "\r" }, StringSplitOptions.None)
            .Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("Eroare", StringComparison.OrdinalIgnoreCase))
            .Select(l => { var ui = new UserInfo(); ui.GetData(l); return (ui.IdFirma, ui.IdUser, ui.Admin); });

        // In company 1 admin is user 1 with admin rights; in the new company the saved user has
        // none.
        Assert.Equal(new[] { (1, 1, true), (idFirma, u.Id, false) }, uis.OrderBy(x => x.IdFirma));
    }
}
