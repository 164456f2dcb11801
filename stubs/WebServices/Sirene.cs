// Stand-in for the SIRENE API of entreprise.data.gouv.fr (v3): GET /sirene/unites_legales/{siren},
// answered from the company register given at start (404 for an unknown SIREN).
namespace WebServices
{
    public static class Sirene
    {
        public static void Map(WebApplication app, Companies register)
        {
            app.MapGet("/sirene/unites_legales/{siren}", (string siren) =>
            {
                Company? c = register.BySiren(siren);
                if (c == null)
                    return Results.Json(new { message = "no results found" }, statusCode: 404);
                var adresse = new { l1 = c.Street, code_postal = c.Zip, libelle_commune = c.City };
                return Results.Json(new
                {
                    unite_legale = new { siren = c.Siren, denomination = c.Name, nom = (string?)null },
                    etablissements = new[] { new { siege = true, adresse } }
                });
            });
        }
    }
}
