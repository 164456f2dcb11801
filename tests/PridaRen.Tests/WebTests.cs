/*
 * Checks company lookups, the AI query, API mode, the reference-data download and the HTTP helpers
 * against a local web server launched by the Services fixture, plus a database from the "db"
 * collection fixture. InitializeAsync writes the files the server reads, starts it, then points
 * the static service URLs of CompanyInfoProvider, MistralService and ConfigApplication at it, so
 * tests reach the server through those statics. The statics are shared by every test, so a test
 * that changes one restores it in finally. Classes paired across namespaces, such as Web.Http and
 * Http, are held to the same expected answers.
 */
using System.Data;
using Microsoft.AspNetCore.Builder;
using PridaRen.Appli;
using Xunit;
using Provider = PridaRen.Appli.CompanyInfoProvider;

namespace PridaRen.Tests;

// Jobs that call web services (J9 reference data, J12 online checks, J24 API mode, J26 AI prompt, J23 HTTP and REST),
// on the web stand-in (stubs/WebServices) started here on 127.0.0.1, and the SQL Server stand-in of the "db" collection.
[Collection("db")]
public class WebTests : IClassFixture<WebTests.Services>
{
    /// <summary>
    /// xUnit builds one instance for the class; InitializeAsync runs before the first test and
    /// DisposeAsync after the last.
    /// </summary>
    public sealed class Services : IAsyncLifetime
    {
        /// <summary>
        /// Dir takes a new Guid so runs never share files; Url stays empty until the server has
        /// started.
        /// </summary>
        public string Url = "", Dir = Path.Combine(Path.GetTempPath(), $"PridaRen.Web.{Guid.NewGuid():N}");
        private WebApplication web = null!;

        public async Task InitializeAsync()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "dl", "LANDEVIK"));
            Directory.CreateDirectory(Path.Combine(Dir, "dl", "Sequoia_Datas"));
            // The only two companies the server knows; any other VAT number gets no match.
            File.WriteAllText(Path.Combine(Dir, "companies.json"), """
                [{"vat":"FR40303265045","name":"SOCIETE ESSAI","street":"12 RUE DES LILAS","zip":"75011","city":"PARIS"},
                 {"vat":"DE123456789","name":"Muster GmbH","street":"Hauptstr. 1","zip":"10115","city":"Berlin"}]
                """);
            // 100,000 bytes cycling through 0–255, so a download can be compared byte for byte.
            File.WriteAllBytes(Path.Combine(Dir, "dl", "LANDEVIK", "LANDEVIKApi.zip"), Enumerable.Range(0, 100_000).Select(i => (byte)i).ToArray());
            DataSet ds = new("NewDataSet");
            DataTable liste = ds.Tables.Add("SYS_LISTE");
            liste.Columns.Add("SYS_LISTE");
            liste.Columns.Add("VALEUR");
            liste.Rows.Add("PAYS", "France;Allemagne");
            liste.Rows.Add("UNITE", "kg;m");
            // The file name carries General.Version with dots turned into underscores, and each
            // value holds two entries joined by a semicolon.
            ds.WriteXml(Path.Combine(Dir, "dl", "Sequoia_Datas", $"UpdateDataForSequoia_{General.Version.Replace(".", "_")}.xml"), XmlWriteMode.WriteSchema);
            // "cli:sec" is the client id and secret pair used later to obtain a token.
            web = await WebServices.StandIn.StartAsync("--companies", Path.Combine(Dir, "companies.json"), "--downloads", Path.Combine(Dir, "dl"), "--clients", "cli:sec");
            // The first bound address becomes the base of every URL set below.
            Url = web.Urls.First();
            Provider.ViesUrl = Url + "/vies";
            Provider.SireneUrl = PridaRen.CompanyInfoProvider.SireneUrl = Url + "/sirene";
            IA.MistralService.BaseUrl = Url + "/mistral/v1/";
            ConfigApplication.DownloadUrl = Url + "/files";
        }

        public async Task DisposeAsync()
        {
            await web.StopAsync();
            // Deletion errors are ignored so that a leftover file cannot fail teardown.
            try { Directory.Delete(Dir, true); } catch { }
        }
    }

    private readonly Services s;
    private readonly DbFixture db;
    /// <summary>
    /// xUnit supplies both the class fixture and the "db" collection fixture.
    /// </summary>
    public WebTests(Services services, DbFixture dbFixture) => (s, db) = (services, dbFixture);

    // A new database holding SYS_LISTE (PAYS, UNITE), its connection string for API mode
    private string Database()
    {
        PolyData pold = db.Connect();
        // Each row holds a single value, which the download test expects to be replaced by two.
        pold.ExecuteQuery("CREATE TABLE SYS_LISTE (SYS_LISTE NVARCHAR(50) PRIMARY KEY, VALEUR NVARCHAR(500)) INSERT SYS_LISTE VALUES ('PAYS', 'France'), ('UNITE', 'kg')");
        return pold.ConnectionString;
    }

    [Fact]
    public async Task Vies_knows_the_registered_number_only()
    {
        // Spaces inside the number are accepted.
        Assert.Equal("SOCIETE ESSAI", (await Provider.ValidateVATWithVIES("FR 40 303 265 045"))?.Name);
        Assert.Equal("Muster GmbH", (await Provider.ValidateVATWithVIES_SOAP("DE123456789"))?.Name);
        Assert.Null(await Provider.ValidateVATWithVIES("DE999999999"));
        Assert.Null(await Provider.ValidateVATWithVIES_SOAP("DE999999999"));
        // 303265045 is the SIREN inside FR40303265045: the French key is (12 + 3 × (303265045 mod
        // 97)) mod 97 = (12 + 3 × 74) mod 97 = 40.
        var full = await Provider.GetFullCompanyInfoFromSiren("303265045");
        Assert.True(full!.IsVATValidated);
        Assert.Equal("FR40303265045", full.VATNumber);
        // 732829320 gives key 44 by the same formula, but the server has no company for
        // FR44732829320, so the result is not validated.
        Assert.False((await Provider.GetFullCompanyInfoFromSiren("732829320"))!.IsVATValidated);
        // Lower-case input comes back upper case, with FR as the country.
        var (syntax, exists, country, normalized) = await ConfigApplication.ValidateVatNumberAsync("fr40303265045", true);
        Assert.Equal((true, true, "FR", "FR40303265045"), (syntax, exists, country, normalized));
        // The existence item is false for a number the service answers about; null is kept for no
        // answer, as the next test shows.
        Assert.Equal(false, (await App.ValidateVatNumberAsync("DE999999999", true)).Item2);
    }

    [Fact]
    public async Task Sirene_fills_the_tiers_from_its_vat_number()
    {
        DataTable t = new() { Columns = { "NO_TVA_INTRACOMMUNAUTAIRE", "NO_SIREN", "DESIGNATION", "ADRESSE", "CP", "VILLE" } };
        DataRow dr = t.Rows.Add();
        // The returned number loses its space, and the row is filled in the column order declared
        // above.
        Assert.Equal("FR40303265045", ConfigApplication.CompleteCompanyInfoFromVat(dr, "FR 40303265045"));
        Assert.Equal("FR40303265045|303265045|SOCIETE ESSAI|12 RUE DES LILAS|75011|PARIS", string.Join("|", dr.ItemArray));
        Assert.Equal("SOCIETE ESSAI — 12 RUE DES LILAS 75011 PARIS", await PridaRen.CompanyInfoProvider.GetCompanyNameAndAddressFromVatAsync("FR40303265045"));
        Assert.Null(await PridaRen.CompanyInfoProvider.GetCompanyNameAndAddressFromVatAsync("FR44732829320"));
        Assert.Null(await Provider.GetCompanyNameAndAddressFromVatAsync("FR44732829320"));
    }

    [Fact]
    public async Task Company_checks_on_a_dead_or_failing_service_give_no_answer()
    {
        // These URLs are statics shared with the other tests, so they are saved here and put back
        // in finally.
        string vies = Provider.ViesUrl, sirene = Provider.SireneUrl;
        try
        {
            // One address that refuses the connection and one path the running server does not
            // serve.
            foreach (string url in new[] { "http://127.0.0.1:9", s.Url + "/absent" })
            {
                Provider.ViesUrl = Provider.SireneUrl = url;
                Assert.Null(await Provider.ValidateVATWithVIES("FR40303265045"));
                Assert.Null(await Provider.ValidateVATWithVIES_SOAP("FR40303265045"));
                Assert.Null(await Provider.GetFullCompanyInfoFromSiren("303265045"));
                Assert.Null(await Provider.GetCompanyNameAndAddressFromVatAsync("FR40303265045"));
                var (syntax, remote, _, _) = await ConfigApplication.ValidateVatNumberAsync("FR40303265045", true);
                // Syntax still passes while the remote check is null rather than false, so an
                // unreachable service is told apart from an unknown number.
                Assert.True(syntax && remote == null);
            }
        }
        finally { Provider.ViesUrl = vies; Provider.SireneUrl = sirene; }
    }

    [Fact]
    public async Task Mistral_answers_the_prompt_and_refuses_a_missing_key()
    {
        Assert.Equal("Réponse (2 mot(s)) : BONJOUR ÉQUIPE", await new IA.MistralService(new HttpClient(), "cle").Query("Bonjour équipe"));
        // With an empty key the call ends in a JsonException instead of an answer.
        await Assert.ThrowsAnyAsync<System.Text.Json.JsonException>(() => new IA.MistralService(new HttpClient(), "").Query("x"));
    }

    [Fact]
    public async Task Api_mode_runs_the_sql_on_the_server()
    {
        string cs = Database();
        // The connection string goes in encrypted with General.Crypt, while CallApi and
        // GetDataTableFromLandevikApi below take it as plain text.
        PolyData api = new(s.Url + "/api", General.Crypt(cs), 30000);
        Assert.Equal("dbo", api.Username);
        Assert.Equal("France", api.GetDataScalar("SELECT VALEUR FROM SYS_LISTE WHERE SYS_LISTE = 'PAYS'"));
        Assert.Equal("PAYS,UNITE", string.Join(",", api.GetDataQuery("SELECT * FROM SYS_LISTE ORDER BY SYS_LISTE")!.Rows.Cast<DataRow>().Select(r => r[0])));
        // With scalar set to true the count comes back as text: two rows, PAYS and UNITE.
        Assert.Equal("2", await Web.Http.CallApi(s.Url + "/api", cs, new() { ["query"] = "SELECT COUNT(*) FROM SYS_LISTE", ["scalar"] = "true" }));
        Assert.Equal("kg", Http.GetDataTableFromLandevikApi(s.Url + "/api", cs, new() { ["query"] = "SELECT VALEUR FROM SYS_LISTE WHERE SYS_LISTE = 'UNITE'" })!.Rows[0][0]);
        Assert.True(await Http.ApiIsConnected(s.Url + "/api") && await Web.Http.ApiIsConnected(s.Url + "/api"));
    }

    [Fact]
    public async Task Api_mode_errors_sql_http_and_dead_address()
    {
        string cs = Database();
        PolyData api = new(s.Url + "/api", General.Crypt(cs), 30000);
        // A failing statement gives an empty scalar and a null table rather than an exception.
        Assert.Equal("", api.GetDataScalar("SELECT X FROM ABSENTE"));
        Assert.Null(api.GetDataQuery("SELECT * FROM ABSENTE"));
        Assert.Null(Web.Http.GetDataTableFromLandevikApi(s.Url + "/api", cs, new() { ["query"] = "SELECT * FROM ABSENTE" }));
        // The prefix tells the failures apart: an unknown path gives ERR:COM, a refused connection
        // ERR:INI.
        Assert.Equal("ERR:COM:Pas de réseau", await Http.CallApi(s.Url + "/absent", cs, new() { ["query"] = "SELECT 1" }));
        Assert.StartsWith("ERR:INI:", await Web.Http.CallApi("http://127.0.0.1:9", cs, new() { ["query"] = "SELECT 1" }));
        Assert.Null(new PolyData("http://127.0.0.1:9", General.Crypt(cs), 1000).GetDataQuery("SELECT 1"));
        Assert.False(await Http.ApiIsConnected("http://127.0.0.1:9/api") || await Web.Http.ApiIsConnected("http://127.0.0.1:9/api"));
    }

    [Fact]
    public async Task Reference_data_download_updates_and_adds_rows()
    {
        Database();
        // SYS_PARAMETRE must exist first because the download records the version in it, which is
        // checked at the end.
        General.Pold.ExecuteQuery("CREATE TABLE SYS_PARAMETRE (SYS_PARAMETRE NVARCHAR(100) PRIMARY KEY, VALEUR NVARCHAR(MAX))");
        ConfigApplication.DownloadXmlDataForSequoia();
        string Rows() => string.Join(";", General.Pold.GetDataQuery("SELECT * FROM SYS_LISTE ORDER BY SYS_LISTE")!.Rows.Cast<DataRow>().Select(r => $"{r[0]}={r[1]}"));
        // The download completes in the background, so the table is polled up to 100 times at 100
        // ms, about 10 seconds, before asserting.
        for (int i = 0; i < 100 && Rows() != "PAYS=France;Allemagne;UNITE=kg;m"; i++) await Task.Delay(100);
        // PAYS=France and UNITE=kg written by Database() are replaced by the values in the file.
        Assert.Equal("PAYS=France;Allemagne;UNITE=kg;m", Rows());
        Assert.Equal(General.Version, General.Pold.GetParameter("DownloadXmlDataForSequoia"));
    }

    [Fact]
    public async Task Http_downloads_files_and_fails_without_a_file()
    {
        string a = Path.Combine(s.Dir, "a.zip"), b = Path.Combine(s.Dir, "b.zip");
        // The doubled slash in the path is still served.
        await Http.DownloadFile(s.Url + "/files/LANDEVIK//LANDEVIKApi.zip", a);
        await Web.Http.DownloadFile(s.Url + "/files/LANDEVIK//LANDEVIKApi.zip", b);
        Assert.Equal(File.ReadAllBytes(Path.Combine(s.Dir, "dl", "LANDEVIK", "LANDEVIKApi.zip")), File.ReadAllBytes(a));
        Assert.Equal(100_000, Web.Http.GetByteFromAPI(s.Url + "/files/LANDEVIK/LANDEVIKApi.zip").Length);
        // File a already exists from the first download; a failed download leaves no file behind,
        // so the check below also proves it is removed.
        await Http.DownloadFile(s.Url + "/files/absent.zip", a);
        await Web.Http.DownloadFile("http://127.0.0.1:9/LANDEVIKApi.zip", b);
        Assert.False(File.Exists(a) || File.Exists(b));
        Assert.Null(Http.GetByteFromAPI(s.Url + "/files/absent.zip"));
    }

    [Fact]
    public async Task Http_posts_and_reads_json_with_a_token()
    {
        // A six-character Guid suffix gives this run its own list, so the list read back holds
        // only this test's posts.
        string url = s.Url + "/rest/commandes-" + Guid.NewGuid().ToString("N")[..6];
        using HttpClient h = new();
        // Token request with the client credentials the server was started with.
        using var answer = await h.PostAsync(url, new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "client_credentials", ["client_id"] = "cli", ["client_secret"] = "sec" }));
        string token = System.Text.Json.JsonDocument.Parse(await answer.Content.ReadAsStringAsync()).RootElement.GetProperty("access_token").GetString()!;
        Assert.Contains("\"C1\"", Web.Http.HttpPost(url, """{"ref":"C1"}""", token));
        Assert.Contains("\"C2\"", Http.HttpPost(url, """{"ref":"C2"}""", token));
        Assert.Equal("""[{"ref":"C1"},{"ref":"C2"}]""", Http.GetStringFromAPI(url, token));
        Assert.Equal(Http.GetStringFromAPI(url, token), Web.Http.GetStringFromAPI(url, token));
        // A wrong token gives null instead of the list.
        Assert.Null(Web.Http.GetStringFromAPI(url, "faux"));
        // HttpPost returns the error text instead of throwing.
        Assert.Contains("Connection refused", Http.HttpPost("http://127.0.0.1:9/rest", "{}", "x"));
        // From a window's thread: its context runs nothing while the call waits there
        string? fromUi = null;
        // BusyUi drops every posted continuation, so if either HttpPost resumed on the captured
        // context the thread would hang and Join would time out; IsBackground keeps such a thread
        // from holding the process open.
        Thread ui = new(() => { SynchronizationContext.SetSynchronizationContext(new BusyUi()); fromUi = Http.HttpPost(url, "{}", token) + Web.Http.HttpPost(url, "{}", token); }) { IsBackground = true };
        ui.Start();
        Assert.True(ui.Join(10000));
        // After C1, C2 and the two posts from this thread, four entries exist on this URL.
        Assert.Contains("\"count\":4", fromUi);
    }

    sealed class BusyUi : SynchronizationContext
    {
        /// <summary>
        /// Posted callbacks are discarded and never run.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) { }
    }
}
