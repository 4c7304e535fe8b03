// Stand-in for the company's cloud web API (the real service can't be had): a small ASP.NET Core
// server that answers the calls ECRNetManager and the register make, keeping all data in one JSON
// file. Start: dotnet run --project stubs/EcrApiServer -- data.json [url]
// (url defaults to App.devApi's http://localhost:50557/; the data file is first filled from seed.json).
using System.Reflection;
using System.Text;

namespace EcrApiServer;

public static class Server
{
    public static void Main(string[] args)
    {
        using var app = Start(args.Length > 0 ? args[0] : "data.json", args.Length > 1 ? args[1] : "http://localhost:50557/");
        Console.WriteLine("EcrApiServer: " + string.Join(", ", app.Urls));
        app.WaitForShutdown();
    }

    /// <summary>Starts the server on url (port 0 picks a free one: read it back from Urls).</summary>
    public static WebApplication Start(string dataFile, string url)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var db = Db.Load(dataFile);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        app.Run(async ctx =>
        {
            // The function is the last non-empty path segment: ".../transportation//Name/".
            string name = ctx.Request.Path.Value.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";
            var m = typeof(Api).GetMethod(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            string body;
            using (var ms = new MemoryStream())
            {
                await ctx.Request.Body.CopyToAsync(ms);
                // .NET Framework's WebClient sends the body in the ANSI code page despite "utf-8".
                try { body = new UTF8Encoding(false, true).GetString(ms.ToArray()); }
                catch (DecoderFallbackException) { body = Encoding.GetEncoding(1250).GetString(ms.ToArray()); }
            }
            string reply;
            if (m == null || m.ReturnType != typeof(string))
            {
                ctx.Response.StatusCode = 404;
                reply = "Eroare: functie necunoscuta " + name;
            }
            else
            {
                var c = new Cerere(ctx.Request.Query, body, db);
                lock (db)
                {
                    try { reply = (string)m.Invoke(null, new object[] { c }); }
                    catch (TargetInvocationException e) { reply = "Eroare: " + e.InnerException.Message; }
                }
            }
            ctx.Response.ContentType = "text/plain; charset=utf-8";
            await ctx.Response.WriteAsync(reply ?? "");
        });
        app.Start();
        return app;
    }
}
