// Stand-in for the European Commission's VIES service (checkVat): SOAP at /vies/services/checkVatService
// and REST at /vies/rest-api/ms/{country}/vat/{number}; answers from the company register given at start.
using System.Security;
using System.Xml.Linq;

namespace WebServices
{
    /// <summary>
    /// Both routes look the number up with register.ByVat and report valid only for a listed
    /// company, with name and address "---" otherwise. The REST route upper-cases the country and
    /// rejects one that is not two letters long, while the SOAP route passes the country on as
    /// given.
    /// </summary>
    public static class Vies
    {
        private const string Ns = "urn:ec.europa.eu:taxud:vies:services:checkVat:types";

        public static void Map(WebApplication app, Companies register)
        {
            app.MapPost("/vies/services/checkVatService", async (HttpRequest request) =>
            {
                string country, number;
                try
                {
                    XDocument doc = XDocument.Parse(await new StreamReader(request.Body).ReadToEndAsync());
                    country = doc.Descendants().First(e => e.Name.LocalName == "countryCode").Value.Trim();
                    number = doc.Descendants().First(e => e.Name.LocalName == "vatNumber").Value.Trim();
                }
                catch
                {
                    return Soap("<env:Fault><faultcode>env:Server</faultcode><faultstring>INVALID_INPUT</faultstring></env:Fault>", 500);
                }
                Company? c = register.ByVat(country, number);
                return Soap($"<ns2:checkVatResponse xmlns:ns2=\"{Ns}\"><ns2:countryCode>{SecurityElement.Escape(country)}</ns2:countryCode>"
                    + $"<ns2:vatNumber>{SecurityElement.Escape(number)}</ns2:vatNumber><ns2:requestDate>{DateTime.Now:yyyy-MM-dd}+01:00</ns2:requestDate>"
                    + $"<ns2:valid>{(c != null ? "true" : "false")}</ns2:valid><ns2:name>{SecurityElement.Escape(c?.Name ?? "---")}</ns2:name>"
                    + $"<ns2:address>{SecurityElement.Escape(c?.Address ?? "---")}</ns2:address></ns2:checkVatResponse>", 200);
            });

            app.MapGet("/vies/rest-api/ms/{country}/vat/{number}", (string country, string number) =>
            {
                if (country.Length != 2)
                    return Results.Json(new { actionSucceed = false, errorWrappers = new[] { new { error = "INVALID_INPUT" } } }, statusCode: 400);
                Company? c = register.ByVat(country.ToUpperInvariant(), number);
                return Results.Json(new
                {
                    isValid = c != null,
                    requestDate = DateTime.UtcNow,
                    userError = c != null ? "VALID" : "INVALID",
                    name = c?.Name ?? "---",
                    address = c?.Address ?? "---",
                    requestIdentifier = "",
                    originalVatNumber = number,
                    vatNumber = number
                });
            });
        }

        private static IResult Soap(string body, int status) => Results.Text(
            $"<env:Envelope xmlns:env=\"http://schemas.xmlsoap.org/soap/envelope/\"><env:Header/><env:Body>{body}</env:Body></env:Envelope>",
            "text/xml; charset=utf-8", System.Text.Encoding.UTF8, status);
    }
}
