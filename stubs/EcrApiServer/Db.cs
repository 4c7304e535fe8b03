// Part of the stand-in for the company web API (stubs/EcrApiServer), not the real service.
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EcrApiServer;

/// <summary>All the data, kept as JSON in the file named on the command line. The router holds
/// a lock on the Db during each call; a call that changes something calls Save().</summary>
public partial class Db
{
    [JsonIgnore] public string Fisier;
    /// <summary>Login tokens (kept in memory only).</summary>
    [JsonIgnore] public Dictionary<string, Sesiune> Sesiuni = new();

    public List<Firma> Firme = new();
    public List<Casa> Case = new();
    public List<Utilizator> Useri = new();
    public List<Traseu> Trasee = new();
    public List<Localitate> Localitati = new();
    public List<Card> Carduri = new();

    public static Db Load(string fisier)
    {
        string f = File.Exists(fisier) ? fisier : Path.Combine(AppContext.BaseDirectory, "seed.json");
        var db = JsonConvert.DeserializeObject<Db>(File.ReadAllText(f));
        db.Fisier = fisier;
        db.Save();
        return db;
    }

    public void Save() => File.WriteAllText(Fisier, JsonConvert.SerializeObject(this, Formatting.Indented));

    public static int IdNou<T>(List<T> l) where T : Rand => l.Count == 0 ? 1 : l.Max(x => x.Id) + 1;

    public Firma Firma(int id) => Firme.FirstOrDefault(f => f.Id == id) ?? throw new Exception("firma " + id + " nu exista");
}

/// <summary>A row: the fields the server works with are typed; the rest of what the client sent
/// is kept as it came and sent back the same.</summary>
public class Rand
{
    public int Id { get; set; }
    [JsonExtensionData] public IDictionary<string, JToken> Alte { get; set; } = new Dictionary<string, JToken>();

    // The client's own editing state travels with its JSON; it is not data.
    [OnDeserialized]
    void Curata(StreamingContext _)
    {
        foreach (var k in new[] { "State", "IsEditing", "Original" }) Alte.Remove(k);
    }
}

public class Firma : Rand
{
    public string Denumire { get; set; }
    public string dbname { get; set; }
    public string CF { get; set; }
    public bool? TraseeCasaSortTrasee { get; set; }
    public int? MaxUserCasa { get; set; }
    public string Antet { get; set; } = "";
    public string Subsol { get; set; } = "";
    public List<JObject> Discounts { get; set; } = new();
}

public class Casa : Rand
{
    public string Serie { get; set; }
    public string Pwd { get; set; }
    public string NrAuto { get; set; }
    public int? IdFirma { get; set; }
}

public class Utilizator : Rand
{
    public int IdFirma { get; set; }
    public string UserName { get; set; }
    public string Pwd { get; set; }
    public bool Admin { get; set; }
    public bool Activ { get; set; } = true;
    public int? IdCasa { get; set; }
    public int? IdUserCasa { get; set; }
}

public class Traseu : Rand
{
    public int IdFirma { get; set; }
    public int? IdCasa { get; set; }
    /// <summary>Position in its register's route list.</summary>
    public int Ordine { get; set; }
}

public class Localitate : Rand
{
    public int IdFirma { get; set; }
}

public class Card : Rand
{
    public int IdFirma { get; set; }
    public string Serie { get; set; }
    public List<JObject> Carduri { get; set; } = new();
    public List<JObject> Abonamente { get; set; } = new();
}

/// <summary>A login: the companies the user may use.</summary>
public class Sesiune
{
    public List<Utilizator> Conturi = new();
    public bool Operator => Conturi.Any(u => u.IdFirma == 1);
}
