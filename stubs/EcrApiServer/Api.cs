// Part of the stand-in for the company web API (stubs/EcrApiServer), not the real service.
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EcrApiServer;

/// <summary>The web-API functions: one method per function name (Casa.cs holds the register's).</summary>
public static partial class Api
{
    static string J(object o) => JsonConvert.SerializeObject(o);

    static readonly char[] virgula = { ',' };

    #region login
    /// <summary>user, pwd (AES as LoginWin sends it), firma: the user's companies, one line each.</summary>
    public static string Login(Cerere c)
    {
        string user = c.Q("user"), firma = (c.Q("firma") ?? "").Trim(), pwd;
        try { pwd = Parola(c.Q("pwd")); }
        catch (Exception) { throw new Exception("parola nu poate fi citita"); }
        var conturi = c.Db.Useri.Where(u => u.Activ && string.Equals(u.UserName, user, StringComparison.OrdinalIgnoreCase) && (u.Pwd ?? "") == pwd).ToList();
        if (!conturi.Any(u => c.Db.Firme.Any(f => f.Id == u.IdFirma && new[] { f.Denumire, f.dbname, f.CF }.Any(n => string.Equals(n, firma, StringComparison.OrdinalIgnoreCase)))))
            throw new Exception("user, parola sau firma gresita");
        string t = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        c.Db.Sesiuni[t] = new Sesiune { Conturi = conturi };
        return "token{" + t + "}\r\n" + string.Join("\r\n", conturi.Select(u => $"IdFirma={u.IdFirma};IdUser={u.Id};Admin={(u.Admin ? 1 : 0)}"));
    }

    /// <summary>The register's user: user, pwd (as Login's) -> token{...} and the user's row (without Pwd).</summary>
    public static string LoginCasa(Cerere c)
    {
        string user = c.Q("user"), pwd;
        try { pwd = Parola(c.Q("pwd")); }
        catch (Exception) { throw new Exception("parola nu poate fi citita"); }
        var u = c.Db.Useri.FirstOrDefault(u => u.Activ && string.Equals(u.UserName, user, StringComparison.OrdinalIgnoreCase) && (u.Pwd ?? "") == pwd)
            ?? throw new Exception("user sau parola gresita");
        string t = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        c.Db.Sesiuni[t] = new Sesiune { Conturi = { u } };
        var j = JObject.FromObject(u);
        j.Remove("Pwd");
        return "token{" + t + "}\r\n" + j.ToString(Formatting.None);
    }

    /// <summary>Decrypts as Protect.DecryptStringFromBytes_Aes with LoginWin's key strings, drops the random first letter.</summary>
    static string Parola(string pwd)
    {
        using var aes = Aes.Create();
        aes.Key = Cheie("System.Globalization.CultureInfo");
        aes.IV = Cheie("System.IO.File");
        string s = Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(pwd), aes.IV)).Substring(1);
        return s == "<!--EMPTY-->" ? "" : s;
    }

    /// <summary>Protect.BytesFromString: each char followed by its index, reversed, 16 chars ('-' padded).</summary>
    static byte[] Cheie(string sk)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < sk.Length; i++) sb.Append(sk[i]).Append(i);
        var s = new string(sb.ToString().Reverse().ToArray());
        return Encoding.ASCII.GetBytes(s.Length < 16 ? s.PadRight(16, '-') : s[..16]);
    }
    #endregion

    #region firme
    public static string ListaFirme(Cerere c)
    {
        var s = c.Utilizator();
        var ids = (c.Q("pfirme") ?? "").Split(virgula, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(int.Parse).ToList();
        var l = s.Operator && ids.Contains(1) ? c.Db.Firme : c.Db.Firme.Where(f => ids.Contains(f.Id) && (s.Operator || s.Conturi.Any(u => u.IdFirma == f.Id)));
        return J(l.OrderBy(f => f.Denumire, StringComparer.CurrentCultureIgnoreCase).Select(f => new { f.Id, f.Denumire, f.dbname, f.CF }));
    }

    static Sesiune Operator(Cerere c)
    {
        var s = c.Utilizator();
        return s.Conturi.Any(u => u.IdFirma == 1 && u.Admin) ? s : throw new Exception("doar un administrator al operatorului poate face aceasta operatie");
    }

    public static string SaveFirmaNoua(Cerere c)
    {
        Operator(c);
        var f = c.Json<Firma>();
        f.Id = Db.IdNou(c.Db.Firme);
        c.Db.Firme.Add(f);
        c.Db.Save();
        return f.Id.ToString();
    }

    public static string UpdateDateFirma(Cerere c)
    {
        Operator(c);
        var n = c.Json<Firma>();
        var f = c.Db.Firma(n.Id);
        if (c.QBool("pdelete"))
        {
            c.Db.Firme.Remove(f);
            foreach (var cm in c.Db.Case.Where(x => x.IdFirma == f.Id)) cm.IdFirma = null;
            c.Db.Useri.RemoveAll(x => x.IdFirma == f.Id);
            c.Db.Trasee.RemoveAll(x => x.IdFirma == f.Id);
            c.Db.Localitati.RemoveAll(x => x.IdFirma == f.Id);
            c.Db.Carduri.RemoveAll(x => x.IdFirma == f.Id);
        }
        else
        {
            f.Denumire = n.Denumire;
            f.dbname = n.dbname;
            f.CF = n.CF;
        }
        c.Db.Save();
        return "OK";
    }

    /// <summary>Everything the manager shows for one company.</summary>
    public static string GetDateFirma(Cerere c)
    {
        int id = c.IdFirma();
        var f = c.Db.Firma(id);
        var cf = c.Db.Case.Where(x => x.IdFirma == id);
        return J(new
        {
            CaseMarcat = cf,
            ToateCasele = c.Utilizator().Operator ? c.Db.Case : cf,
            Trasee = c.Db.Trasee.Where(x => x.IdFirma == id),
            Users = c.Db.Useri.Where(x => x.IdFirma == id),
            Localitati = c.Db.Localitati.Where(x => x.IdFirma == id),
            f.Discounts,
            f.Antet,
            f.Subsol
        });
    }

    public static string GetDBParams(Cerere c)
    {
        var f = c.Db.Firma(c.IdFirma());
        return J(new[] { new { f.TraseeCasaSortTrasee, f.MaxUserCasa } });
    }

    public static string UpdateTraseeCasaSortTrasee(Cerere c)
    {
        c.Db.Firma(c.IdFirma()).TraseeCasaSortTrasee = c.QBool("pval");
        c.Db.Save();
        return "OK";
    }

    public static string GetDiscounts(Cerere c) => J(c.Db.Firma(c.IdFirma()).Discounts);

    /// <summary>The posted list replaces the company's discounts.</summary>
    public static string UpdateDiscounts(Cerere c)
    {
        var f = c.Db.Firma(c.IdFirma());
        f.Discounts = c.Json<List<JObject>>();
        foreach (var d in f.Discounts) { d.Remove("State"); d.Remove("IsEditing"); d.Remove("Original"); }
        c.Db.Save();
        return "OK";
    }

    public static string GetHeaderFooter(Cerere c)
    {
        var f = c.Db.Firma(c.IdFirma());
        return f.Antet + "##" + f.Subsol;
    }

    /// <summary>Body "antet##subsol".</summary>
    public static string UpdateHeaderFooter(Cerere c)
    {
        var f = c.Db.Firma(c.IdFirma());
        var p = c.Body.Split("##");
        f.Antet = p[0];
        f.Subsol = p.Length > 1 ? p[1] : "";
        c.Db.Save();
        return "OK";
    }
    #endregion

    #region case de marcat
    static Casa CasaFirmei(Cerere c, int idFirma)
    {
        int id = c.QInt("idcasa");
        return c.Db.Case.FirstOrDefault(x => x.Id == id && x.IdFirma == idFirma) ?? throw new Exception("casa " + id + " nu este a firmei");
    }

    /// <summary>Create, change (allocation = IdFirma) or delete a register.</summary>
    public static string SaveCasaMarcat(Cerere c)
    {
        Operator(c);
        var cm = c.Json<Casa>();
        if (!c.QBool("pdelete") && c.Db.Case.Any(x => x.Id != cm.Id && string.Equals(x.Serie, cm.Serie, StringComparison.OrdinalIgnoreCase)))
            throw new Exception("exista deja o casa cu seria " + cm.Serie);
        // A register deleted or moved to another company (or freed) leaves its routes and users free.
        var veche = c.Db.Case.FirstOrDefault(x => x.Id == cm.Id);
        if (veche != null && (c.QBool("pdelete") || veche.IdFirma != cm.IdFirma))
        {
            foreach (var t in c.Db.Trasee.Where(t => t.IdCasa == cm.Id)) t.IdCasa = null;
            foreach (var u in c.Db.Useri.Where(u => u.IdCasa == cm.Id)) { u.IdCasa = null; u.IdUserCasa = null; }
        }
        return Salveaza(c, c.Db.Case, cm, x => true);
    }

    /// <summary>Distinct localities on the register's routes.</summary>
    public static string GetNrLocCasa(Cerere c)
    {
        var cm = CasaFirmei(c, c.IdFirma());
        return c.Db.Trasee.Where(t => t.IdCasa == cm.Id && t.Alte.ContainsKey("Localitati"))
            .SelectMany(t => t.Alte["Localitati"].Select(l => (int)l["Id"])).Distinct().Count().ToString();
    }

    /// <summary>"routeId,routeId##userId-slot,userId-slot" (routes in the register's order).</summary>
    public static string GetCasaTraseeUsers(Cerere c)
    {
        int idFirma = c.IdFirma();
        var cm = CasaFirmei(c, idFirma);
        return string.Join(",", c.Db.Trasee.Where(t => t.IdCasa == cm.Id).OrderBy(t => t.Ordine).Select(t => t.Id)) + "##"
            + string.Join(",", c.Db.Useri.Where(u => u.IdCasa == cm.Id).OrderBy(u => u.IdUserCasa).Select(u => u.Id + "-" + u.IdUserCasa));
    }

    /// <summary>Body "5,3,9": the register's complete route list, in order.</summary>
    public static string UploadCasaMarcatTrasee(Cerere c)
    {
        int idFirma = c.IdFirma();
        var cm = CasaFirmei(c, idFirma);
        var ids = c.Body.Split(virgula, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
        var trasee = ids.Select(id => c.Db.Trasee.FirstOrDefault(t => t.Id == id && t.IdFirma == idFirma) ?? throw new Exception("traseul " + id + " nu exista")).ToList();
        foreach (var t in c.Db.Trasee.Where(t => t.IdCasa == cm.Id)) t.IdCasa = null;
        for (int i = 0; i < trasee.Count; i++) { trasee[i].IdCasa = cm.Id; trasee[i].Ordine = i; }
        c.Db.Save();
        return "OK";
    }

    /// <summary>Body "12-1,15-,20-3": the register's complete user list with their slots.</summary>
    public static string UploadCasaMarcatUsers(Cerere c)
    {
        int idFirma = c.IdFirma();
        var cm = CasaFirmei(c, idFirma);
        var perechi = c.Body.Split(virgula, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('-')).Select(p =>
            (u: c.Db.Useri.FirstOrDefault(u => u.Id == int.Parse(p[0]) && u.IdFirma == idFirma) ?? throw new Exception("userul " + p[0] + " nu exista"),
             slot: p.Length > 1 && p[1].Length > 0 ? int.Parse(p[1]) : (int?)null)).ToList();
        foreach (var u in c.Db.Useri.Where(u => u.IdCasa == cm.Id)) { u.IdCasa = null; u.IdUserCasa = null; }
        foreach (var (u, slot) in perechi) { u.IdCasa = cm.Id; u.IdUserCasa = slot; }
        c.Db.Save();
        return "OK";
    }

    /// <summary>The register's data: it authenticates with serie + pwd (its access code).</summary>
    public static string GetData(Cerere c)
    {
        var cm = c.Casa();
        if (cm.IdFirma == null) throw new Exception("casa nu este alocata unei firme");
        var f = c.Db.Firma(cm.IdFirma.Value);
        return J(new
        {
            IdFirma = f.Id,
            Trasee = c.Db.Trasee.Where(t => t.IdCasa == cm.Id).OrderBy(t => t.Ordine),
            Users = c.Db.Useri.Where(u => u.IdCasa == cm.Id),
            Localitati = c.Db.Localitati.Where(l => l.IdFirma == f.Id),
            f.Discounts,
            f.Antet,
            f.Subsol
        });
    }
    #endregion

    #region useri, trasee, localitati
    /// <summary>pdelete=True removes the row, else Id 0 adds it with a new Id and any other Id replaces it; answers the Id.</summary>
    static string Salveaza<T>(Cerere c, List<T> l, T r, Func<T, bool> alFirmei) where T : Rand
    {
        int i = l.FindIndex(x => x.Id == r.Id && alFirmei(x));
        if (r.Id != 0 && i < 0) throw new Exception("inregistrarea " + r.Id + " nu exista");
        if (c.QBool("pdelete")) { if (i >= 0) l.RemoveAt(i); }
        else if (r.Id == 0) { r.Id = Db.IdNou(l); l.Add(r); }
        else l[i] = r;
        c.Db.Save();
        return r.Id.ToString();
    }

    public static string SaveUser(Cerere c)
    {
        int idFirma = c.IdFirma();
        var u = c.Json<Utilizator>();
        u.IdFirma = idFirma;
        return Salveaza(c, c.Db.Useri, u, x => x.IdFirma == idFirma);
    }

    public static string SaveTraseu(Cerere c)
    {
        int idFirma = c.IdFirma();
        var t = c.Json<Traseu>();
        t.IdFirma = idFirma;
        t.Ordine = c.Db.Trasee.FirstOrDefault(x => x.Id == t.Id && x.IdFirma == idFirma)?.Ordine ?? 0; // the client does not know it
        return Salveaza(c, c.Db.Trasee, t, x => x.IdFirma == idFirma);
    }

    public static string SaveLocalitate(Cerere c)
    {
        int idFirma = c.IdFirma();
        var l = c.Json<Localitate>();
        l.IdFirma = idFirma;
        return Salveaza(c, c.Db.Localitati, l, x => x.IdFirma == idFirma);
    }
    #endregion

    #region carduri
    public static string GetListaCarduri(Cerere c)
    {
        int idFirma = c.IdFirma();
        return J(c.Db.Carduri.Where(x => x.IdFirma == idFirma));
    }

    /// <summary>The card holding the physical card idCard, with only that one in Carduri; empty if none.</summary>
    public static string Card2Info(Cerere c)
    {
        int idFirma = c.IdFirma(), idCard = c.QInt("idCard");
        var card = c.Db.Carduri.FirstOrDefault(x => x.IdFirma == idFirma && x.Carduri.Any(c2 => (int?)c2["Id"] == idCard));
        if (card == null) return "";
        var j = JObject.FromObject(card);
        j["Carduri"] = new JArray(card.Carduri.First(c2 => (int?)c2["Id"] == idCard));
        return j.ToString(Formatting.None);
    }

    // ObjectState values the client sends in State (model's enum)
    const int Unchanged = 2, Added = 3, Deleted = 4, Modified = 5;

    static JObject FaraStare(JObject r)
    {
        var x = (JObject)r.DeepClone();
        x.Remove("State"); x.Remove("IsEditing"); x.Remove("Original");
        return x;
    }

    /// <summary>Applies the posted rows by their State to the stored ones; answers each posted row as stored, with its posted State.</summary>
    static JArray Randuri(List<JObject> stocate, JToken posted, Action<JObject> nou, Action<JObject> modificat)
    {
        var rasp = new JArray();
        foreach (JObject r in posted ?? new JArray())
        {
            int id = (int?)r["Id"] ?? 0, i = stocate.FindIndex(x => (int?)x["Id"] == id);
            var s = FaraStare(r);
            switch ((int?)r["State"] ?? 0)
            {
                case Added: nou(s); stocate.Add(s); break;
                case Deleted: if (i >= 0) stocate.RemoveAt(i); break;
                case Modified:
                    if (i < 0) throw new Exception("randul " + id + " nu exista");
                    modificat(s);
                    stocate[i] = s;
                    break;
                default: if (i >= 0) s = stocate[i]; break;
            }
            var o = (JObject)s.DeepClone();
            o["State"] = r["State"];
            rasp.Add(o);
        }
        return rasp;
    }

    /// <summary>A card holder with the changed physical cards (Carduri) and subscriptions (Abonamente).</summary>
    public static string SaveCard(Cerere c)
    {
        int idFirma = c.IdFirma();
        var j = JObject.Parse(c.Body);
        var cap = FaraStare(j);
        cap.Remove("Carduri");
        cap.Remove("Abonamente");
        var card = cap.ToObject<Card>();
        card.IdFirma = idFirma;
        if (card.Id <= 0 || (int?)j["State"] == Added)
        {
            card.Id = Db.IdNou(c.Db.Carduri);
            c.Db.Carduri.Add(card);
        }
        else
        {
            int i = c.Db.Carduri.FindIndex(x => x.Id == card.Id && x.IdFirma == idFirma);
            if (i < 0) throw new Exception("cardul " + card.Id + " nu exista");
            card.Carduri = c.Db.Carduri[i].Carduri;
            card.Abonamente = c.Db.Carduri[i].Abonamente;
            c.Db.Carduri[i] = card;
        }
        int idc2 = c.Db.Carduri.SelectMany(x => x.Carduri).Select(x => (int?)x["Id"] ?? 0).DefaultIfEmpty().Max();
        int idab = c.Db.Carduri.SelectMany(x => x.Abonamente).Select(x => (int?)x["Id"] ?? 0).DefaultIfEmpty().Max();
        var acum = DateTime.Now;
        cap["Id"] = card.Id;
        cap["State"] = Unchanged;
        cap["Carduri"] = Randuri(card.Carduri, j["Carduri"], r => { if (((int?)r["Id"] ?? 0) <= 0) r["Id"] = ++idc2; r["IdCard"] = card.Id; }, r => { });
        cap["Abonamente"] = Randuri(card.Abonamente, j["Abonamente"], r => { r["Id"] = ++idab; r["IdCard"] = card.Id; r["DataIns"] = acum; r["DataUp"] = acum; }, r => r["DataUp"] = acum);
        c.Db.Save();
        return cap.ToString(Formatting.None);
    }

    /// <summary>Ids of the cards whose series (or one of their physical cards' series) starts with pserie, ';'-separated.</summary>
    public static string CarduriFiltruSerie(Cerere c)
    {
        int idFirma = c.IdFirma();
        string p = c.Q("pserie") ?? "";
        bool Potriveste(string s) => s != null && s.StartsWith(p, StringComparison.OrdinalIgnoreCase);
        return string.Join(";", c.Db.Carduri.Where(x => x.IdFirma == idFirma && (Potriveste(x.Serie) || x.Carduri.Any(c2 => Potriveste((string)c2["Serie"])))).Select(x => x.Id));
    }
    #endregion
}
