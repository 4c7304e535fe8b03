// Part of the stand-in for the company web API (stubs/EcrApiServer), not the real service.
using System.Globalization;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;

namespace EcrApiServer;

/// <summary>One call: its query, body and the data. Errors are thrown; the router answers them
/// as "Eroare: message".</summary>
public class Cerere
{
    readonly IQueryCollection query;
    public string Body { get; }
    public Db Db { get; }

    public Cerere(IQueryCollection query, string body, Db db) { this.query = query; Body = body; Db = db; }

    /// <summary>Query value (decoded, name ignoring case), null when absent.</summary>
    public string Q(string name) => query.TryGetValue(name, out StringValues v) ? v.ToString() : null;

    public int QInt(string name) => int.TryParse(Q(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : throw new Exception("lipseste parametrul " + name);

    public bool QBool(string name) => bool.TryParse(Q(name), out bool b) && b;

    public T Json<T>() => JsonConvert.DeserializeObject<T>(Body) ?? throw new Exception("lipsesc datele");

    /// <summary>The login behind the token; throws when it is missing or unknown.</summary>
    public Sesiune Utilizator()
    {
        string t = Q("token");
        if (string.IsNullOrEmpty(t)) throw new Exception("lipseste token-ul");
        return Db.Sesiuni.TryGetValue(t, out var s) ? s : throw new Exception("token necunoscut");
    }

    /// <summary>The idFirma parameter, checked against the token's companies (company 1 reaches all).</summary>
    public int IdFirma()
    {
        var s = Utilizator();
        int id = QInt("idFirma");
        if (!s.Operator && !s.Conturi.Any(u => u.IdFirma == id)) throw new Exception("acces interzis la firma " + id);
        Db.Firma(id);
        return id;
    }

    /// <summary>The register that authenticates with serie + pwd (its serial and access code).</summary>
    public Casa Casa()
    {
        string serie = Q("serie"), pwd = Q("pwd");
        return Db.Case.FirstOrDefault(c => string.Equals(c.Serie, serie, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(c.Pwd) && c.Pwd == pwd)
            ?? throw new Exception("serie casa sau cod de acces gresit");
    }
}
