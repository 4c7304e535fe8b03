using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using ECRData;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;

// The tests share the program folder's ini, master file and journal: they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ECRTests;

/// <summary>The web-API stand-in (stubs/EcrApiServer) in-process on a free loopback port, on a data file made
/// from its seed (company 1 "operator", user admin / 1234) plus one subscription card of company 1.</summary>
public sealed class ApiServerFixture : IDisposable
{
    readonly WebApplication app;
    readonly string dir = Directory.CreateTempSubdirectory("ecrapi").FullName;
    public string UriApi { get; }

    public ApiServerFixture()
    {
        var db = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")));
        db["Carduri"] = JArray.Parse("""
            [{"Id":7,"IdFirma":1,"Serie":"AB100","Nume":"Pop","Carduri":[{"Id":70,"IdCard":7,"Serie":"C1","Anulat":false},
              {"Id":71,"IdCard":7,"Serie":"C2","Anulat":true}],"Abonamente":[]}]
            """);
        File.WriteAllText(Path.Combine(dir, "date.json"), db.ToString());
        app = EcrApiServer.Server.Start(Path.Combine(dir, "date.json"), "http://127.0.0.1:0");
        UriApi = app.Urls.First() + "/api/transportation/";
    }

    /// <summary>The login request exactly as LoginWin.btLogin_Click builds it; the reply text.</summary>
    public string Login(string user, string pwd, string firma)
    {
        string p = ((char)new Random().Next(65, 90)).ToString() + (string.IsNullOrEmpty(pwd) ? "<!--EMPTY-->" : pwd);
        byte[] buf = Protect.EncryptStringToBytes_Aes(p, typeof(CultureInfo).ToString(), typeof(File).ToString());
        p = Convert.ToBase64String(buf, Base64FormattingOptions.None).Replace("+", "%2B").Replace("/", "%2F").Replace("=", "%3D");
        using var http = new HttpClient();
        return http.GetStringAsync(UriApi + "/Login/?" + "user=" + Uri.EscapeDataString(user) + "&pwd=" + p + "&firma=" + Uri.EscapeDataString(firma)).Result;
    }

    /// <summary>A context as MainWindow sets it after the login.</summary>
    public ECRContext Context(string user = "admin", string pwd = "1234", string firma = "operator")
    {
        string r = Login(user, pwd, firma);
        int i = r.IndexOf('{');
        return new ECRContext { token = r.Substring(i + 1, r.IndexOf('}') - i - 1), UriApi = UriApi };
    }

    public void Dispose()
    {
        app.StopAsync().Wait();
        ((IDisposable)app).Dispose();
        Directory.Delete(dir, true);
    }
}
