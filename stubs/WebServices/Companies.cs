// Stand-in's company register (shared by the VIES and SIRENE stand-ins): a JSON file given at start,
// [{"vat":"FR40303265045","name":"...","street":"...","zip":"...","city":"..."}, ...];
// "siren" is read from a French VAT number (its last 9 digits) unless given.
using System.Text.Json;

namespace WebServices
{
    public record Company(string Vat, string Siren, string Name, string Street, string Zip, string City)
    {
        public string Address => $"{Street}\n{Zip} {City}".Trim();
    }

    public class Companies
    {
        private readonly List<Company> list = new();

        public static Companies Load(string? file)
        {
            Companies c = new();
            if (string.IsNullOrEmpty(file)) return c;
            foreach (JsonElement e in JsonDocument.Parse(File.ReadAllText(file)).RootElement.EnumerateArray())
            {
                string Get(string name) => e.TryGetProperty(name, out JsonElement v) ? v.GetString() ?? "" : "";
                string vat = Get("vat").Replace(" ", "").ToUpperInvariant();
                string siren = Get("siren") is { Length: > 0 } s ? s : vat.StartsWith("FR") && vat.Length == 13 ? vat[4..] : "";
                c.list.Add(new Company(vat, siren, Get("name"), Get("street"), Get("zip"), Get("city")));
            }
            return c;
        }

        /// <summary>VIES writes Greece "EL" where the register may hold "GR".</summary>
        public Company? ByVat(string country, string number) =>
            list.FirstOrDefault(c => c.Vat == (country + number).ToUpperInvariant()
                || (country == "EL" && c.Vat == "GR" + number.ToUpperInvariant()));

        public Company? BySiren(string siren) => list.FirstOrDefault(c => c.Siren == siren);
    }
}
