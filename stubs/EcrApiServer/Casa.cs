// Part of the stand-in web API (stubs/EcrApiServer): the register's calls (check of its serial and access code,
// upload of the tickets of its journal) and the sales rows the manager's reports tab reads.
using Newtonsoft.Json;

namespace EcrApiServer;

public partial class Db
{
    public List<Vanzare> Vanzari = new();
}

/// <summary>A ticket uploaded by a register (BiletCasa's fields; the server adds the register's company, serial and plate).</summary>
public class Vanzare : Rand
{
    public int IdFirma { get; set; }
    public string SerieCasa { get; set; }
    public string NrAuto { get; set; }
    public int IdSofer { get; set; }
    public DateTime DataOra { get; set; }
    public int TipBilet { get; set; }
    public int NrZ { get; set; }
    public int IdTras { get; set; }
    public int IdPlec { get; set; }
    public int IdSos { get; set; }
    public string OraPlecCursa { get; set; }
    public decimal Pret { get; set; }
    public decimal Discount { get; set; }
    public string DiscountNume { get; set; }
    public decimal Incasat { get; set; }
    public int? IdAbo { get; set; }
}

public static partial class Api
{
    /// <summary>The register of serie+pwd; it must belong to a company.</summary>
    static Casa CasaAlocata(Cerere c)
    {
        var casa = c.Casa();
        return casa.IdFirma.HasValue ? casa : throw new Exception("casa " + casa.Serie + " nu este alocata unei firme");
    }

    public static string VerificaCasa(Cerere c)
    {
        CasaAlocata(c);
        return "OK";
    }

    public static string UploadBilete(Cerere c)
    {
        var casa = CasaAlocata(c);
        var bilete = c.Json<List<Vanzare>>();
        foreach (var v in bilete)
        {
            v.Id = Db.IdNou(c.Db.Vanzari);
            v.IdFirma = casa.IdFirma.Value;
            v.SerieCasa = casa.Serie;
            v.NrAuto = casa.NrAuto;
            c.Db.Vanzari.Add(v);
        }
        c.Db.Save();
        return bilete.Count.ToString();
    }

    /// <summary>The company's tickets narrowed by pfiltru (ucVanzariFiltru.SqlFilter: key=value;key=value).</summary>
    public static string GetVanzari(Cerere c)
    {
        int idFirma = c.IdFirma();
        IEnumerable<Vanzare> q = c.Db.Vanzari.Where(v => v.IdFirma == idFirma);
        foreach (string p in (c.Q("pfiltru") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            int i = p.IndexOf('=');
            string k = p[..i].Trim(), val = p[(i + 1)..].Trim();
            q = k.ToLowerInvariant() switch
            {
                "seriecasa" => q.Where(v => string.Equals(v.SerieCasa, val, StringComparison.OrdinalIgnoreCase)),
                "nrauto" => q.Where(v => string.Equals(v.NrAuto, val, StringComparison.OrdinalIgnoreCase)),
                "idsofer" => q.Where(v => v.IdSofer.ToString() == val),
                "nrz" => q.Where(v => v.NrZ.ToString() == val),
                "idtras" => q.Where(v => v.IdTras.ToString() == val),
                "orapleccursa" => q.Where(v => v.OraPlecCursa == val),
                "discount" => val == "<oricare>" ? q.Where(v => v.Discount != 0)
                    : q.Where(v => string.Equals(v.DiscountNume, val, StringComparison.OrdinalIgnoreCase)),
                _ => throw new Exception("filtru necunoscut: " + k)
            };
        }
        return JsonConvert.SerializeObject(q.ToList());
    }
}
