using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PridaRen
{
    /// <summary>
    /// Provides functionality to validate VAT numbers and retrieve company information from the French Sirene API.
    /// </summary>
	// Fonction pour extraire le SIREN à partir du code TVA français (ne pas utiliser comme SIRET)
	// =============================
// 1. Fonction pour extraire le SIREN à partir du code TVA français
// =============================
public static class CompanyInfoProvider
{
    /// <summary>
    /// Extracts the 9-digit SIREN from a French VAT number (TVA intracommunautaire).
    /// Note: This SIREN is NOT sufficient to retrieve the company's SIRET number.
    /// </summary>
    /// <param name="vatNumber">The French VAT number (e.g., "FR00123456789" or "FR 00 123 456 789").</param>
    /// <returns>The extracted SIREN as a string, or null if invalid.</returns>
	public static string ExtractSirenFromFrenchVat(string vatNumber)
	{
		if (string.IsNullOrWhiteSpace(vatNumber))
			return null;

		// Upper-casing first lets a lowercase "fr" prefix match; \W+ strips spaces, dots and
		// dashes, so "fr 00 123 456 789" becomes "FR00123456789".
		var clean = System.Text.RegularExpressions.Regex.Replace(vatNumber.ToUpperInvariant(), @"\W+", "");
		if (!clean.StartsWith("FR"))
			return null;

		// After "FR" there must be exactly 11 characters: a 2-character key followed by the
		// 9-digit SIREN.
		if (clean.Substring(2).Length != 11)
			return null;

		// Skips "FR" and the key, so "FR00123456789" yields "123456789"; the key itself is not
		// checked.
		var siren = clean.Substring(4);

		if (System.Text.RegularExpressions.Regex.IsMatch(siren, @"^\d{9}$"))
			return siren;
		else
			return null;
	}


	// =============================
	// 2. Fonction pour interroger l’API Sirene et récupérer l’entreprise
	// =============================

	// Client HTTP réutilisable (créé une seule fois pour éviter l'épuisement de sockets)
	private static readonly HttpClient s_httpClient = new HttpClient();
	// Adresse de l'API Sirene, réglable (les essais la pointent sur 127.0.0.1)
	public static string SireneUrl = "https://entreprise.data.gouv.fr/api/sirene/v3";

    /// <summary>
    /// Retrieves detailed company information from the public French Sirene API using the VAT number.
    /// </summary>
    /// <param name="vatNumber">The French VAT number (TVA intracommunautaire).</param>
    /// <param name="cancellationToken">Optional cancellation token.</param>
    /// <returns>A JSON document containing company details (name, address, APE code, etc.), or null if not found/error.</returns>
	public static async System.Threading.Tasks.Task<System.Text.Json.JsonDocument> GetCompanyInfoFromVatAsync(string vatNumber, System.Threading.CancellationToken cancellationToken = default)
	{
		if (string.IsNullOrWhiteSpace(vatNumber))
			return null;

		// Extraire le SIREN du code TVA
		var siren = ExtractSirenFromFrenchVat(vatNumber);
		if (siren == null)
			return null;

		var url = $"{SireneUrl}/unites_legales/{siren}";

		try
		{
			using (var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url))
			using (var resp = await s_httpClient.SendAsync(req, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
			{
				// A missing company gives null instead of an exception.
				if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
					return null;

				// Any other non-success status throws here and is turned into null by the catch
				// below.
				resp.EnsureSuccessStatusCode();
				using (var stream = await resp.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
				{
					// The caller owns the returned document and must dispose it.
					return await System.Text.Json.JsonDocument.ParseAsync(stream, default, cancellationToken).ConfigureAwait(false);
				}
			}
		}
		catch (System.OperationCanceledException)
		{
			// Cancellation, including an HttpClient timeout, reaches the caller instead of
			// becoming null.
			throw;
		}
		catch (Exception)
		{
			return null;
		}
	}

    /// <summary>
    /// Gets a formatted string containing the company name and address based on the VAT number.
    /// </summary>
    /// <param name="vatNumber">The French VAT number.</param>
    /// <param name="cancellationToken">Optional cancellation token.</param>
    /// <returns>A string in the format "NAME — ADDRESS", or null if lookup failed.</returns>
	public static async System.Threading.Tasks.Task<string> GetCompanyNameAndAddressFromVatAsync(string vatNumber, System.Threading.CancellationToken cancellationToken = default)
	{
		using (var doc = await GetCompanyInfoFromVatAsync(vatNumber, cancellationToken).ConfigureAwait(false))
		{
			if (doc == null)
				return null;

			try
			{
				var root = doc.RootElement;
				if (root.TryGetProperty("unite_legale", out var ul))
				{
					// GetString returns null for a JSON null "denomination", which falls back to
					// "nom"; a missing property throws and ends in null.
					var name = ul.GetProperty("denomination").GetString() ?? ul.GetProperty("nom").GetString() ?? "";
					string adresse = "";

					// Only the first establishment's address is used.
					if (root.TryGetProperty("etablissements", out var etabs) && etabs.GetArrayLength() > 0)
					{
						var premier = etabs[0];
						if (premier.TryGetProperty("adresse", out var adr))
						{
							adresse = adr.GetProperty("l1").GetString() ?? "";
							var cp = adr.GetProperty("code_postal").GetString() ?? "";
							var ville = adr.GetProperty("libelle_commune").GetString() ?? "";
							// With no street, "" "75001" "PARIS" trims to "75001 PARIS".
							adresse = $"{adresse} {cp} {ville}".Trim();
						}
					}

					return $"{name} — {adresse}";
				}
			}
			catch { }

			// Reached when "unite_legale" is absent or any property read threw.
			return null;
		}
	}
}
}
