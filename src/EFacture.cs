/*
 * Builds Factur-X invoices and exchanges them with an e-invoicing platform over HTTP.
 * CreateFactureX reads the invoice views from SQL Server and turns them into Cross Industry
 * Invoice XML through GetXmlFactureX. It attaches that XML to the PDF, has the platform validate
 * it when the company has a token, and records the file in ET_GLOBAL.PA_FICHIER. UploadInvoices
 * later posts that file and stores the returned platform id in PA_ID, which SynchronizeEvents and
 * DownloadInvoices match against. Each platform call first gets a per-company bearer token through
 * GetToken, and Query and Execute each open their own connection from General.Pold's connection
 * string.
 */
using Microsoft.Data.SqlClient;
using PridaRen.PolyReport;
using System.Data;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace PridaRen
{
    //---------------------------------------------------
    // Facture électronique : Factur-X (PDF/A-3 + XML CII) et échanges avec la plateforme agréée
    // (adresses et jeton de SuperPdpOAuth, jeton gardé dans SYS_PARAMETRE PA_Token_<société>)
    //
    public static class EFacture
    {
        /// <summary>
        /// The three CII namespaces are used both to build the XML in GetXmlFactureX and to read
        /// received invoices in GetXmlInfo, so both sides must keep the same URNs.
        /// </summary>
        private static readonly XNamespace Rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
        private static readonly XNamespace Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
        private static readonly XNamespace Udt = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";
        /// <summary>
        /// Case-insensitive matching lets the platform's lower-case JSON properties fill the
        /// ValidationResponse members.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// The invoices endpoint minus its last path segment is the API root for the other
        /// endpoints, e.g. "a/b/invoices" gives "a/b", then "a/b/invoice_events" or
        /// "a/b/e_reportings".
        /// </summary>
        private static string UriBase => SuperPdpOAuth.UriInvoices[..SuperPdpOAuth.UriInvoices.LastIndexOf('/')];

        //---------------------------------------------------
        // Ajoute le XML de la facture au PDF (PDF/A-3), le fait valider par la plateforme si la société y est inscrite
        // Retour : le fichier, ou "ERR..."
        public static async Task<string> CreateFactureX(string pdfFile, string docId)
        {
            try
            {
                // Header and billing-address rows are both required; lines and VAT detail are read
                // later and may be empty.
                DataTable dte = Query("SELECT * FROM Factur_X_Entete WHERE ID = @ID", ("@ID", docId));
                DataTable dta = Query("SELECT * FROM Facture_X_Ligne_Adresse_Fact WHERE ID = @ID", ("@ID", docId));
                // Callers tell failure from success by the "ERR" prefix of the returned string, as
                // every error path in this method does.
                if (dte.Rows.Count == 0 || dta.Rows.Count == 0)
                    return "ERR:Facture " + docId + " absente de Factur_X_Entete ou Facture_X_Ligne_Adresse_Fact";
                DataRow e = dte.Rows[0];
                // A fresh GUID subfolder keeps the XML name fixed as factur-x.xml while separate
                // invoices never overwrite each other's file.
                string xmlFile = General.GetTmpFile(Path.Combine(Guid.NewGuid().ToString(), "factur-x.xml"));
                // GetTmpFile only creates ./temp itself, so the GUID subfolder must be created
                // here before Save writes into it.
                General.TestDirectory(Path.GetDirectoryName(xmlFile) ?? "");
                // Lines are passed ordered by NUMERO and VAT rows by TAUX_TVA, which fixes their
                // order in the XML.
                GetXmlFactureX(e, dta.Rows[0], Query("SELECT * FROM Factur_X_Ligne WHERE ID = @ID ORDER BY NUMERO", ("@ID", docId)),
                    Query("SELECT * FROM Factur_X_TVA WHERE ID = @ID ORDER BY TAUX_TVA", ("@ID", docId))).Save(xmlFile);
                // The XML is attached to the same PDF path passed in, so on success pdfFile now
                // holds the Factur-X and is what gets validated and recorded.
                if (!PDF.MergePDFsAndAttachFiles(pdfFile, true, $"Facture {e["REF_INTERNE"]}", $"{dta.Rows[0]["DESIGNATION_SOCIETE"]}", $"Facture {e["REF_INTERNE"]}", "Factur-X", "", null, [xmlFile], -1))
                    return "ERR:Création du Factur-X impossible";
                // A null token means the company isn't registered on the platform; validation is
                // then skipped and the file is still recorded below.
                string? token = await GetToken($"{e["SOCIETE"]}");
                if (token != null)
                {
                    using HttpResponseMessage resp = await Web.Api.PostFileAsync(SuperPdpOAuth.UriValidation, token, pdfFile);
                    // A rejected request returns the HTTP status and raw body instead of the
                    // parsed report.
                    if (!resp.IsSuccessStatusCode)
                        return $"ERR:Validation {(int)resp.StatusCode} {await resp.Content.ReadAsStringAsync()}";
                    // Data holds one entry per checked report; each invalid entry carries
                    // subreports whose failure messages are gathered next.
                    ValidationResponse? vr = JsonSerializer.Deserialize<ValidationResponse>(await resp.Content.ReadAsStringAsync(), JsonOptions);
                    // Messages are collected only from entries with Is_valid false, so a valid
                    // report produces an empty list.
                    var failures = vr?.Data?.Where(d => !d.Is_valid).SelectMany(d => d.Subreports ?? []).SelectMany(s => s.Failures ?? []).Select(f => f.Message).ToList();
                    // A missing Data array counts as invalid too, giving "ERR:Factur-X non valide
                    // : " with no messages; in that case the PDF already carries the attachment
                    // but PA_FICHIER stays unchanged.
                    if (vr?.Data == null || vr.Data.Any(d => !d.Is_valid))
                        return "ERR:Factur-X non valide : " + string.Join(" / ", failures ?? []);
                }
                // PA_FICHIER is the path UploadInvoices reads, so an invoice can only be deposited
                // once this line has run.
                Execute("UPDATE ET_GLOBAL SET PA_FICHIER = @F WHERE ID = @ID", ("@F", pdfFile), ("@ID", docId));
                return pdfFile;
            }
            catch (Exception ex)
            {
                // Database, XML or HTTP exceptions are turned into the same "ERR:" string form as
                // the other failures.
                return "ERR:" + ex.Message;
            }
        }

        // XML Cross Industry Invoice (EN 16931) à partir de l'entête, des adresses, des lignes et du détail de la TVA par taux
        private static XDocument GetXmlFactureX(DataRow e, DataRow a, DataTable lines, DataTable tva)
        {
            // Amounts are written with two decimals and a dot whatever the culture, null counting
            // as zero: 12.5 gives "12.50", DBNull gives "0.00".
            string Amount(object o) => Convert.ToDecimal(General.Isnull(o, 0m)).ToString("0.00", CultureInfo.InvariantCulture);
            // A null currency falls back to EUR, and the same code is reused for TaxTotalAmount's
            // currencyID.
            string devise = $"{General.Isnull(e["DEVISE"], "EUR")}";
            // Seller and buyer share one builder: the suffix picks the address columns (e.g.
            // DESIGNATION_SOCIETE vs DESIGNATION). A null child is skipped by LINQ to XML, so an
            // empty SIRET or VAT number drops its element. A SIRET of 9 or more characters keeps
            // its first 9, e.g. 14 digits become the first 9.
            XElement Party(string name, string sfx, string siret, string tva) => new(Ram + name,
                new XElement(Ram + "Name", a["DESIGNATION" + sfx]),
                $"{a[siret]}" == "" ? null : new XElement(Ram + "SpecifiedLegalOrganization", new XElement(Ram + "ID", new XAttribute("schemeID", "0002"), $"{a[siret]}".Length >= 9 ? $"{a[siret]}"[..9] : a[siret])),
                new XElement(Ram + "PostalTradeAddress", new XElement(Ram + "PostcodeCode", a["CP" + sfx]), new XElement(Ram + "LineOne", a["ADRESSE" + sfx]),
                    new XElement(Ram + "CityName", a["VILLE" + sfx]), new XElement(Ram + "CountryID", a["PAYS" + sfx])),
                $"{a[tva]}" == "" ? null : new XElement(Ram + "SpecifiedTaxRegistration", new XElement(Ram + "ID", new XAttribute("schemeID", "VA"), a[tva])));
            // Header date and due date are written as yyyyMMdd under format 102; a null DATE_PIECE
            // becomes an empty string. Line totals come from each line's MONTANT_HT, while the
            // header totals use the stored MONTANT_HT, MONTANT_TVA and MONTANT_TTC as they are,
            // with TaxBasisTotal equal to LineTotal and DuePayable equal to GrandTotal. The
            // due-date block is only present when DATE_ECHEANCE holds a DateTime.
            return new XDocument(new XElement(Rsm + "CrossIndustryInvoice",
                new XAttribute(XNamespace.Xmlns + "rsm", Rsm), new XAttribute(XNamespace.Xmlns + "ram", Ram), new XAttribute(XNamespace.Xmlns + "udt", Udt),
                new XElement(Rsm + "ExchangedDocumentContext", new XElement(Ram + "GuidelineSpecifiedDocumentContextParameter", new XElement(Ram + "ID", "urn:cen.eu:en16931:2017"))),
                new XElement(Rsm + "ExchangedDocument", new XElement(Ram + "ID", e["REF_INTERNE"]), new XElement(Ram + "TypeCode", e["TYPE_CODE"]),
                    new XElement(Ram + "IssueDateTime", new XElement(Udt + "DateTimeString", new XAttribute("format", "102"), $"{e["DATE_PIECE"]:yyyyMMdd}"))),
                new XElement(Rsm + "SupplyChainTradeTransaction",
                    lines.Rows.Cast<DataRow>().Select(l => new XElement(Ram + "IncludedSupplyChainTradeLineItem",
                        new XElement(Ram + "AssociatedDocumentLineDocument", new XElement(Ram + "LineID", l["NUMERO"])),
                        new XElement(Ram + "SpecifiedTradeProduct", new XElement(Ram + "Name", l["DESIGNATION"])),
                        new XElement(Ram + "SpecifiedLineTradeAgreement", new XElement(Ram + "NetPriceProductTradePrice", new XElement(Ram + "ChargeAmount", Amount(l["PRIX_UNITAIRE"])))),
                        new XElement(Ram + "SpecifiedLineTradeDelivery", new XElement(Ram + "BilledQuantity", new XAttribute("unitCode", "C62"), Convert.ToDecimal(General.Isnull(l["QUANTITE"], 0m)).ToString(CultureInfo.InvariantCulture))),
                        new XElement(Ram + "SpecifiedLineTradeSettlement",
                            new XElement(Ram + "ApplicableTradeTax", new XElement(Ram + "TypeCode", "VAT"), new XElement(Ram + "CategoryCode", l["CATEGORIE_TVA"]), new XElement(Ram + "RateApplicablePercent", Amount(l["TAUX_TVA"]))),
                            new XElement(Ram + "SpecifiedTradeSettlementLineMonetarySummation", new XElement(Ram + "LineTotalAmount", Amount(l["MONTANT_HT"])))))),
                    new XElement(Ram + "ApplicableHeaderTradeAgreement", Party("SellerTradeParty", "_SOCIETE", "NO_SIRET_SOCIETE", "NO_TVA_SOCIETE"), Party("BuyerTradeParty", "", "NO_SIRET", "NO_TVA_INTRA")),
                    new XElement(Ram + "ApplicableHeaderTradeDelivery"),
                    new XElement(Ram + "ApplicableHeaderTradeSettlement", new XElement(Ram + "InvoiceCurrencyCode", devise),
                        tva.Rows.Cast<DataRow>().Select(t => new XElement(Ram + "ApplicableTradeTax", new XElement(Ram + "CalculatedAmount", Amount(t["MONTANT_TVA"])),
                            new XElement(Ram + "TypeCode", "VAT"), new XElement(Ram + "BasisAmount", Amount(t["BASE_HT"])), new XElement(Ram + "CategoryCode", t["CATEGORIE_TVA"]),
                            new XElement(Ram + "RateApplicablePercent", Amount(t["TAUX_TVA"])))),
                        e["DATE_ECHEANCE"] is DateTime ech ? new XElement(Ram + "SpecifiedTradePaymentTerms", new XElement(Ram + "DueDateDateTime",
                            new XElement(Udt + "DateTimeString", new XAttribute("format", "102"), $"{ech:yyyyMMdd}"))) : null,
                        new XElement(Ram + "SpecifiedTradeSettlementHeaderMonetarySummation",
                            new XElement(Ram + "LineTotalAmount", Amount(e["MONTANT_HT"])),
                            new XElement(Ram + "TaxBasisTotalAmount", Amount(e["MONTANT_HT"])),
                            new XElement(Ram + "TaxTotalAmount", new XAttribute("currencyID", devise), Amount(e["MONTANT_TVA"])),
                            new XElement(Ram + "GrandTotalAmount", Amount(e["MONTANT_TTC"])),
                            new XElement(Ram + "DuePayableAmount", Amount(e["MONTANT_TTC"])))))));
        }

        //---------------------------------------------------
        // Résumé d'une facture reçue (XML CII)
        public static string GetXmlInfo(string xml)
        {
            // Malformed XML throws here; callers get the exception, not an "ERR" string.
            XDocument doc = XDocument.Parse(xml);
            // Returns the first matching element anywhere in the document, or "" when absent.
            string V(XName n) => doc.Descendants(n).FirstOrDefault()?.Value ?? "";
            // The invoice number is taken under ExchangedDocument because ram:ID appears in many
            // other places. The date is the first DateTimeString in document order, which is the
            // issue date in XML laid out like GetXmlFactureX's.
            string info = $"Facture {doc.Descendants(Rsm + "ExchangedDocument").Elements(Ram + "ID").FirstOrDefault()?.Value} du {V(Udt + "DateTimeString")}\r\nVendeur : {doc.Descendants(Ram + "SellerTradeParty").Elements(Ram + "Name").FirstOrDefault()?.Value}"
                + $"\r\nAcheteur : {doc.Descendants(Ram + "BuyerTradeParty").Elements(Ram + "Name").FirstOrDefault()?.Value}\r\nTotal TTC : {V(Ram + "GrandTotalAmount")} {V(Ram + "InvoiceCurrencyCode")}";
            // The summary is both printed on the console and returned to the caller.
            General.ShowMsg(info, General.TypeMessage.Ok);
            return info;
        }

        //---------------------------------------------------
        // Dépôt des factures (id séparés par , ou ;) sur la plateforme
        public static async Task<string> UploadInvoices(string ids)
        {
            string result = "";
            // Ids may be separated by commas, semicolons or spaces and may be quoted, e.g. "'A1',
            // 'B2'" gives A1 and B2; a null string processes nothing and returns "".
            foreach (string id in (ids ?? "").Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim('\'')))
            {
                DataTable dt = Query("SELECT SOCIETE, PA_FICHIER FROM ET_GLOBAL WHERE ID = @ID", ("@ID", id));
                string r;
                // An invoice is only deposited when CreateFactureX has stored a PA_FICHIER that
                // still exists on disk.
                if (dt.Rows.Count == 0 || !File.Exists($"{dt.Rows[0]["PA_FICHIER"]}"))
                    r = "ERR:Pas de Factur-X pour " + id;
                else if (await GetToken($"{dt.Rows[0]["SOCIETE"]}") is not string token)
                    r = "ERR:Société non inscrite sur la plateforme";
                else
                {
                    using HttpResponseMessage resp = await Web.Api.PostFileAsync(SuperPdpOAuth.UriInvoices, token, $"{dt.Rows[0]["PA_FICHIER"]}");
                    string body = await resp.Content.ReadAsStringAsync();
                    // On success the platform's "id" becomes the result and is stored as PA_ID;
                    // otherwise the status code and body form the error.
                    r = resp.IsSuccessStatusCode ? $"{JsonNode.Parse(body)?["id"]}" : $"ERR:{(int)resp.StatusCode} {body}";
                }
                // Each id's outcome is written back to its own row, so one failing invoice doesn't
                // stop the following ones.
                if (r.StartsWith("ERR"))
                    Execute("UPDATE ET_GLOBAL SET PA_ERREUR = @E WHERE ID = @ID", ("@E", r), ("@ID", id));
                else
                    Execute("UPDATE ET_GLOBAL SET PA_ID = @P, PA_STATUT = 'Déposée', PA_DEPOT = GETDATE(), PA_ERREUR = NULL WHERE ID = @ID", ("@P", r), ("@ID", id));
                // The result has one line per id, in input order, with the trailing line break
                // trimmed at the end.
                result += r + "\r\n";
            }
            return result.TrimEnd();
        }

        //---------------------------------------------------
        // Statuts des factures déposées
        public static async Task<int> SynchronizeEvents()
        {
            int n = 0;
            // Events are applied in the order returned, so a later event for the same invoice
            // overwrites an earlier status. The count is the number of rows updated, not the
            // number of events; an event whose PA_ID matches no row of that company adds 0.
            foreach (var (societe, token) in await GetSocietiesTokens())
                foreach (JsonNode? ev in await GetData($"{UriBase}/invoice_events", token))
                    n += Execute("UPDATE ET_GLOBAL SET PA_STATUT = @S WHERE PA_ID = @P AND SOCIETE = @SOC", ("@S", $"{ev?["status_code"]}"), ("@P", $"{ev?["invoice_id"]}"), ("@SOC", societe));
            return n;
        }

        //---------------------------------------------------
        // Factures reçues : le XML est téléchargé dans le répertoire des factures, une pièce Facture Fournisseur le référence
        public static async Task<int> DownloadInvoices()
        {
            int n = 0;
            // Without the parameter, files go to a "Factures" folder under the current directory.
            string dir = General.Pold.GetParameter("Répertoire Factures", Path.GetFullPath("Factures"));
            foreach (var (societe, token) in await GetSocietiesTokens())
                foreach (JsonNode? inv in await GetData(SuperPdpOAuth.UriInvoices + "?direction=in", token))
                {
                    string paId = $"{inv?["id"]}";
                    // An invoice already stored under the same PA_ID and company is skipped, so
                    // repeated runs don't insert it twice.
                    if (Query("SELECT ID FROM ET_GLOBAL WHERE PA_ID = @P AND SOCIETE = @S", ("@P", paId), ("@S", societe)).Rows.Count > 0)
                        continue;
                    // The company prefix keeps identical platform ids from different companies in
                    // separate files.
                    string file = Path.Combine(dir, $"{societe}_{paId}.xml");
                    await Web.Api.DownloadFileAsync($"{SuperPdpOAuth.UriInvoices}/{paId}/download", file, token);
                    // A missing file after the download is taken as a failed download, and no row
                    // is inserted for it.
                    if (!File.Exists(file))
                        continue;
                    // The new row only references the XML file by path in the XML column; its
                    // content isn't read.
                    Execute("INSERT ET_GLOBAL (ID, TYPE, SOCIETE, REF_INTERNE, PA_ID, PA_STATUT, XML) VALUES (NEWID(), 'Facture Fournisseur', @S, @R, @P, 'Reçue', @X)",
                        ("@S", societe), ("@R", $"{inv?["number"]}"), ("@P", paId), ("@X", file));
                    n++;
                }
            return n;
        }

        //---------------------------------------------------
        // E-reporting : transactions de la période (B2C, Export, Payments) déposées pour la société
        public static async Task<string> UploadEReporting(string societe, string type, DateTime from, DateTime to)
        {
            if (await GetToken(societe) is not string token)
                return "ERR:Société non inscrite sur la plateforme";
            // B2C keeps buyers with no SIRET; Export keeps buyers whose country isn't FR, a null
            // country counting as FR; Payments and any other type add no filter.
            string filter = type switch { "B2C" => " AND ISNULL(A.NO_SIRET, '') = ''", "Export" => " AND ISNULL(A.PAYS, 'FR') <> 'FR'", _ => "" };
            // Both period bounds are inclusive in the WHERE clause.
            DataTable dt = Query("SELECT E.REF_INTERNE, E.DATE_PIECE, E.MONTANT_HT, E.MONTANT_TVA FROM Factur_X_Entete E INNER JOIN Facture_X_Ligne_Adresse_Fact A ON A.ID = E.ID "
                + "WHERE E.TYPE = 'Facture Client' AND E.SOCIETE = @S AND E.DATE_PIECE >= @D1 AND E.DATE_PIECE <= @D2" + filter, ("@S", societe), ("@D1", from), ("@D2", to));
            // Dates are sent as yyyy-MM-dd and amounts as JSON numbers, a null HT or VAT amount
            // being sent as 0.
            var body = new JsonObject
            {
                ["type"] = type,
                ["period_start"] = from.ToString("yyyy-MM-dd"),
                ["period_end"] = to.ToString("yyyy-MM-dd"),
                ["transactions"] = new JsonArray(dt.Rows.Cast<DataRow>().Select(r => (JsonNode)new JsonObject
                {
                    ["number"] = $"{r[0]}",
                    ["date"] = $"{r[1]:yyyy-MM-dd}",
                    ["amount"] = Convert.ToDecimal(General.Isnull(r[2], 0m)),
                    ["tax"] = Convert.ToDecimal(General.Isnull(r[3], 0m))
                }).ToArray())
            };
            using HttpResponseMessage resp = await Web.Api.PostJsonAsync($"{UriBase}/e_reportings", token, body.ToJsonString());
            string res = await resp.Content.ReadAsStringAsync();
            // The platform's report id is returned on success, otherwise "ERR:" with status and
            // body.
            return resp.IsSuccessStatusCode ? $"{JsonNode.Parse(res)?["id"]}" : $"ERR:{(int)resp.StatusCode} {res}";
        }

        // Etat des e-reportings déposés
        public static async Task<string> DownloadEReporting()
        {
            string r = "";
            // One line per e-reporting of each registered company, giving type, period and status.
            foreach (var (societe, token) in await GetSocietiesTokens())
                foreach (JsonNode? er in await GetData($"{UriBase}/e_reportings", token))
                    r += $"{societe} : {er?["type"]} {er?["period_start"]} - {er?["period_end"]} {er?["status"]}\r\n";
            // Shows "Aucun e-reporting" when no company returned any, but the returned string is
            // then empty.
            General.ShowMsg(r == "" ? "Aucun e-reporting" : r, General.TypeMessage.Ok);
            return r.TrimEnd();
        }

        //---------------------------------------------------
        // Annuaire : informations d'une entreprise ("DESIGNATION;ADRESSE;CP;VILLE"), entrées de la société
        public static async Task<string> GetSocietyInfos(string pa, string siren, bool withSubscription)
        {
            // Any failure, whether no token or an HTTP error, returns "" rather than an "ERR"
            // string.
            if (await GetToken(pa, withSubscription) is not string token)
                return "";
            using HttpResponseMessage resp = await Web.Api.GetAsync($"{UriBase}/companies/{Uri.EscapeDataString(siren)}", token);
            if (!resp.IsSuccessStatusCode)
                return "";
            JsonNode? c = JsonNode.Parse(await resp.Content.ReadAsStringAsync());
            // Result is "name;line1;postal_code;city"; absent fields leave empty segments, so an
            // empty response body gives ";;;".
            return $"{c?["name"]};{c?["address"]?["line1"]};{c?["address"]?["postal_code"]};{c?["address"]?["city"]}";
        }

        /// <summary>
        /// Registration succeeds exactly when a token can be obtained with the subscription flag
        /// set.
        /// </summary>
        public static async Task<bool> InscriptionSuperPdp(string tiers)
        {
            // Only the token's presence is checked; its value isn't kept.
            bool ok = await GetToken(tiers, true) != null;
            General.ShowMsg(ok ? "Société inscrite sur la plateforme" : "Inscription non réalisée", ok ? General.TypeMessage.Ok : General.TypeMessage.Error);
            return ok;
        }

        /// <summary>
        /// Returns the identifier passed in when the directory entry is created, else "ERR:" with
        /// status and body.
        /// </summary>
        public static async Task<string> CreateNewEntryInPPF(string tiers, string id)
        {
            if (await GetToken(tiers) is not string token)
                return "ERR:Société non inscrite sur la plateforme";
            using HttpResponseMessage resp = await Web.Api.PostJsonAsync($"{UriBase}/directory_entries", token, new JsonObject { ["identifier"] = id }.ToJsonString());
            string res = await resp.Content.ReadAsStringAsync();
            return resp.IsSuccessStatusCode ? id : $"ERR:{(int)resp.StatusCode} {res}";
        }

        /// <summary>
        /// Removes every directory entry listed for the company and returns how many deletions
        /// succeeded; 0 also when no token is obtained.
        /// </summary>
        public static async Task<int> DeleteEntryFromPPF(string tiers)
        {
            if (await GetToken(tiers) is not string token)
                return 0;
            int n = 0;
            // Each entry is deleted by its escaped identifier; a failed deletion is simply not
            // counted and the loop goes on.
            foreach (JsonNode? entry in await GetData($"{UriBase}/directory_entries", token))
            {
                using HttpRequestMessage req = new(HttpMethod.Delete, $"{UriBase}/directory_entries/{Uri.EscapeDataString($"{entry?["identifier"]}")}");
                // The request is built by hand so the bearer token can be set on a DELETE sent
                // through the shared client.
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using HttpResponseMessage resp = await Web.Api.Client.SendAsync(req);
                if (resp.IsSuccessStatusCode) n++;
            }
            return n;
        }

        //---------------------------------------------------
        private static async Task<string?> GetToken(string societe, bool withSubscription = false)
        {
            // A new helper is created and a token requested on every call, using the
            // PA_Client_Secret parameter or "" when unset.
            var token = await new SuperPdpOAuth().GetOAuthSuperPdpAsync(societe, General.Pold.GetParameter("PA_Client_Secret", ""), withSubscription);
            return token?.access_token;
        }

        private static async Task<List<(string, string)>> GetSocietiesTokens()
        {
            List<(string, string)> l = [];
            // Only companies that obtain a token are returned, so every platform loop skips
            // unregistered companies.
            foreach (DataRow dr in Query("SELECT TIERS FROM TIERS WHERE TYPE = 'Société'").Rows)
                if (await GetToken($"{dr[0]}") is string token)
                    l.Add(($"{dr[0]}", token));
            return l;
        }

        private static async Task<JsonArray> GetData(string url, string token)
        {
            using HttpResponseMessage resp = await Web.Api.GetAsync(url, token);
            string body = await resp.Content.ReadAsStringAsync();
            // HTTP errors are printed and yield an empty array, so the calling loops just do
            // nothing for that company.
            if (!resp.IsSuccessStatusCode)
            {
                General.ShowMsg($"ERR:{(int)resp.StatusCode} {body}", General.TypeMessage.Error);
                return [];
            }
            // The platform wraps lists in a "data" array; a body without it also yields an empty
            // array.
            return JsonNode.Parse(body)?["data"]?.AsArray() ?? [];
        }

        private static SqlCommand Command(SqlConnection cnx, string sql, (string Name, object Value)[] prms)
        {
            SqlCommand cmd = new(sql, cnx);
            // A null value is sent as DBNull; AddWithValue sets each parameter's SQL type from its
            // .NET value.
            foreach (var (n, v) in prms)
                cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
            return cmd;
        }

        private static DataTable Query(string sql, params (string Name, object Value)[] prms)
        {
            DataTable dt = new();
            using SqlConnection cnx = new(General.Pold.ConnectionString);
            using SqlDataAdapter da = new(Command(cnx, sql, prms));
            // Fill opens and closes the connection itself, so no explicit Open is needed here,
            // unlike Execute.
            da.Fill(dt);
            return dt;
        }

        private static int Execute(string sql, params (string Name, object Value)[] prms)
        {
            using SqlConnection cnx = new(General.Pold.ConnectionString);
            cnx.Open();
            using SqlCommand cmd = Command(cnx, sql, prms);
            // Returns the number of rows affected, which SynchronizeEvents adds up.
            return cmd.ExecuteNonQuery();
        }
    }
}
