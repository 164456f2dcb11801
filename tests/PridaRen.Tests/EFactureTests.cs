using System.Data;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using PridaRen.Appli;
using PridaRen.PolyReport;
using Xunit;

namespace PridaRen.Tests;

// J13 Factur-X creation and J14 e-invoicing platform, on the platform stand-in (stubs/WebServices, /pa) and the SQL Server
// stand-in. The browser that SuperPdpOAuth opens is played by an xdg-open script put first on PATH: it follows the authorize
// address and calls the local callback with curl.
[Collection("db")]
public class EFactureTests : IClassFixture<EFactureTests.Platform>
{
    public sealed class Platform : IAsyncLifetime
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), $"PridaRen.EFacture.{Guid.NewGuid():N}");
        private WebApplication web = null!;
        private string? path;

        public async Task InitializeAsync()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "bin"));
            File.WriteAllText(Path.Combine(Dir, "companies.json"), """
                [{"vat":"FR40303265045","name":"SOCIETE ESSAI","street":"12 RUE DES LILAS","zip":"75011","city":"PARIS"},
                 {"vat":"FR83404833048","name":"CLIENT SA","street":"3 AVENUE FOCH","zip":"69006","city":"LYON"}]
                """);
            // The client secret registered here is the same value that Invoice stores as
            // PA_Client_Secret.
            web = await WebServices.StandIn.StartAsync("--companies", Path.Combine(Dir, "companies.json"), "--clients", "YOUR_CLIENT_ID:s3cret");
            string url = web.Urls.First();
            SuperPdpOAuth.AuthEndpoint = url + "/pa/oauth2/authorize";
            SuperPdpOAuth.TokenEndpoint = url + "/pa/oauth2/token";
            SuperPdpOAuth.UriInvoices = url + "/pa/v1.beta/invoices";
            SuperPdpOAuth.UriValidation = url + "/pa/v1.beta/validation_reports";
            string browser = Path.Combine(Dir, "bin", "xdg-open");
            File.WriteAllText(browser, $"#!/bin/sh\ncase \"$1\" in {url}/*) ;; *) exit 0;; esac\n"
                + "loc=$(curl -s -o /dev/null -w '%{redirect_url}' \"$1\")\n"
                + "[ -n \"$loc\" ] && curl -s --retry 10 --retry-connrefused --retry-delay 1 -o /dev/null \"$loc\"\n");
            // Without the execute bit the system could not run the script as xdg-open.
            File.SetUnixFileMode(browser, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            path = Environment.GetEnvironmentVariable("PATH");
            // Prepended so this xdg-open is found before any other; the old value is kept in path
            // for DisposeAsync.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Dir, "bin") + ":" + path);
        }

        public async Task DisposeAsync()
        {
            // Restored before stopping the server, so a failing StopAsync cannot leave the fake
            // browser on PATH.
            Environment.SetEnvironmentVariable("PATH", path);
            await web.StopAsync();
            // Best effort: a leftover temp folder must not fail the run.
            try { Directory.Delete(Dir, true); } catch { }
        }
    }

    private readonly Platform p;
    private readonly DbFixture db;
    /// <summary>
    /// Set by Invoice for each test; the helpers below read and write through it.
    /// </summary>
    private PolyData pold = null!;
    public EFactureTests(Platform platform, DbFixture dbFixture) => (p, db) = (platform, dbFixture);

    // A database with the schema and the generic reports, two companies and the invoice FA0001 from SOC to CLI (2 VAT rates)
    private string Invoice()
    {
        // A new database name per call keeps each test's rows apart on the shared server; Connect
        // also makes it General.Pold.
        pold = db.Connect("SQPR_" + Guid.NewGuid().ToString("N")[..8]);
        App.Update_DataBase();
        pold.SetParameter("PA_Client_Secret", "s3cret");
        // Points this parameter into the fixture folder, which DisposeAsync deletes.
        pold.SetParameter("Répertoire Factures", Path.Combine(p.Dir, "Factures"));
        string id = Guid.NewGuid().ToString();
        pold.ExecuteQuery($@"INSERT TIERS (TIERS, TYPE, DESIGNATION, ADRESSE, CP, VILLE, NO_SIRET, NO_SIREN, NO_TVA_INTRACOMMUNAUTAIRE) VALUES
            ('SOC', 'Société', 'SOCIETE ESSAI', '12 RUE DES LILAS', '75011', 'PARIS', '30326504500018', '303265045', 'FR40303265045'),
            ('CLI', 'Société', 'CLIENT SA', '3 AVENUE FOCH', '69006', 'LYON', '40483304800022', '404833048', 'FR83404833048')
            INSERT ET_GLOBAL (ID, TYPE, REF_INTERNE, SOCIETE, TIERS, DATE_PIECE, DATE_ECHEANCE) VALUES ('{id}', 'Facture Client', 'FA0001', 'SOC', 'CLI', '2026-03-02', '2026-04-01')
            INSERT LG_GLOBALE (ID_ET, LIGNE, DESIGNATION, QUANTITE, PRIX_UNITAIRE, TAUX_TVA) VALUES ('{id}', 1, 'Vis', 3, 10.5, 20), ('{id}', 2, 'Livre', 2, 12, 5.5)
            EXEC Calcul_Taxe '{id}'");
        return id;
    }

    // A command of Action_SystemFunctions as the menu runs it, its questions answered by the lines typed
    private static void Command(string name, params string[] typed)
    {
        // Action_SystemFunctions reads the command name from the PARAMETERS column of the row it
        // gets.
        DataTable cmd = new();
        cmd.Columns.Add("PARAMETERS");
        // One answer per line, read in order by the command's questions; any further question
        // meets end of input.
        Console.SetIn(new StringReader(string.Join("\n", typed)));
        // The reset in finally makes later questions read an empty console and keep their
        // defaults, as at start-up.
        try { App.Action_SystemFunctions(cmd.Rows.Add(name)); }
        finally { Console.SetIn(TextReader.Null); }
    }

    // PA_Inscription with the company typed; the token stored once the platform has given it
    private async Task<SuperPdpTokenResponse> SignIn(string societe)
    {
        // The token reaches SYS_PARAMETRE only after the fake browser has called back, hence the
        // wait for a non-empty value.
        Command("PA_Inscription", societe);
        return JsonSerializer.Deserialize<SuperPdpTokenResponse>($"{await Until($"SELECT VALEUR FROM SYS_PARAMETRE WHERE SYS_PARAMETRE = 'PA_Token_{societe}'", v => $"{v}" != "")}")!;
    }

    /// <summary>
    /// Loads the Facture Client report into a new PDF in the fixture folder; the string returned is
    /// the file written, which the first test compares with PA_FICHIER.
    /// </summary>
    private async Task<string> Report() =>
        await new PolyReport.PolyReport(pold.ConnectionString, Path.Combine(p.Dir, $"{Guid.NewGuid():N}.pdf"), "").Load("Facture Client", "", null);

    /// <summary>
    /// Values of the first row; throws when the query returns no row.
    /// </summary>
    private object[] Row(string sql) => pold.GetDataQuery(sql).Rows[0].ItemArray!;

    // What the platform holds for a company, read with its stored token
    private async Task<object?> Received(string societe, string what)
    {
        using HttpClient h = new();
        // Uses the access token the command stored, so the read works only while that token is
        // live.
        h.DefaultRequestHeaders.Authorization = new("Bearer", JsonSerializer.Deserialize<SuperPdpTokenResponse>(pold.GetParameter("PA_Token_" + societe))!.access_token);
        // Replacing the invoices segment reaches sibling resources such as directory_entries or
        // e_reportings.
        return await h.GetStringAsync(SuperPdpOAuth.UriInvoices.Replace("invoices", what));
    }

    // The commands run on without being awaited: waits for what they write
    private async Task<object> Until(Func<Task<object?>> read, Func<object, bool> done)
    {
        // Starts at DBNull, and a null read is mapped the same way, so done never receives null.
        object v = DBNull.Value;
        // Reads up to 300 times with 100 ms pauses, about 30 seconds. The last value is returned
        // even if done never held, leaving the caller's assertion to fail on it.
        for (int i = 0; i < 300 && !done(v = await read() ?? DBNull.Value); i++)
            await Task.Delay(100);
        return v;
    }

    /// <summary>
    /// Wraps the synchronous scalar read as a task to reuse the polling loop.
    /// </summary>
    private Task<object> Until(string sql, Func<object, bool> done) => Until(() => Task.FromResult(pold.GetDataScalar(sql)), done);

    [Fact]
    public async Task Invoice_report_becomes_a_FacturX_the_platform_validates()
    {
        string id = Invoice();
        pold.ExecuteQuery("UPDATE TIERS SET NO_SIRET = NULL, NO_SIREN = NULL, NO_TVA_INTRACOMMUNAUTAIRE = NULL WHERE TIERS = 'CLI'");  // a private customer
        await SignIn("SOC");
        string file = await Report();
        object[] r = Row($"SELECT PA_ERREUR, PA_FACTUR_X, PA_FICHIER FROM ET_GLOBAL WHERE ID = '{id}'");
        // With no error, a creation time in PA_FACTUR_X and the report's own path in PA_FICHIER,
        // the Factur-X was made even without buyer identifiers.
        Assert.Equal(DBNull.Value, r[0]);
        Assert.IsType<DateTime>(r[1]);
        Assert.Equal(file, r[2]);
        // Latin-1 maps each byte to one character, so the binary PDF can be searched for its ASCII
        // markers.
        string pdf = Encoding.Latin1.GetString(File.ReadAllBytes(file));
        Assert.StartsWith("%PDF-", pdf);
        // PDF/A-3 is the profile that allows the embedded factur-x.xml checked next.
        Assert.Contains("<pdfaid:part>3</pdfaid:part>", pdf);
        Assert.Contains("(factur-x.xml)", pdf);
    }

    [Fact]
    public async Task Platform_commands_deposit_deliver_and_follow_the_invoice()
    {
        string id = Invoice();
        SuperPdpTokenResponse t = await SignIn("SOC");
        // Validity is kept as the span between the token's creation and expiry times.
        Assert.Equal(3600, (t.ExpiresAt - t.TokenCreatedAt).TotalSeconds);
        Assert.False(t.IsExpired);
        // CLI needs its own token to read what it received and to use the directory.
        await SignIn("CLI");
        await Report();
        Command("PA_UploadInvoices", id);
        // The first string status written is expected to be Déposée.
        Assert.Equal("Déposée", await Until($"SELECT PA_STATUT FROM ET_GLOBAL WHERE ID = '{id}'", v => v is string));
        object[] r = Row($"SELECT PA_ID, PA_DEPOT FROM ET_GLOBAL WHERE ID = '{id}'");
        // The platform's identifier, the PA_ID the download looks for below.
        Assert.Equal("1", r[0]);
        Assert.IsType<DateTime>(r[1]);
        // Each call to the platform refreshes the stored token; a refresh answered without refresh_token keeps the stored one
        SuperPdpTokenResponse stored = JsonSerializer.Deserialize<SuperPdpTokenResponse>(pold.GetParameter("PA_Token_SOC"))!;
        Assert.NotEqual(t.access_token, stored.access_token);
        Assert.Equal(t.refresh_token, stored.refresh_token);
        // The entry is named from CLI's SIREN plus the suffix typed.
        Command("PA_CreateNewEntryInPPF", "CLI", "FACT");
        Assert.Contains("\"identifier\":\"404833048_FACT\"", $"{await Until(() => Received("CLI", "directory_entries"), v => $"{v}".Contains("FACT"))}");

        Command("PA_DownloadInvoices");
        // The download creates a supplier invoice for CLI with the same PA_ID; its XML column
        // holds the path of the file read next.
        string xml = $"{await Until("SELECT XML FROM ET_GLOBAL WHERE TYPE = 'Facture Fournisseur' AND SOCIETE = 'CLI' AND PA_ID = '1'", v => v is string)}";
        Assert.StartsWith("Facture FA0001 du 20260302\r\nVendeur : SOCIETE ESSAI\r\nAcheteur : CLIENT SA\r\nTotal TTC : 63.12 EUR", EFacture.GetXmlInfo(File.ReadAllText(xml)));
        Command("PA_SynchronizeEvents");
        // The status becomes the event code reported by the platform, stored as text.
        Assert.Equal("203", await Until($"SELECT PA_STATUT FROM ET_GLOBAL WHERE ID = '{id}'", v => $"{v}" == "203"));

        // E-reporting: the company's own sales only (what CLI received is no B2C sale of CLI)
        Command("PA_UploadEReportingPayments", "2026-03-01;2026-03-31", "SOC");
        // The range runs from a year ago to tomorrow, so today's deposits fall inside it.
        Command("PA_UploadEReportingB2c", $"{DateTime.Today.AddYears(-1):yyyy-MM-dd};{DateTime.Today.AddDays(1):yyyy-MM-dd}", "CLI");
        // SOC's report counts its one sale; CLI's counts none, since its only invoice is one it
        // received.
        Assert.Contains("\"transactions_count\":1", $"{await Until(() => Received("SOC", "e_reportings"), v => $"{v}".Contains("transactions_count"))}");
        Assert.Contains("\"transactions_count\":0", $"{await Until(() => Received("CLI", "e_reportings"), v => $"{v}".Contains("transactions_count"))}");
        Assert.Contains("SOC : Payments 2026-03-01 - 2026-03-31 Déposé", await EFacture.DownloadEReporting());

        DataTable tiers = pold.GetDataQuery("SELECT * FROM TIERS WHERE 1 = 0", "TIERS")!;
        DataRow dr = tiers.Rows.Add("NEW");
        Assert.True(await App.UpdatePelsanexTiers(dr, "404 833 048 00022", "NO_SIRET"));
        Assert.Equal(new object[] { "CLIENT SA", "3 AVENUE FOCH", "69006", "LYON" }, new[] { dr["DESIGNATION"], dr["ADRESSE"], dr["CP"], dr["VILLE"] });

        Command("PA_DeleteEntryFromPPF", "CLI");
        // Deleting leaves the directory list empty.
        Assert.Equal("{\"data\":[]}", await Until(() => Received("CLI", "directory_entries"), v => !$"{v}".Contains("FACT")));
    }

    [Fact]
    public async Task Refusals_of_the_platform_reach_PA_ERREUR()
    {
        string id = Invoice();
        await SignIn("SOC");
        // Totals that disagree with the lines: the platform's EN 16931 checks refuse the Factur-X
        pold.ExecuteQuery($"UPDATE ET_GLOBAL SET MONTANT_TVA = 9, MONTANT_TTC = 64.5 WHERE ID = '{id}'");
        await Report();
        object[] r = Row($"SELECT PA_ERREUR, PA_FACTUR_X FROM ET_GLOBAL WHERE ID = '{id}'");
        Assert.StartsWith("ERR:Factur-X non valide : [BR-CO-14]", $"{r[0]}");
        // A refused Factur-X gets no creation time.
        Assert.Equal(DBNull.Value, r[1]);
        // An id with no invoice behind it gives an error string instead of a file.
        Assert.StartsWith("ERR:Facture ", await EFacture.CreateFactureX(Path.Combine(p.Dir, "x.pdf"), Guid.NewGuid().ToString()));

        // A plain PDF deposited: refused by the platform, its answer kept in PA_ERREUR
        string plain = Path.Combine(p.Dir, $"{Guid.NewGuid():N}.pdf");
        // A PDF with no attached XML.
        var doc = new iText.Layout.Document(PDF.GetNewPDF(plain));
        doc.Add(new iText.Layout.Element.Paragraph("FA0001"));
        doc.Close();
        // Points the invoice at that file, so the deposit sends it instead of a Factur-X.
        pold.ExecuteQuery($"UPDATE ET_GLOBAL SET PA_FICHIER = '{plain}' WHERE ID = '{id}'");
        Command("PA_UploadInvoices", id);
        // The platform's 422 answer is kept after the ERR: prefix.
        Assert.Matches("^ERR:422 .*no embedded file named factur-x.xml", $"{await Until($"SELECT PA_ERREUR FROM ET_GLOBAL WHERE ID = '{id}'", v => $"{v}".Contains("422"))}");
    }

    [Fact]
    public async Task Without_a_live_token_nothing_goes_to_the_platform()
    {
        string id = Invoice();
        // Not signed in: the Factur-X is made without validation, the deposit and the directory look-up are refused
        string file = await Report();
        // Without a token the report still writes the file and records it.
        Assert.Equal(file, $"{Row($"SELECT PA_FICHIER FROM ET_GLOBAL WHERE ID = '{id}'")[0]}");
        Command("PA_UploadInvoices", id);
        // The deposit stops and reports that the company is not signed in.
        Assert.Equal("ERR:Société non inscrite sur la plateforme", await Until($"SELECT PA_ERREUR FROM ET_GLOBAL WHERE ID = '{id}'", v => v is string));
        DataRow dr = pold.GetDataQuery("SELECT * FROM TIERS WHERE 1 = 0", "TIERS")!.Rows.Add("NEW");
        Assert.True(await App.UpdatePelsanexTiers(dr, "40483304800022", "NO_SIRET"));
        // The SIREN is still taken from the first nine digits of the SIRET, but no name comes
        // back.
        Assert.Equal(("404833048", DBNull.Value), (dr["NO_SIREN"], dr["DESIGNATION"]));
        // A stored token that the platform no longer knows is dropped
        pold.SetParameter("PA_Token_SOC", """{"access_token":"old","refresh_token":"revoked"}""");
        // With the refresh refused, no token is returned and the stored one is blanked rather than
        // kept.
        Assert.Null(await new SuperPdpOAuth().GetOAuthSuperPdpAsync("SOC", "s3cret", false));
        Assert.Equal("", Row("SELECT VALEUR FROM SYS_PARAMETRE WHERE SYS_PARAMETRE = 'PA_Token_SOC'")[0]);
    }
}
