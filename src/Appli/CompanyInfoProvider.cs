/*
 * Looks up French and EU companies from a VAT number or SIREN by calling the VIES service (JSON
 * over REST, or SOAP) and the Sirene API. The lookups strip non-word characters with
 * Rg_NonWordChars first, and most failures come back as a null result rather than an exception.
 * CalculateFrenchVAT turns a SIREN into the VAT number that GetFullCompanyInfoFromSiren sends over
 * SOAP. ExtractSirenFromFrenchVat goes the other way for GetCompanyInfoFromVatAsync, whose
 * JsonDocument GetCompanyNameAndAddressFromVatAsync reads and then disposes. The base URLs are
 * mutable static fields read at each call.
 */
namespace PridaRen.Appli;

using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Net;

public static partial class CompanyInfoProvider
{
    /// <summary>
    /// Shared by the REST check, the SOAP check and the Sirene query. GetFullCompanyInfoFromSiren
    /// builds its own client with a 10-second timeout instead.
    /// </summary>
    private static readonly HttpClient s_httpClient = new HttpClient();
    /// <summary>Adresses de VIES (REST et SOAP) et de l'API Sirene : réglables (les essais les pointent sur 127.0.0.1).</summary>
    public static string ViesUrl = "https://ec.europa.eu/taxation_customs/vies";
    public static string SireneUrl = "https://entreprise.data.gouv.fr/api/sirene/v3";

    #region VAT Validation

    /// <summary>
    /// Checks a VAT number through the VIES REST endpoint and returns details only when the JSON
    /// body says isValid is true. An invalid number, a network error, a non-JSON body or
    /// cancellation all yield null, because both catch blocks swallow them.
    /// </summary>
    public static async Task<VATInfo?> ValidateVATWithVIES(string vatNumber, CancellationToken cancellationToken = default)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(vatNumber)) return null;
            // Uppercases the input and removes every run of non-word characters. For example, "fr
            // 32.123 456 789" becomes "FR32123456789", which splits into country "FR" and number
            // "32123456789".
            var cleanVAT = Rg_NonWordChars().Replace(vatNumber.ToUpperInvariant(), "");
            // At least three characters are needed so that the part after the two-letter prefix is
            // not empty.
            if (cleanVAT.Length < 3) return null;
            var countryCode = cleanVAT[..2];
            var sirenPart = cleanVAT[2..];

            var url = $"{ViesUrl}/rest-api/ms/{countryCode}/vat/{sirenPart}";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            // The status code is not checked. An error body is parsed like any other and, lacking
            // a true isValid, ends as null.
            using var response = await s_httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            var content = await response.Content.ReadAsStringAsync(cancellationToken);

            using var jsonDoc = JsonDocument.Parse(content);
            var root = jsonDoc.RootElement;

            // GetBoolean throws if "isValid" is not a JSON boolean, which the catch below turns into
            // null.
            if (!root.TryGetProperty("isValid", out var validProp) || !validProp.GetBoolean())
                return null;

            // name and address are optional in the reply, and a JSON null also gives null here.
            string? name = root.TryGetProperty("name", out var nameProp) ? nameProp.GetString() : null;
            string? address = root.TryGetProperty("address", out var addrProp) ? addrProp.GetString() : null;

            // ValidationDate records the local time of this call, not a date supplied by the
            // service.
            return new VATInfo
            {
                VATNumber = cleanVAT,
                CountryCode = countryCode,
                IsValid = true,
                ValidationSource = "VIES",
                Name = name,
                Address = address,
                ValidationDate = DateTime.Now
            };
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Performs the same check over the VIES SOAP service. A null vatNumber is not tested up front,
    /// so the exception it causes lands in the catch and gives null. A non-success HTTP status
    /// returns null before any parsing.
    /// </summary>
    public static async Task<VATInfo?> ValidateVATWithVIES_SOAP(string vatNumber, CancellationToken cancellationToken = default)
    {
        try
        {
            var cleanVAT = Rg_NonWordChars().Replace(vatNumber.ToUpperInvariant(), "");
            if (cleanVAT.Length < 3) return null;

            var countryCode = cleanVAT[..2];
            var sirenPart = cleanVAT[2..];

            var soapUrl = ViesUrl + "/services/checkVatService";

            // The cleaned values contain only word characters, so they go into the envelope
            // without XML escaping.
            string soap = $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<soapenv:Envelope xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/"" 
                  xmlns:urn=""urn:ec.europa.eu:taxud:vies:services:checkVat:types"">
   <soapenv:Header/>
   <soapenv:Body>
      <urn:checkVat>
         <urn:countryCode>{countryCode}</urn:countryCode>
         <urn:vatNumber>{sirenPart}</urn:vatNumber>
      </urn:checkVat>
   </soapenv:Body>
</soapenv:Envelope>";

            using var request = new HttpRequestMessage(HttpMethod.Post, soapUrl)
            {
                Content = new StringContent(soap, System.Text.Encoding.UTF8, "text/xml")
            };
            // SOAP 1.1 requests carry a SOAPAction header, and an empty value is sent here.
            request.Headers.Add("SOAPAction", "");

            using var response = await s_httpClient.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode) return null;

            var content = await response.Content.ReadAsStringAsync(cancellationToken);

            var doc = XDocument.Parse(content);
            var viesNS = (XNamespace)"urn:ec.europa.eu:taxud:vies:services:checkVat:types";
            // Searches the whole document for checkVatResponse in the VIES types namespace, so the
            // envelope and body wrappers need not be walked. A reply without that element gives
            // null.
            var responseElement = doc.Descendants(viesNS + "checkVatResponse").FirstOrDefault();

            if (responseElement == null) return null;

            var validElement = responseElement.Element(viesNS + "valid");
            // Only the exact text "true" passes. A missing element, "false" or any other spelling
            // returns null.
            if (validElement?.Value != "true") return null;

            var nameElement = responseElement.Element(viesNS + "name");
            var addressElement = responseElement.Element(viesNS + "address");

            return new VATInfo
            {
                VATNumber = cleanVAT,
                CountryCode = countryCode,
                IsValid = true,
                ValidationSource = "VIES-SOAP",
                Name = nameElement?.Value,
                Address = addressElement?.Value,
                ValidationDate = DateTime.Now
            };
        }
        catch (Exception)
        {
            return null;
        }
    }

    #endregion

    #region France – SIREN / VAT

    /// <summary>
    /// Retourne le SIREN (9 chiffres) à partir d’un numéro de TVA au format: FR + 2 chiffres (clé) + 9 chiffres (SIREN).
    /// Tolère espaces/points, valide la longueur.
    /// </summary>
    public static string? ExtractSirenFromFrenchVat(string vatNumber)
    {
        if (string.IsNullOrWhiteSpace(vatNumber))
            return null;

        var clean = Rg_NonWordChars().Replace(vatNumber.ToUpperInvariant(), "");

        // The prefix test runs after uppercasing, so "fr…" is accepted too.
        if (!clean.StartsWith("FR"))
            return null;

        var payload = clean[2..]; // 11 chiffres attendus
        // Exactly 11 characters must follow FR: two key digits, then nine SIREN digits.
        if (payload.Length != 11)
            return null;

        // The two key digits are skipped without being compared with what CalculateFrenchVAT would
        // compute. For example, "FR32123456789" yields "123456789".
        var siren = payload[2..];
        // The payload may still hold letters or underscores, so the remaining nine characters are
        // checked to be digits.
        return !Regex.IsMatch(siren, @"^\d{9}$") ? null : siren;
    }

    #endregion

    #region France – API Sirene (par VAT)

    /// <summary>
    /// Interroge l’API Sirene (entreprise.data.gouv.fr) à partir d’un numéro de TVA FR.
    /// </summary>
    /// <param name="vatNumber">ex: FR78123456789</param>
    /// <returns>JsonDocument ou null (étab./unité non trouvés ou erreur)</returns>
    public static async Task<JsonDocument?> GetCompanyInfoFromVatAsync(
        string vatNumber,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(vatNumber))
            return null;

        // Non-French or malformed numbers give null before any request is made.
        var siren = ExtractSirenFromFrenchVat(vatNumber);
        if (siren == null)
            return null;

        // Only the SIREN is sent, so the key digits of the VAT number play no part in the lookup.
        var url = $"{SireneUrl}/unites_legales/{siren}";

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            using var resp = await s_httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);

            // A missing unit gives null. Any other failing status throws in
            // EnsureSuccessStatusCode and the bare catch turns it into null.
            if (resp.StatusCode == HttpStatusCode.NotFound)
                return null;

            resp.EnsureSuccessStatusCode();

            using var stream = await resp.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            // The caller owns the returned JsonDocument and must dispose it.
            return await JsonDocument.ParseAsync(stream, default, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates instead of becoming null. This includes an HttpClient
            // timeout, which surfaces as TaskCanceledException.
            throw; // laisser remonter
        }
        catch
        {
            return null;
        }
    }
    #endregion

    #region SIREN / VAT Calculation

    /// <summary>
    /// Builds the VAT number from the SIREN, asks VIES over SOAP whether it is valid, and returns
    /// the name and address VIES reports. An invalid SIREN (ArgumentException from
    /// CalculateFrenchVAT), a timeout, cancellation, a non-success status or unparsable XML all
    /// give null, since the single catch takes every exception.
    /// </summary>
    public static async Task<CompanyFullInfo?> GetFullCompanyInfoFromSiren(string siren, CancellationToken cancellationToken = default)
    {
        try
        {
            var vatNumber = CalculateFrenchVAT(siren);

            // Requête SOAP pour VIES
            var soap = $@"
        <soapenv:Envelope xmlns:soapenv='http://schemas.xmlsoap.org/soap/envelope/' xmlns:vies='urn:ec.europa.eu:taxud:vies:services:checkVat:types'>
            <soapenv:Header/>
            <soapenv:Body>
                <vies:checkVat>
                    <vies:countryCode>{vatNumber.Substring(0, 2)}</vies:countryCode>
                    <vies:vatNumber>{vatNumber.Substring(2)}</vies:vatNumber>
                </vies:checkVat>
            </soapenv:Body>
        </soapenv:Envelope>";

            var url = ViesUrl + "/services/checkVatService";

            // Creating and disposing a client per call keeps this 10-second timeout off the shared
            // s_httpClient.
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(10); // Timeout de 10 secondes

            var content = new StringContent(soap, System.Text.Encoding.UTF8, "text/xml");
            var response = await client.PostAsync(url, content, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                var responseXml = await response.Content.ReadAsStringAsync();
                var doc = XDocument.Parse(responseXml);

                // Element names are written in expanded "{namespace}local" form, and the first
                // match anywhere in the reply is used. A missing name or address becomes an empty
                // string.
                var name = doc.Descendants("{urn:ec.europa.eu:taxud:vies:services:checkVat:types}name")
                    .FirstOrDefault()?.Value ?? "";
                var address = doc.Descendants("{urn:ec.europa.eu:taxud:vies:services:checkVat:types}address")
                    .FirstOrDefault()?.Value ?? "";
                // bool.Parse accepts "true" or "false" in any letter case, and a missing valid
                // element counts as false. Any other text throws and makes the method return null.
                // Unlike the other checks, an invalid number still yields an object, with
                // IsVATValidated false.
                var isValid = bool.Parse(doc.Descendants("{urn:ec.europa.eu:taxud:vies:services:checkVat:types}valid")
                    .FirstOrDefault()?.Value ?? "false");

                // SIREN keeps the caller's string as given, not the cleaned digits. ZipCode, City
                // and Country are emptied, overriding the "FR" default, and no validation date is
                // set.
                return new CompanyFullInfo
                {
                    SIREN = siren,
                    VATNumber = vatNumber,
                    Name = name,
                    Address = address,
                    ZipCode = "",
                    City = "",
                    Country = "",
                    IsVATValidated = isValid,
                    VATValidationDate = null,
                    VATName = name,
                    VATAddress = address
                };
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }
    /// <summary>
    /// Calcule le numéro de TVA intracommunautaire français à partir du SIREN.
    /// </summary>
    public static string CalculateFrenchVAT(string siren)
    {
        if (string.IsNullOrWhiteSpace(siren))
            throw new ArgumentException("SIREN ne peut pas être vide", nameof(siren));

        // Spaces and dots are removed, so "123 456 789" is accepted. Underscores and letters
        // survive this step and then fail the digit check.
        var cleanSiren = Rg_NonWordChars().Replace(siren, "");

        if (cleanSiren.Length != 9 || !Regex.IsMatch(cleanSiren, @"^\d{9}$"))
            throw new ArgumentException($"SIREN invalide : {siren}. Attendu : 9 chiffres.", nameof(siren));

        // Nine digits always fit in a long, so this TryParse cannot fail once the regex has
        // matched.
        if (!long.TryParse(cleanSiren, out long sirenNumber))
            throw new ArgumentException($"SIREN invalide : {siren}", nameof(siren));

        // Calcul clé TVA intracommunautaire (formule officielle FR)
        long key = (12 + 3 * (sirenNumber % 97)) % 97;

        // Formatage en 2 chiffres (ex : 07)
        string keyStr = key.ToString("D2");

        // Construction du numéro TVA : "FR" + clé + SIREN
        return "FR" + keyStr + cleanSiren;
    }

    #endregion

    #region Company Name and Address from VAT

    /// <summary>
    /// Fetches the Sirene record for a French VAT number and reads the name and first address from
    /// it. Returns null when the fetch fails or the JSON lacks the expected shape.
    /// </summary>
    public static async Task<CompanyInfo?> GetCompanyNameAndAddressFromVatAsync(string vatNumber, CancellationToken cancellationToken = default)
    {
        // Cancellation from this call propagates to the caller rather than becoming null.
        var doc = await GetCompanyInfoFromVatAsync(vatNumber, cancellationToken).ConfigureAwait(false);
        if (doc == null) return null;

        try
        {
            var root = doc.RootElement;

            // Without a unite_legale object, control falls through to the final null.
            if (root.TryGetProperty("unite_legale", out var unitLegale))
            {
                // GetProperty throws if denomination is absent, or if nom is absent when it is
                // needed, and the catch turns that into null. A JSON null denomination falls back
                // to nom, and both null give an empty name.
                string name = (unitLegale.GetProperty("denomination").GetString()
                               ?? unitLegale.GetProperty("nom").GetString())
                              ?? "";

                string address = "";
                string zipCode = "";
                string city = "";

                // etablissements is read at the root, beside unite_legale, and only its first
                // entry is used. Without any entry, address, postcode and city stay empty.
                if (root.TryGetProperty("etablissements", out var etabs) && etabs.GetArrayLength() > 0)
                {
                    var etab = etabs[0];
                    if (etab.TryGetProperty("adresse", out var addr))
                    {
                        // Only the first address line, l1, is kept. A missing l1, code_postal or
                        // libelle_commune throws and gives null for the whole lookup.
                        address = addr.GetProperty("l1").GetString() ?? "";
                        zipCode = addr.GetProperty("code_postal").GetString() ?? "";
                        city = addr.GetProperty("libelle_commune").GetString() ?? "";
                    }
                }

                return new CompanyInfo(name, address, zipCode, city);
            }

        }
        catch (Exception)
        {
            // Silencieux ; on renvoie null si pas exploitable
        }
        finally
        {
            // Runs on every path, including the fall-through to null, so the fetched document is
            // always released.
            doc.Dispose();
        }

        return null;
    }

    /// <summary>
    /// Holds the four strings read from Sirene in public fields, which the constructor sets.
    /// </summary>
    public class CompanyInfo
    {
        public string Name;
        public string Address;
        public string ZipCode;
        public string City;

        public CompanyInfo(string name, string address, string zipCode, string city)
        {
            Name = name;
            Address = address;
            ZipCode = zipCode;
            City = city;
        }
    }

    #endregion

    #region Regex

    /// <summary>
    /// Matches one or more characters other than letters, digits and underscore, and every cleaning
    /// step replaces such runs with nothing. The regex source generator builds the pattern at
    /// compile time.
    /// </summary>
    [GeneratedRegex(@"\W+")]
    private static partial Regex Rg_NonWordChars();
    #endregion
}
