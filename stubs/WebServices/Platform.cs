// Stand-in for the e-invoicing platform (Super PDP, api.superpdp.tech) that PolyReport.SuperPdpOAuth and EFacture call, under /pa.
// OAuth 2: /pa/oauth2/authorize (authorization code with PKCE S256, redirected to the redirect_uri with the state) and
// /pa/oauth2/token (authorization_code checked against the code_verifier, a refresh gives a new access_token
// and no refresh_token, the one sent staying valid, as many platforms do), for the clients given at start
// (--clients id:secret); each sign-in opens an account. With its bearer token, under /pa/v1.beta: validation_reports (the PDF
// checked for real: PDF/A-3 XMP and output intent, embedded factur-x.xml, CII invoice fields and EN 16931 totals), invoices
// (upload checked the same way; list ?direction=in; {id}/download gives the XML), invoice_events, e_reportings,
// companies/{siren} (the --companies register), directory_entries (POST, GET, DELETE {identifier}). An invoice goes "in" to
// the accounts whose directory holds its buyer's SIREN.
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace WebServices
{
    public static class Platform
    {
        private static readonly XNamespace Rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
        private static readonly XNamespace Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
        private static readonly XNamespace Udt = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";

        private sealed class Account { public readonly List<JsonObject> Entries = [], EReportings = []; }
        private sealed record Invoice(int Id, Account Sender, string Number, string BuyerSiren, string Xml, DateTime Created);
        private sealed record Failure(string Message, string Location);
        private sealed record Subreport(string Validator, int Checks, List<Failure> Failures);

        public static void Map(WebApplication app, Companies register, string? clients)
        {
            Dictionary<string, string> secrets = (clients ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(c => c.Split(':', 2)).ToDictionary(c => c[0], c => c.Length > 1 ? c[1] : "");
            // Codes, tokens, accounts, invoices and events are kept only in these in-memory
            // collections under one lock, so everything is lost when the process stops, unlike the
            // real platform's stored accounts and invoices.
            object gate = new();
            Dictionary<string, (string Client, string Redirect, string Challenge, DateTime Until)> codes = [];
            Dictionary<string, (Account Account, DateTime Until)> accessTokens = [];
            Dictionary<string, (Account Account, string Client)> refreshTokens = [];
            List<Account> accounts = [];
            List<Invoice> invoices = [];
            List<(Invoice Invoice, JsonObject Event)> events = [];

            IResult Error(int status, string error, string message) => Results.Json(new { error, message }, statusCode: status);
            Account? Auth(HttpRequest r)
            {
                string[] h = r.Headers.Authorization.ToString().Split(' ', 2);
                lock (gate)
                    return h.Length == 2 && h[0] == "Bearer" && accessTokens.TryGetValue(h[1].Trim(), out var t) && t.Until > DateTime.UtcNow ? t.Account : null;
            }
            IResult Unauthorized() => Results.Json(new { error = "invalid_token", message = "missing, unknown or expired bearer token" }, statusCode: 401);
            IResult Tokens(Account a, string client, bool refreshed = false)
            {
                string access = Random(32), refresh = Random(32);
                lock (gate)
                {
                    accessTokens[access] = (a, DateTime.UtcNow.AddHours(1));
                    if (!refreshed) refreshTokens[refresh] = (a, client);
                }
                if (refreshed)
                    return Results.Json(new { access_token = access, token_type = "Bearer", expires_in = 3600, scope = "invoices directory e_reporting" });
                return Results.Json(new { access_token = access, token_type = "Bearer", expires_in = 3600, refresh_token = refresh, scope = "invoices directory e_reporting" });
            }
            bool Receives(Account a, Invoice i) => a.Entries.Any(e => $"{e["siren"]}" == i.BuyerSiren);
            void AddEvent(Invoice i, string code, string text) =>
                events.Add((i, new JsonObject { ["id"] = events.Count + 1, ["invoice_id"] = i.Id, ["status_code"] = code, ["status_text"] = text, ["created_at"] = DateTime.UtcNow.ToString("o") }));

            // ---- OAuth 2
            app.MapGet("/pa/oauth2/authorize", (HttpRequest r) =>
            {
                string Q(string n) => r.Query[n].ToString();
                // Any absolute redirect_uri is accepted for a known client_id, whereas an OAuth 2
                // server checks it against the URIs registered for that client; only the token
                // step compares it, with the one sent here.
                if (!secrets.ContainsKey(Q("client_id")) || !Uri.TryCreate(Q("redirect_uri"), UriKind.Absolute, out Uri? redirect))
                    return Error(400, "invalid_request", "unknown client_id or invalid redirect_uri");
                string back = redirect + (redirect.Query == "" ? "?" : "&");
                if (Q("response_type") != "code")
                    return Results.Redirect($"{back}error=unsupported_response_type&state={Uri.EscapeDataString(Q("state"))}");
                if (Q("code_challenge_method") != "S256" || Q("code_challenge").Length < 43)
                    return Results.Redirect($"{back}error=invalid_request&error_description=PKCE+S256+required&state={Uri.EscapeDataString(Q("state"))}");
                // The code is issued straight away, with no sign-in or consent page, where a real
                // authorization endpoint first authenticates the user who grants access.
                string code = Random(24);
                lock (gate) codes[code] = (Q("client_id"), Q("redirect_uri"), Q("code_challenge"), DateTime.UtcNow.AddMinutes(5));
                return Results.Redirect($"{back}code={code}&state={Uri.EscapeDataString(Q("state"))}");
            });

            app.MapPost("/pa/oauth2/token", async (HttpRequest r) =>
            {
                if (!r.HasFormContentType)
                    return Error(400, "invalid_request", "form body expected");
                IFormCollection f = await r.ReadFormAsync();
                string client = f["client_id"].ToString();
                if (!secrets.TryGetValue(client, out string? secret) || secret != f["client_secret"])
                    return Error(401, "invalid_client", "unknown client or wrong secret");
                lock (gate)
                    switch (f["grant_type"].ToString())
                    {
                        case "authorization_code":
                            if (!codes.Remove(f["code"].ToString(), out var c) || c.Until < DateTime.UtcNow || c.Client != client || c.Redirect != f["redirect_uri"])
                                return Error(400, "invalid_grant", "unknown, used or expired code, or other client or redirect_uri");
                            if (Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(f["code_verifier"].ToString()))) != c.Challenge)
                                return Error(400, "invalid_grant", "code_verifier does not match the code_challenge");
                            // Each authorization_code exchange opens a new, empty account, so a
                            // second sign-in by the same client sees none of the first one's
                            // directory entries, invoices or events, unlike a real platform, whose
                            // tokens act for an existing company account.
                            accounts.Add(new Account());
                            return Tokens(accounts[^1], client);
                        case "refresh_token":
                            if (!refreshTokens.TryGetValue(f["refresh_token"].ToString(), out var t) || t.Client != client)
                                return Error(400, "invalid_grant", "unknown refresh_token");
                            return Tokens(t.Account, client, true);
                        default:
                            return Error(400, "unsupported_grant_type", "authorization_code or refresh_token");
                    }
            });

            // ---- Factur-X checks, invoices and their events
            app.MapPost("/pa/v1.beta/validation_reports", async (HttpRequest r) =>
            {
                if (Auth(r) == null) return Unauthorized();
                if (await UploadedFile(r) is not (string name, byte[] data)) return Error(400, "invalid_request", "multipart file expected");
                DateTime t0 = DateTime.UtcNow;
                // Check runs a regex-based subset of the PDF/A-3 and EN 16931 rules, not a full
                // PDF/A validator or the complete EN 16931 rule set, so a file that passes here
                // may still be refused by a real platform.
                var (_, level, reports) = Check(data);
                return Results.Json(new
                {
                    data = new[] { new {
                        file_name = name, file_size = data.Length, is_valid = reports.All(s => s.Failures.Count == 0),
                        duration = (int)(DateTime.UtcNow - t0).TotalMilliseconds, format = "factur-x", conformance_level = level,
                        subreports = reports.Select(s => new { validator = s.Validator, checks_count = s.Checks, messages = Array.Empty<object>(),
                            failures = s.Failures.Select(x => new { message = x.Message, raw = x.Message, location = x.Location }) })
                    } }
                });
            });

            app.MapPost("/pa/v1.beta/invoices", async (HttpRequest r) =>
            {
                if (Auth(r) is not Account a) return Unauthorized();
                if (await UploadedFile(r) is not (string, byte[] data)) return Error(400, "invalid_request", "multipart file expected");
                var (xml, _, reports) = Check(data);
                if (xml == null || reports.Any(s => s.Failures.Count > 0))
                    return Results.Json(new { error = "invalid_invoice", failures = reports.SelectMany(s => s.Failures).Select(x => x.Message) }, statusCode: 422);
                XElement doc = xml.Root!;
                lock (gate)
                {
                    Invoice i = new(invoices.Count + 1, a, Path(doc, "rsm:ExchangedDocument/ram:ID")?.Value ?? "",
                        Path(doc, "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeAgreement/ram:BuyerTradeParty/ram:SpecifiedLegalOrganization/ram:ID")?.Value ?? "",
                        xml.ToString(), DateTime.UtcNow);
                    invoices.Add(i);
                    // Only two statuses are ever recorded, 200 here and 203 on a receiver's first
                    // download; no later step such as acceptance, refusal or payment follows, as
                    // it does on the real platform.
                    AddEvent(i, "200", "Déposée");
                    return Results.Json(Summary(i, "out"), statusCode: 201);
                }
            });

            app.MapGet("/pa/v1.beta/invoices", (HttpRequest r) =>
            {
                if (Auth(r) is not Account a) return Unauthorized();
                if (r.Query["direction"].ToString() != "in") return Error(400, "invalid_request", "direction is in");
                lock (gate)
                    return Results.Json(new { data = invoices.Where(i => Receives(a, i)).Select(i => Summary(i, "in")).ToList() });
            });

            app.MapGet("/pa/v1.beta/invoices/{id:int}/download", (int id, HttpRequest r) =>
            {
                if (Auth(r) is not Account a) return Unauthorized();
                lock (gate)
                {
                    Invoice? i = invoices.FirstOrDefault(x => x.Id == id && (x.Sender == a || Receives(a, x)));
                    if (i == null) return Error(404, "not_found", $"no invoice {id} for this account");
                    if (i.Sender != a && !events.Any(e => e.Invoice == i && $"{e.Event["status_code"]}" == "203"))
                        AddEvent(i, "203", "Mise à disposition");
                    return Results.File(Encoding.UTF8.GetBytes(i.Xml), "application/xml", "factur-x.xml");
                }
            });

            app.MapGet("/pa/v1.beta/invoice_events", (HttpRequest r) =>
            {
                if (Auth(r) is not Account a) return Unauthorized();
                lock (gate)
                    return Results.Json(new { data = events.Where(e => e.Invoice.Sender == a || Receives(a, e.Invoice)).Select(e => e.Event.DeepClone()).ToList() });
            });

            // ---- E-reporting
            app.MapPost("/pa/v1.beta/e_reportings", async (HttpRequest r) =>
            {
                if (Auth(r) is not Account a) return Unauthorized();
                JsonNode? b;
                try { b = await JsonNode.ParseAsync(r.Body); }
                catch (Exception ex) { return Error(400, "invalid_json", ex.Message); }
                string type = $"{b?["type"]}";
                if (type is not ("B2C" or "Export" or "Payments"))
                    return Error(400, "invalid_request", "type is B2C, Export or Payments");
                if (!DateTime.TryParseExact($"{b?["period_start"]}", "yyyy-MM-dd", null, DateTimeStyles.None, out DateTime from)
                    || !DateTime.TryParseExact($"{b?["period_end"]}", "yyyy-MM-dd", null, DateTimeStyles.None, out DateTime to) || from > to)
                    return Error(400, "invalid_request", "period_start and period_end are yyyy-MM-dd dates, start before end");
                if (b?["transactions"] is not JsonArray tr)
                    return Error(400, "invalid_request", "transactions array expected");
                List<string> failures = [];
                decimal amount = 0, tax = 0;
                foreach (var (t, n) in tr.Select((t, n) => (t, n)))
                {
                    if ($"{t?["number"]}" == "") failures.Add($"transactions[{n}]: number missing");
                    if (!DateTime.TryParseExact($"{t?["date"]}", "yyyy-MM-dd", null, DateTimeStyles.None, out DateTime d) || d < from || d > to)
                        failures.Add($"transactions[{n}]: date missing or outside the period");
                    if (!decimal.TryParse($"{t?["amount"]}", NumberStyles.Number, CultureInfo.InvariantCulture, out decimal m)
                        || !decimal.TryParse($"{t?["tax"]}", NumberStyles.Number, CultureInfo.InvariantCulture, out decimal x))
                        failures.Add($"transactions[{n}]: amount and tax are numbers");
                    else (amount, tax) = (amount + m, tax + x);
                }
                if (failures.Count > 0)
                    return Results.Json(new { error = "invalid_e_reporting", failures }, statusCode: 422);
                lock (gate)
                {
                    JsonObject e = new()
                    {
                        ["id"] = a.EReportings.Count + 1, ["type"] = type, ["period_start"] = $"{from:yyyy-MM-dd}", ["period_end"] = $"{to:yyyy-MM-dd}",
                        ["transactions_count"] = tr.Count, ["total_amount"] = amount, ["total_tax"] = tax, ["status"] = "Déposé", ["created_at"] = DateTime.UtcNow.ToString("o")
                    };
                    a.EReportings.Add(e);
                    return Results.Json(e.DeepClone(), statusCode: 201);
                }
            });

            // ---- Directory
            app.MapGet("/pa/v1.beta/companies/{siren}", (string siren, HttpRequest r) =>
            {
                if (Auth(r) == null) return Unauthorized();
                if (!Regex.IsMatch(siren, @"^\d{9}$")) return Error(400, "invalid_request", "a SIREN has 9 digits");
                if (register.BySiren(siren) is not Company c) return Error(404, "not_found", $"no company {siren}");
                return Results.Json(new { siren = c.Siren, name = c.Name, vat_number = c.Vat, address = new { line1 = c.Street, postal_code = c.Zip, city = c.City, country_code = "FR" } });
            });

            app.MapPost("/pa/v1.beta/directory_entries", async (HttpRequest r) =>
            {
                if (Auth(r) is not Account a) return Unauthorized();
                JsonNode? b;
                try { b = await JsonNode.ParseAsync(r.Body); }
                catch (Exception ex) { return Error(400, "invalid_json", ex.Message); }
                string id = $"{b?["identifier"]}";
                if (!Regex.IsMatch(id, @"^\d{9}(_[A-Za-z0-9\-]+)?$"))
                    return Error(400, "invalid_request", "identifier is a SIREN, optionally followed by _suffix");
                // Any signed-in account may add an entry for any SIREN in the register, with no
                // check that it acts for that company, whereas a real directory ties each entry to
                // the company that owns it.
                if (register.BySiren(id[..9]) == null)
                    return Error(422, "unknown_siren", $"SIREN {id[..9]} is not in the register");
                lock (gate)
                {
                    if (accounts.Any(x => x.Entries.Any(e => $"{e["identifier"]}" == id)))
                        return Error(409, "conflict", $"{id} is already in the directory");
                    JsonObject e = new() { ["identifier"] = id, ["siren"] = id[..9], ["created_at"] = DateTime.UtcNow.ToString("o") };
                    a.Entries.Add(e);
                    return Results.Json(e.DeepClone(), statusCode: 201);
                }
            });

            foreach (var (path, list) in new (string, Func<Account, List<JsonObject>>)[] { ("e_reportings", a => a.EReportings), ("directory_entries", a => a.Entries) })
                app.MapGet("/pa/v1.beta/" + path, (HttpRequest r) =>
                {
                    if (Auth(r) is not Account a) return Unauthorized();
                    lock (gate) return Results.Json(new { data = list(a).Select(e => e.DeepClone()).ToList() });
                });

            app.MapDelete("/pa/v1.beta/directory_entries/{identifier}", (string identifier, HttpRequest r) =>
            {
                if (Auth(r) is not Account a) return Unauthorized();
                lock (gate)
                    return a.Entries.RemoveAll(e => $"{e["identifier"]}" == identifier) > 0 ? Results.NoContent() : Error(404, "not_found", $"no entry {identifier}");
            });
        }

        private static string Random(int n) => Base64Url(RandomNumberGenerator.GetBytes(n));
        private static string Base64Url(byte[] b) => Convert.ToBase64String(b).Replace('+', '-').Replace('/', '_').TrimEnd('=');

        private static async Task<(string, byte[])?> UploadedFile(HttpRequest r)
        {
            if (!r.HasFormContentType) return null;
            IFormFile? f = (await r.ReadFormAsync()).Files.FirstOrDefault();
            if (f == null) return null;
            using MemoryStream ms = new();
            await f.CopyToAsync(ms);
            return (f.FileName, ms.ToArray());
        }

        private static object Summary(Invoice i, string direction) =>
            new { id = i.Id, number = i.Number, direction, buyer_siren = i.BuyerSiren, created_at = i.Created.ToString("o") };

        private static XElement? Path(XElement? e, string path) =>
            path.Split('/').Aggregate(e, (x, n) => x?.Element((n[..4] == "rsm:" ? Rsm : n[..4] == "udt:" ? Udt : Ram) + n[4..]));

        //---------------------------------------------------
        // The PDF: its objects (the last definition of a number wins, as with incremental updates), streams inflated
        private static Dictionary<int, (string Dict, byte[] Data)> Objects(byte[] pdf)
        {
            string s = Encoding.Latin1.GetString(pdf);
            Dictionary<int, (string, byte[])> objs = [];
            // Objects are found by scanning the text for "n g obj" headers rather than through the
            // cross-reference table from the trailer, so objects packed inside compressed object
            // streams (/ObjStm), which PDF readers resolve through cross-reference streams, are
            // never seen.
            Regex head = new(@"(\d+)\s+\d+\s+obj\b");
            int pos = 0;
            while (head.Match(s, pos) is { Success: true } m)
            {
                int num = int.Parse(m.Groups[1].Value), body = m.Index + m.Length;
                int end = s.IndexOf("endobj", body, StringComparison.Ordinal), st = s.IndexOf("stream", body, StringComparison.Ordinal);
                if (end < 0) break;
                if (st < 0 || st > end)
                {
                    objs[num] = (s[body..end], []);
                    pos = end;
                    continue;
                }
                int data = st + 6 + (s[st + 6] == '\r' ? 2 : 1);
                Match len = Regex.Match(s[body..st], @"/Length\s+(\d+)(?!\s+\d+\s+R)");
                int n = Math.Clamp(len.Success ? int.Parse(len.Groups[1].Value) : s.IndexOf("endstream", data, StringComparison.Ordinal) - data, 0, pdf.Length - data);
                byte[] bytes = pdf[data..(data + n)];
                // Only a leading FlateDecode is undone, and without any /DecodeParms predictor;
                // streams with other filters, or that fail to inflate, keep their raw bytes,
                // whereas a PDF reader applies every filter in the chain.
                if (Regex.IsMatch(s[body..st], @"/Filter\s*\[?\s*/FlateDecode"))
                    try
                    {
                        using ZLibStream z = new(new MemoryStream(bytes), CompressionMode.Decompress);
                        using MemoryStream o = new();
                        z.CopyTo(o);
                        bytes = o.ToArray();
                    }
                    catch (InvalidDataException) { }
                objs[num] = (s[body..st], bytes);
                pos = Math.Max(data + n, s.IndexOf("endobj", data + n, StringComparison.Ordinal));
            }
            return objs;
        }

        // A PDF string: (literal) with its escapes or <hex>, UTF-16BE when it starts with a byte order mark
        private static string PdfString(string t)
        {
            byte[] b = t.StartsWith('<')
                ? Convert.FromHexString(Regex.Replace(t[1..^1], @"\s", ""))
                : Encoding.Latin1.GetBytes(Regex.Replace(t[1..^1], @"\\([0-7]{1,3}|.)", m => m.Groups[1].Value switch
                {
                    "n" => "\n", "r" => "\r", "t" => "\t", "b" => "\b", "f" => "\f",
                    var o when char.IsDigit(o[0]) => ((char)Convert.ToInt32(o, 8)).ToString(),
                    var c => c
                }));
            // Strings without a UTF-16BE mark are read as Latin-1, while PDF text strings use
            // PDFDocEncoding, which differs from it in some code points, and a backslash before a
            // line end stays in the text instead of being dropped as a line continuation.
            return b is [0xFE, 0xFF, ..] ? Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2) : Encoding.Latin1.GetString(b);
        }

        //---------------------------------------------------
        // Checks a Factur-X: the PDF/A-3 file with its embedded factur-x.xml, then the CII invoice (EN 16931 rules on the
        // fields and totals). Returns the invoice XML (null when not found), the conformance level and each validator's failures.
        private static (XDocument?, string, List<Subreport>) Check(byte[] pdf)
        {
            List<Subreport> reports = [];
            List<Failure> f = [];
            int checks = 0;
            void Rule(bool ok, string message, string location) { checks++; if (!ok) f.Add(new Failure(message, location)); }
            Subreport Close(string validator) { Subreport r = new(validator, checks, f); (f, checks) = ([], 0); return r; }

            // PDF/A-3 container
            Rule(pdf.AsSpan().StartsWith("%PDF-"u8), "[PDF] the file is not a PDF (no %PDF- header)", "/");
            var objs = Objects(pdf);
            // The catalog is taken as the last object whose dictionary says /Type /Catalog, not
            // the one the trailer's /Root names, as a PDF reader does.
            string catalog = objs.Values.LastOrDefault(o => Regex.IsMatch(o.Dict, @"/Type\s*/Catalog")).Dict ?? "";
            Rule(catalog != "", "[PDF] no document catalog", "/");
            XDocument? xmp = null;
            if (Regex.Match(catalog, @"/Metadata\s+(\d+)\s+\d+\s+R") is { Success: true } mm && objs.TryGetValue(int.Parse(mm.Groups[1].Value), out var mo))
                try { xmp = XDocument.Parse(Encoding.UTF8.GetString(mo.Data).Trim('\0', '\uFEFF', ' ', '\r', '\n')); } catch { }
            string Xmp(XNamespace ns, string name) =>
                xmp?.Descendants(ns + name).FirstOrDefault()?.Value ?? xmp?.Descendants().Attributes(ns + name).FirstOrDefault()?.Value ?? "";
            XNamespace pdfaid = "http://www.aiim.org/pdfa/ns/id/", fx = "urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#";
            Rule(Xmp(pdfaid, "part") == "3", "[PDF/A-3 6.6.4] the XMP metadata does not declare PDF/A part 3 (pdfaid:part)", "/Catalog/Metadata");
            Rule(Xmp(pdfaid, "conformance") is "A" or "B" or "U", "[PDF/A-3 6.6.4] pdfaid:conformance is not A, B or U", "/Catalog/Metadata");
            // The output intent counts if any object carries /S /GTS_PDFA1 and a
            // /DestOutputProfile key, whether or not the catalog's /OutputIntents refers to it and
            // whether the profile is a valid ICC stream, which PDF/A requires.
            Rule(objs.Values.Any(o => Regex.IsMatch(o.Dict, @"/S\s*/GTS_PDFA1") && o.Dict.Contains("/DestOutputProfile")),
                "[PDF/A-3 6.2.3] no PDF/A output intent with an ICC profile", "/Catalog/OutputIntents");
            var spec = objs.FirstOrDefault(o => Regex.IsMatch(o.Value.Dict, @"/Type\s*/Filespec")
                && Regex.Matches(o.Value.Dict, @"/UF?\s*(\((?:\\.|[^\\)])*\)|<[0-9A-Fa-f\s]*>)").Any(s => PdfString(s.Groups[1].Value) == "factur-x.xml"));
            Rule(spec.Value.Dict != null, "[FACTUR-X] no embedded file named factur-x.xml", "/Catalog/Names/EmbeddedFiles");
            byte[]? xmlData = null;
            if (spec.Value.Dict != null)
            {
                // The /AF array must be written inline in the catalog and name the file
                // specification with generation 0; an /AF given as an indirect reference, which
                // PDF allows, fails this rule.
                Rule(Regex.IsMatch(spec.Value.Dict, @"/AFRelationship\s*/(Data|Source|Alternative)")
                    && Regex.Match(catalog, @"/AF\s*\[([^\]]*)\]").Groups[1].Value.Contains($"{spec.Key} 0 R"),
                    "[PDF/A-3 6.8] factur-x.xml is not an associated file of the document (/AF, /AFRelationship)", "/Catalog/AF");
                if (Regex.Match(spec.Value.Dict, @"/EF\s*<<[^>]*?/U?F\s+(\d+)\s+\d+\s+R") is { Success: true } ef && objs.TryGetValue(int.Parse(ef.Groups[1].Value), out var eo))
                    xmlData = eo.Data;
                Rule(xmlData != null, "[FACTUR-X] factur-x.xml has no embedded file stream", "/Filespec/EF");
                if (Xmp(fx, "DocumentFileName") != "")
                    Rule(Xmp(fx, "DocumentFileName") == "factur-x.xml", "[FACTUR-X] the XMP fx:DocumentFileName is not factur-x.xml", "/Catalog/Metadata");
            }
            reports.Add(Close("Factur-X PDF/A-3"));

            // The CII invoice
            XDocument? xml = null;
            try { if (xmlData != null) xml = XDocument.Parse(Encoding.UTF8.GetString(xmlData).TrimStart('\uFEFF')); }
            catch (Exception ex) { Rule(false, "[XML] factur-x.xml is not well-formed: " + ex.Message, "factur-x.xml"); }
            XElement? root = xml?.Root;
            Rule(root?.Name == Rsm + "CrossIndustryInvoice", "[CII] factur-x.xml is not a rsm:CrossIndustryInvoice", "/");
            if (root?.Name != Rsm + "CrossIndustryInvoice")
            {
                reports.Add(Close("EN 16931 (CII)"));
                return (null, "", reports);
            }
            const string T = "rsm:SupplyChainTradeTransaction/", Ag = T + "ram:ApplicableHeaderTradeAgreement/", St = T + "ram:ApplicableHeaderTradeSettlement/",
                Sum = St + "ram:SpecifiedTradeSettlementHeaderMonetarySummation/";
            string V(XElement? e, string path) => Path(e, path)?.Value.Trim() ?? "";
            decimal? D(XElement? e, string path) => decimal.TryParse(V(e, path), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal d) ? d : null;
            void Required(string rule, string path, string what) => Rule(V(root, path) != "", $"[{rule}] {what} is missing", path);
            string level = V(root, "rsm:ExchangedDocumentContext/ram:GuidelineSpecifiedDocumentContextParameter/ram:ID");
            Required("BR-01", "rsm:ExchangedDocumentContext/ram:GuidelineSpecifiedDocumentContextParameter/ram:ID", "the specification identifier (BT-24)");
            Required("BR-02", "rsm:ExchangedDocument/ram:ID", "the invoice number (BT-1)");
            Rule(Path(root, "rsm:ExchangedDocument/ram:IssueDateTime/udt:DateTimeString") is { } dt && (string?)dt.Attribute("format") == "102"
                && DateTime.TryParseExact(dt.Value, "yyyyMMdd", null, DateTimeStyles.None, out _), "[BR-03] the issue date (BT-2) is missing or not a format 102 date",
                "rsm:ExchangedDocument/ram:IssueDateTime");
            Rule(V(root, "rsm:ExchangedDocument/ram:TypeCode") is "380" or "381" or "383" or "384" or "386" or "389" or "751",
                "[BR-04] the invoice type code (BT-3) is not an UNTDID 1001 invoice code", "rsm:ExchangedDocument/ram:TypeCode");
            string currency = V(root, St + "ram:InvoiceCurrencyCode");
            Rule(Regex.IsMatch(currency, "^[A-Z]{3}$"), "[BR-05] the invoice currency code (BT-5) is missing or not ISO 4217", St + "ram:InvoiceCurrencyCode");
            Required("BR-06", Ag + "ram:SellerTradeParty/ram:Name", "the seller name (BT-27)");
            Required("BR-07", Ag + "ram:BuyerTradeParty/ram:Name", "the buyer name (BT-44)");
            Rule(Regex.IsMatch(V(root, Ag + "ram:SellerTradeParty/ram:PostalTradeAddress/ram:CountryID"), "^[A-Z]{2}$"),
                "[BR-09] the seller country code (BT-40) is missing or not ISO 3166", Ag + "ram:SellerTradeParty/ram:PostalTradeAddress");
            Rule(Regex.IsMatch(V(root, Ag + "ram:BuyerTradeParty/ram:PostalTradeAddress/ram:CountryID"), "^[A-Z]{2}$"),
                "[BR-11] the buyer country code (BT-55) is missing or not ISO 3166", Ag + "ram:BuyerTradeParty/ram:PostalTradeAddress");
            foreach (string party in new[] { "Seller", "Buyer" })
                foreach (XElement vat in Path(root, Ag + $"ram:{party}TradeParty")?.Elements(Ram + "SpecifiedTaxRegistration").Elements(Ram + "ID").Where(i => (string?)i.Attribute("schemeID") == "VA") ?? [])
                    Rule(Regex.IsMatch(vat.Value.Trim(), "^[A-Z]{2}[0-9A-Za-z+*.]{2,13}$"), $"[BR-CO-09] the {party.ToLower()} VAT identifier '{vat.Value}' has no ISO 3166 country prefix", Ag + $"ram:{party}TradeParty/ram:SpecifiedTaxRegistration");
            decimal? lineTotal = D(root, Sum + "ram:LineTotalAmount"), basis = D(root, Sum + "ram:TaxBasisTotalAmount"), grand = D(root, Sum + "ram:GrandTotalAmount"),
                due = D(root, Sum + "ram:DuePayableAmount");
            XElement? taxTotalElt = Path(root, Sum + "ram:TaxTotalAmount");
            decimal taxTotal = decimal.TryParse(taxTotalElt?.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal tt) ? tt : 0;
            Rule(lineTotal != null, "[BR-12] the sum of invoice line net amounts (BT-106) is missing", Sum + "ram:LineTotalAmount");
            Rule(basis != null, "[BR-13] the invoice total without VAT (BT-109) is missing", Sum + "ram:TaxBasisTotalAmount");
            Rule(grand != null, "[BR-14] the invoice total with VAT (BT-112) is missing", Sum + "ram:GrandTotalAmount");
            Rule(due != null, "[BR-15] the amount due for payment (BT-115) is missing", Sum + "ram:DuePayableAmount");
            Rule(taxTotalElt == null || (string?)taxTotalElt.Attribute("currencyID") == currency, "[CII] the invoice total VAT amount (BT-110) is not in the invoice currency", Sum + "ram:TaxTotalAmount");

            List<XElement> lines = Path(root, "rsm:SupplyChainTradeTransaction")?.Elements(Ram + "IncludedSupplyChainTradeLineItem").ToList() ?? [];
            Rule(lines.Count > 0, "[BR-16] the invoice has no line (BG-25)", T + "ram:IncludedSupplyChainTradeLineItem");
            List<(string Cat, decimal Rate, decimal Amount)> lineTaxes = [];
            foreach (var (l, n) in lines.Select((l, n) => (l, n + 1)))
            {
                string at = $"{T}ram:IncludedSupplyChainTradeLineItem[{n}]";
                Rule(V(l, "ram:AssociatedDocumentLineDocument/ram:LineID") != "", $"[BR-21] line {n}: the line identifier (BT-126) is missing", at);
                Rule(D(l, "ram:SpecifiedLineTradeDelivery/ram:BilledQuantity") != null, $"[BR-22] line {n}: the invoiced quantity (BT-129) is missing", at);
                Rule(D(l, "ram:SpecifiedLineTradeSettlement/ram:SpecifiedTradeSettlementLineMonetarySummation/ram:LineTotalAmount") != null, $"[BR-24] line {n}: the line net amount (BT-131) is missing", at);
                Rule(V(l, "ram:SpecifiedTradeProduct/ram:Name") != "", $"[BR-25] line {n}: the item name (BT-153) is missing", at);
                Rule(D(l, "ram:SpecifiedLineTradeAgreement/ram:NetPriceProductTradePrice/ram:ChargeAmount") >= 0, $"[BR-26/27] line {n}: the item net price (BT-146) is missing or negative", at);
                string cat = V(l, "ram:SpecifiedLineTradeSettlement/ram:ApplicableTradeTax/ram:CategoryCode");
                Rule(cat is "S" or "Z" or "E" or "AE" or "K" or "G" or "O" or "L" or "M", $"[BR-CO-04] line {n}: the VAT category code (BT-151) is missing or not UNCL 5305", at);
                lineTaxes.Add((cat, D(l, "ram:SpecifiedLineTradeSettlement/ram:ApplicableTradeTax/ram:RateApplicablePercent") ?? 0,
                    D(l, "ram:SpecifiedLineTradeSettlement/ram:SpecifiedTradeSettlementLineMonetarySummation/ram:LineTotalAmount") ?? 0));
            }
            decimal allowances = D(root, Sum + "ram:AllowanceTotalAmount") ?? 0, charges = D(root, Sum + "ram:ChargeTotalAmount") ?? 0, prepaid = D(root, Sum + "ram:TotalPrepaidAmount") ?? 0;
            Rule(lineTotal == lineTaxes.Sum(x => x.Amount), $"[BR-CO-10] the sum of line net amounts (BT-106 = {lineTotal}) is not the sum of the lines ({lineTaxes.Sum(x => x.Amount)})", Sum + "ram:LineTotalAmount");
            Rule(basis == lineTotal - allowances + charges, $"[BR-CO-13] the total without VAT (BT-109 = {basis}) is not BT-106 - allowances + charges", Sum + "ram:TaxBasisTotalAmount");
            Rule(grand == basis + taxTotal, $"[BR-CO-15] the total with VAT (BT-112 = {grand}) is not BT-109 + BT-110 ({basis} + {taxTotal})", Sum + "ram:GrandTotalAmount");
            Rule(due == grand - prepaid, $"[BR-CO-16] the amount due (BT-115 = {due}) is not BT-112 - BT-113", Sum + "ram:DuePayableAmount");
            List<XElement> breakdown = Path(root, "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement")?.Elements(Ram + "ApplicableTradeTax").ToList() ?? [];
            Rule(breakdown.Count > 0, "[BR-CO-18] the invoice has no VAT breakdown (BG-23)", St + "ram:ApplicableTradeTax");
            Rule(taxTotal == breakdown.Sum(b => D(b, "ram:CalculatedAmount") ?? 0), $"[BR-CO-14] the total VAT amount (BT-110 = {taxTotal}) is not the sum of the VAT category tax amounts", Sum + "ram:TaxTotalAmount");
            foreach (XElement b in breakdown)
            {
                string cat = V(b, "ram:CategoryCode");
                decimal rate = D(b, "ram:RateApplicablePercent") ?? 0, bBasis = D(b, "ram:BasisAmount") ?? -1, bTax = D(b, "ram:CalculatedAmount") ?? -1;
                decimal lineSum = lineTaxes.Where(x => x.Cat == cat && x.Rate == rate).Sum(x => x.Amount);
                // The taxable amount per category is compared with the sum of its lines alone,
                // whereas the EN 16931 rule also adds that category's document-level charges and
                // subtracts its allowances, so an invoice with such allowances or charges fails
                // here.
                Rule(bBasis == lineSum, $"[BR-{cat}-08] VAT breakdown {cat} {rate}%: the taxable amount (BT-116 = {bBasis}) is not the sum of its lines ({lineSum})", St + "ram:ApplicableTradeTax");
                Rule(bTax == Math.Round(bBasis * rate / 100, 2, MidpointRounding.AwayFromZero), $"[BR-{cat}-09] VAT breakdown {cat} {rate}%: the tax amount (BT-117 = {bTax}) is not BT-116 x rate", St + "ram:ApplicableTradeTax");
            }
            foreach (var (cat, rate) in lineTaxes.Select(x => (x.Cat, x.Rate)).Distinct())
                Rule(breakdown.Any(b => V(b, "ram:CategoryCode") == cat && D(b, "ram:RateApplicablePercent") == rate), $"[BR-{cat}-01] no VAT breakdown for the lines of category {cat} at {rate}%", St + "ram:ApplicableTradeTax");
            // Only the seller VAT identifier (BT-31) is accepted, whereas the EN 16931 rule is
            // also met by the seller tax registration identifier (BT-32) or the seller tax
            // representative VAT identifier (BT-63).
            if (lineTaxes.Any(x => x.Cat == "S"))
                Rule(Path(root, Ag + "ram:SellerTradeParty")?.Elements(Ram + "SpecifiedTaxRegistration").Elements(Ram + "ID").Any(i => (string?)i.Attribute("schemeID") == "VA" && i.Value.Trim() != "") == true,
                    "[BR-S-02] an invoice with standard rated lines needs the seller VAT identifier (BT-31)", Ag + "ram:SellerTradeParty");
            Rule(!(due > 0) || V(root, St + "ram:SpecifiedTradePaymentTerms/ram:DueDateDateTime/udt:DateTimeString") != "" || V(root, St + "ram:SpecifiedTradePaymentTerms/ram:Description") != "",
                "[BR-CO-25] a positive amount due needs a payment due date (BT-9) or payment terms (BT-20)", St + "ram:SpecifiedTradePaymentTerms");
            reports.Add(Close("EN 16931 (CII)"));
            return (xml, level, reports);
        }
    }
}
