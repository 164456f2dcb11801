/*
 * Tests of the application layer, each run against a freshly created, uniquely named database and
 * the shared web services fixture. The constructor points the static download URLs at that fixture
 * and makes a private temporary folder, which Dispose removes. Base builds and seeds a database,
 * Run feeds an XML action list to Actions.Action, and Query and Report build the ¶-separated
 * PARAMETERS strings those actions read. Much of App works on the static General.Pold connection
 * and other static flags, so the "db" collection keeps these tests from running alongside the
 * other database tests. Until polls for work the application finishes in the background.
 */
using System.Data;
using System.IO.Compression;
using System.Xml;
using DocumentFormat.OpenXml.Packaging;
using PridaRen.Appli;
using W = DocumentFormat.OpenXml.Wordprocessing;
using Xunit;

namespace PridaRen.Tests;

// Start-up and settings (J4, J7), definitions (J8), translation (J10), user rules (J11), company identifiers (J12), invoice checks (J13), installation (J15)
// and the action engine (J16) through Appli.App, Appli.ConfigApplication and Appli.Actions, on the SQL Server stand-in and the
// web stand-in of WebTests (downloads, REST).
[Collection("db")]
public class AppTests : IClassFixture<WebTests.Services>, IDisposable
{
    /// <summary>
    /// Web services fixture: Url is the base address of its HTTP endpoints and Dir the folder it
    /// serves downloads from.
    /// </summary>
    private readonly WebTests.Services s;
    private readonly DbFixture db;
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder and the file
    /// listings in the assertions see only that test's output.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), $"PridaRen.App.{Guid.NewGuid():N}");

    public AppTests(WebTests.Services services, DbFixture dbFixture)
    {
        (s, db) = (services, dbFixture);
        // Both URLs are static, so they stay pointed at the fixture for every test that follows.
        App.DownloadUrl = App.AspNetUrl = s.Url + "/files";
        Directory.CreateDirectory(dir);
    }

    /// <summary>
    /// Errors are swallowed so that a file still held open cannot turn a passing test into a
    /// failure.
    /// </summary>
    public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

    /// <summary>
    /// Names may contain a subfolder, such as "copie/liste.pdf", which the actions under test
    /// create themselves.
    /// </summary>
    private string F(string name) => Path.Combine(dir, name);

    /// <summary>
    /// "SQPX_" plus the first 8 hex digits of a new GUID, for example SQPX_3f2a9c1b, so parallel
    /// runs never share a database.
    /// </summary>
    private static string Sqpx() => "SQPX_" + Guid.NewGuid().ToString("N")[..8];

    // A new SQPX database with the schema and the generic definitions, and three parameters of its own
    private PolyData Base(string? name = null)
    {
        PolyData pold = db.Connect(name ?? Sqpx());
        // Update_DataBase takes no connection; it runs against the database the application
        // currently holds.
        App.Update_DataBase();
        // Later tests rely on these rows: exactly two names start with C (Cadence, Couleur), Pays
        // is the only row whose value is France, and Cadence holds 12.
        pold.ExecuteQuery("INSERT SYS_PARAMETRE(SYS_PARAMETRE, VALEUR) VALUES ('Couleur', 'Bleu'), ('Cadence', '12'), ('Pays', 'France')");
        return pold;
    }

    /// <summary>
    /// Up to 100 tries 100 ms apart, about 10 seconds. On timeout it returns quietly, and the
    /// assertion that follows reports the failure.
    /// </summary>
    private static void Until(Func<bool> done) { for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(100); }

    /// <summary>
    /// Reads through General.Pold, so the result comes from whichever connection is current at that
    /// moment.
    /// </summary>
    private static object? Scalar(string sql) => General.Pold.GetDataScalar(sql);

    // An action list (ACTION, CONDITION, PARAMETERS[, INACTIF]) run as a menu runs it
    private static void Run(List<DataRow>? rows, params string[][] list)
    {
        XmlDocument doc = new();
        // Each array becomes one actionlist row: [0] ACTION, [1] CONDITION, [2] PARAMETERS, and
        // [3] INACTIF only when present. CONDITION and PARAMETERS are escaped so that SQL
        // containing <, > or & still parses as XML.
        doc.LoadXml("<actions><actionlist><DocumentElement>" + string.Concat(list.Select(a => "<actionlist><ACTION>" + a[0] + "</ACTION><CONDITION>"
            + System.Security.SecurityElement.Escape(a[1]) + "</CONDITION><PARAMETERS>" + System.Security.SecurityElement.Escape(a[2]) + "</PARAMETERS>"
            + (a.Length > 3 ? "<INACTIF>" + a[3] + "</INACTIF>" : "") + "</actionlist>")) + "</DocumentElement></actionlist></actions>");
        // A null row list is replaced by an empty one, so actions that take no input row still
        // run.
        new Actions().Action(new SmtpImapConnect(), doc.DocumentElement!, rows ?? []);
    }

    // PARAMETERS of a "requête" writing a file: TITLE¶SQL¶PARALLEL¶TYPE¶FILENAME¶FILE_ENCODING¶FILE_HEADER¶FILE_APPEND¶FILE_SEPARATOR
    private static string[] Query(string sql, string file, string condition = "", string type = "fichier texte") =>
        ["requête", condition, $"Requête¶{sql}¶0¶{type}¶'{file}'¶utf-8¶1¶0¶;"];

    // PARAMETERS of a "polyreport": the columns of TablesDefinition.GetPolyReportParams by index
    private static string[] Report(params (int i, string v)[] values)
    {
        // Every slot starts empty and only the given indexes are set. Report((0, "X"), (13,
        // "'f'")) gives "X", then twelve empty fields, then "'f'" at index 13.
        string[] p = new string[28];
        Array.Fill(p, "");
        foreach (var (i, v) in values) p[i] = v;
        // The condition is empty, so the report always runs.
        return ["polyreport", "", string.Join("¶", p)];
    }

    [Fact]
    public void Startup_makes_the_schema_stores_the_parameters_and_runs_AutoStart()
    {
        PolyData pold = db.Connect(Sqpx());
        App.InitParameters();
        // Part of the start-up work evidently finishes in the background, so the test waits for
        // the two SYS_LISTE rows before checking them.
        Until(() => $"{pold.GetDataScalar("SELECT COUNT(*) FROM SYS_LISTE")}" == "2");
        Assert.Equal("PAYS=France;Allemagne", $"{pold.GetDataScalar("SELECT SYS_LISTE + '=' + VALEUR FROM SYS_LISTE WHERE SYS_LISTE = 'PAYS'")}");
        Assert.Equal(1, pold.GetDataScalar("SELECT COUNT(*) FROM SYS_JOURNAL_EVT WHERE NOM_CHAMP = 'AutoStart'"));
        // The stored texts are compared exactly, including the different capitalisation of "true"
        // and "False".
        Assert.Equal(["true", "False", General.Version], new[] { "Controle TVA - Siret", "Configurateur:Ouverture Auto", "DownloadXmlDataForSequoia" }.Select(p => pold.GetParameter(p)));
        Assert.True(App.ControlTvaSiren && App.JournalEvtLien && !App.IdBesoinIsInt);
        Assert.Equal("1.0", pold.GetConfig("Update_Polys"));
        Assert.Contains("Paramètres (CSV)", $"{pold.GetDataScalar("SELECT XML FROM POLYMENU3 WHERE ID = 'Nouveautés'")}");
    }

    [Fact]
    public void Settings_are_saved_for_the_user_and_read_back()
    {
        PolyData pold = db.Connect(Sqpx());
        // No schema is loaded here, so the table is created by hand. UTILISATEUR defaults to USER,
        // so every row belongs to the connected login.
        pold.ExecuteQuery("CREATE TABLE POLYCONFIG3 (ID int IDENTITY(1,1) PRIMARY KEY, UTILISATEUR nvarchar(128) DEFAULT USER, PARAMETRE nvarchar(255), VALEUR nvarchar(max), XML nvarchar(max))");
        App.SetConfig();
        App.SetConfigElement("Fenêtre A/Principale", "max");
        App.SetConfigElementPZ("Fenêtre A/Principale", "left", "12");
        App.SaveConfig();
        App.SetConfigElement("Fenêtre A/Principale", "min");
        // The second save must replace the first, because after reloading the value read back is
        // "min".
        App.SaveConfig();
        // Clearing Config forces SetConfig to read the settings back from the table instead of
        // reusing the copy in memory.
        App.Config = null;
        App.SetConfig();
        // A missing attribute ("top") and a path whose last part is empty ("Fenêtre A/") both give
        // back the caller's default.
        Assert.Equal(["min", "12", "0", "vide"], [App.GetConfigElement("Fenêtre A/Principale", "?"), App.GetConfigElementPZ("Fenêtre A/Principale", "left", "?"),
            App.GetConfigElementPZ("Fenêtre A/Principale", "top", "0"), App.GetConfigElement("Fenêtre A/", "vide")]);
        // Element names are lowercased, and the space is encoded as _x0020_, as
        // XmlConvert.EncodeName does.
        Assert.Equal("<config><fenêtre_x0020_a><principale value=\"min\" left=\"12\" /></fenêtre_x0020_a></config>", App.Config!.OuterXml);
        pold.ExecuteQuery("DELETE POLYCONFIG3");
        ConfigApplication.SetConfigElement("Outil/Zoom", "120");
        ConfigApplication.SaveConfig();
        // With the table emptied, the ConfigApplication entry points write a new row under login
        // dbo with PARAMETRE 'General'.
        Assert.Contains("<zoom value=\"120\" />", $"{Scalar("SELECT XML FROM POLYCONFIG3 WHERE UTILISATEUR = 'dbo' AND PARAMETRE = 'General'")}");
    }

    [Fact]
    public void Definitions_are_copied_to_another_database_and_installed_once_per_version()
    {
        Base();
        // Exports a form definition and a report definition of the seeded database as strings, as
        // the clipboard copy would.
        string pelsanex = App.GetCopyPoly("pelsanex", "Paramètres", true), report = App.GetCopyPoly("polyreport", "Liste des paramètres", true);
        PolyData other = db.Connect(Sqpx());
        // The second database gets the schema script only and none of the generic definitions, so
        // the imports below are what fill it.
        other.ExecuteQueries(General.GetStringOfResource("Update_DataBase.SQL"), false, 0, "Update_DataBase.SQL");
        Assert.Equal("Paramètres", App.UpdatePolys("pelsanex", pelsanex, true));
        Assert.Equal("Liste des paramètres", App.UpdatePolys("polyreport", report, true));
        // Text that is not a definition imports nothing and gives back an empty ID.
        Assert.Equal("", App.UpdatePolys("pelsanex", "<presse-papier/>", true));
        // The menu part of the form is split off on import: it lands in POLYMENU3 and not in
        // PELSANEX3.
        Assert.DoesNotContain("polymenus", $"{Scalar("SELECT XML FROM PELSANEX3 WHERE ID = 'Paramètres'")}");
        Assert.Contains("Paramètres.csv", $"{Scalar("SELECT XML FROM POLYMENU3 WHERE ID = 'Paramètres'")}");
        // Exporting again from the second database gives back the same text, so a copy survives
        // the round trip unchanged.
        Assert.Equal(pelsanex, App.GetCopyPoly("pelsanex", "Paramètres", true));
        Assert.Equal(report, App.GetCopyPoly("polyreport", "Liste des paramètres", true));
        other.ExecuteQuery("DELETE POLYREPORT");
        // Generic reports are installed once per version recorded in Update_Polys. The first run
        // restores 2 reports, the second finds the version already recorded and adds none, and
        // lowering the value to 0.9 makes the third run install them again.
        App.UpdateGenericPolys();
        Assert.Equal(2, Scalar("SELECT COUNT(*) FROM POLYREPORT"));
        other.ExecuteQuery("DELETE POLYREPORT");
        App.UpdateGenericPolys();
        Assert.Equal(0, Scalar("SELECT COUNT(*) FROM POLYREPORT"));
        other.SetConfig("Update_Polys", "0.9");
        App.UpdateGenericPolys();
        Assert.Equal(2, Scalar("SELECT COUNT(*) FROM POLYREPORT"));
    }

    [Fact]
    public void Visibility_hides_an_action_from_the_users_and_groups_listed_or_shows_it_only_to_them()
    {
        // A user who belongs to two groups, separated by |.
        General.Pold = new PolyData { Username = "jean", Groups = "Compta|Ventes" };
        // Builds a visibility list of one row that names a user or group, with NON_VISIBLE set and
        // INVERSE as given.
        XmlElement Menu(string who, bool inverse) => General.GetXmlElementFromString("<action><menuvisibility><DocumentElement><userlist><UTILISATEUR>" + who
            + $"</UTILISATEUR><NON_VISIBLE>true</NON_VISIBLE><INVERSE>{inverse.ToString().ToLower()}</INVERSE></userlist></DocumentElement></menuvisibility></action>")!;
        // true means hidden. With INVERSE false, the action is hidden when the row names the user
        // or one of the user's groups; other names leave it visible.
        Assert.Equal([true, true, false, false], new[] { "jean", "Ventes", "paul", "Achats" }.Select(w => App.GetActionVisibility(Menu(w, false))));
        // With INVERSE true the rule turns round: hidden from everyone except the users and groups
        // listed.
        Assert.Equal([false, false, true], new[] { "jean", "Compta", "paul" }.Select(w => App.GetActionVisibility(Menu(w, true))));
        // An action with no visibility list is visible.
        Assert.False(App.GetActionVisibility(General.GetXmlElementFromString("<action/>")!));
        DataTable dt = Appli.TablesDefinition.GetMenuVisibility();
        // A row naming one of the user's groups but with both flags false hides nothing.
        dt.Rows.Add("Compta", null, null, false, false);
        Assert.False(App.GetActionVisibility(dt));
        Assert.Equal(App.GetActionVisibility(Menu("Ventes", true)), ConfigApplication.GetActionVisibility(Menu("Ventes", true)));
    }

    [Fact]
    public void Invoices_are_checked_for_the_VAT_numbers_and_SIRET()
    {
        PolyData pold = Base();
        // The ConfigApplication entry point is also run over the same database, so both paths
        // build the same schema.
        ConfigApplication.Update_DataBase();
        // The invoice check only runs while this parameter is "true"; the last lines switch it off
        // and expect null.
        pold.SetParameter("Contrôle FactureX", "true");
        // SOC is the issuing company with a valid SIRET and VAT number, BON has a valid foreign
        // VAT number, and MAUVAIS has the malformed "FR12".
        pold.ExecuteQuery("INSERT TIERS(TIERS, TYPE, DESIGNATION, NO_SIRET, NO_TVA_INTRACOMMUNAUTAIRE) VALUES ('SOC', 'Société', 'Ma Société', '30326504500013', 'FR40303265045'), ('BON', NULL, 'Client bon', NULL, 'DE123456789'), ('MAUVAIS', NULL, 'Client mauvais', NULL, 'FR12')");
        pold.ExecuteQuery("INSERT ET_GLOBAL(TYPE, REF_INTERNE, SOCIETE, TIERS) VALUES ('Facture Client', 'F1', 'SOC', 'BON'), ('Facture Client', 'F2', 'SOC', 'MAUVAIS'), ('Avoir Client', 'A1', 'SOC', 'MAUVAIS')");
        // Builds the parameter row: ID is the document type, FILTER a WHERE clause with
        // placeholders, and DISPATCH an optional query that runs the check once per row it
        // returns.
        DataRow Param(string filter, string dispatch = "") => new DataTable { Columns = { "ID", "FILTER", "DISPATCH" }, Rows = { { "Facture Client", filter, dispatch } } }.Rows[0];
        DataRow good = Param("REF_INTERNE = '{REF}'");
        // {REF} is filled from the input row, giving F1, whose customer is valid, so no error
        // table comes back.
        Assert.Null(ConfigApplication.ControlFacturesX([new DataTable { Columns = { "REF" }, Rows = { { "F1" } } }.Rows[0]], good));
        // The filter is rewritten in the parameter row itself, and the document type from ID is
        // appended, so the credit note A1 is never checked.
        Assert.Equal("REF_INTERNE = 'F1' AND TYPE = 'Facture Client'", good[1]);
        DataTable errors = ConfigApplication.ControlFacturesX([], Param("1 = 1"))!;
        // Columns 1 to 6 of the single error: what failed, the bad value, company, document
        // reference, customer code and customer name.
        Assert.Equal("N° TVA Client;FR12;SOC;F2;MAUVAIS;Client mauvais", string.Join(";", errors.Rows.Cast<DataRow>().Single().ItemArray.Skip(1).Take(6)));
        // With DISPATCH, the filter is run once per reference returned by the query, and the test
        // expects two error rows.
        Assert.Equal(2, ConfigApplication.ControlFacturesX([], Param("REF_INTERNE = '{dispatch}'", "SELECT REF_INTERNE FROM ET_GLOBAL"))!.Rows.Count);
        pold.SetParameter("Contrôle FactureX", "false");
        Assert.Null(ConfigApplication.ControlFacturesX([], Param("1 = 1")));
    }

    [Fact]
    public void Company_identifiers_are_checked_and_completed_on_the_tiers()
    {
        // Spaces and dashes are dropped and the letters uppercased before the check; the country
        // code comes back separately.
        Assert.Equal((true, "FR", "FR40303265045"), App.IsValidVatNumber("fr 40-303 265 045"));
        Assert.False(App.IsValidVatNumber("FR12").ok);
        // A Greek number written with GR reports EL, the code the EU VAT system uses for Greece.
        Assert.Equal(("EL", true), (ConfigApplication.IsValidVatNumber("GR123456789").CountryCode, ConfigApplication.IsValidVatNumber("GR123456789").IsValid));
        Assert.True(App.IsValidSiret("732 829 320 00074"));
        // Changing one digit breaks the Luhn checksum of the SIRET.
        Assert.False(App.IsValidSiret("732 829 321 00074"));
        // 13 digits fails on format alone, because a SIRET has 14.
        Assert.False(ConfigApplication.IsValidSiretFormat("7328293200007"));
        Assert.Equal("732829320", ConfigApplication.GetSirenFromSiret("732.829.320.00074"));
        // The French key is (12 + 3 × (SIREN mod 97)) mod 97: 732829320 mod 97 = 43, 12 + 129 =
        // 141, and 141 mod 97 = 44, giving FR44.
        Assert.Equal("FR44732829320", Appli.CompanyInfoProvider.CalculateFrenchVAT("732829320"));
        PolyData pold = Base();
        pold.ExecuteQuery("INSERT TIERS(TIERS, DESIGNATION) VALUES ('CLI', 'Client')");
        DataRow dr = new DataTable { Columns = { "TIERS", "PAYEUR" }, Rows = { { "CLI", "" } } }.Rows[0];
        // A valid SIRET on the row's TIERS fills all three columns, with the SIREN and the VAT
        // number derived from it.
        Assert.True(App.UpdatePolymorphDepotPlateform(dr, "732 829 320 00074", "NO_SIRET"));
        Assert.Equal("73282932000074;732829320;FR44732829320", $"{Scalar("SELECT CONCAT_WS(';', NO_SIRET, NO_SIREN, NO_TVA_INTRACOMMUNAUTAIRE) FROM TIERS WHERE TIERS = 'CLI'")}");
        // An invalid SIRET is refused and returns false.
        Assert.False(ConfigApplication.UpdatePolymorphDepotPlateform(dr, "732 829 321 00074", "NO_SIRET"));
    }

    [Fact]
    public async Task API_is_installed_into_its_folder_and_its_IIS_site_started()
    {
        PolyData pold = Base();
        // The IIS layer records sites in this JSON file, which the last assertion reads.
        Environment.SetEnvironmentVariable("IIS_STANDIN_FILE", F("iis.json"));
        string api = F("api"), src = F("src");
        Directory.CreateDirectory(src);
        File.WriteAllText(Path.Combine(src, "appsettings.json"), "{}");
        File.Delete(Path.Combine(s.Dir, "dl", "LANDEVIK", "LANDEVIKApi.zip"));
        // Replaces the package in the fixture's download folder with an archive holding only
        // appsettings.json.
        ZipFile.CreateFromDirectory(src, Path.Combine(s.Dir, "dl", "LANDEVIK", "LANDEVIKApi.zip"));
        // A leftover subfolder that the install must clear: afterwards the folder holds the
        // package content and nothing else.
        Directory.CreateDirectory(Path.Combine(api, "ancien"));
        pold.SetParameter("Répertoire API", api);
        // The flag is static, so it is reset in finally to keep it from leaking into other tests.
        General.LaunchAppAdmin = true;
        try { await App.InstallAPI(pold.ConnectionString); }
        finally { General.LaunchAppAdmin = false; }
        Assert.Equal(["appsettings.json"], Directory.GetFileSystemEntries(api).Select(Path.GetFileName));
        // The site must be registered under the API folder and in state 1.
        Assert.Contains("\"LANDEVIK_API\":{\"Name\":\"LANDEVIK_API\",\"PhysicalPath\":\"" + api + "\",\"Port\":20032,\"State\":1}", File.ReadAllText(F("iis.json")));
    }

    [Fact]
    public void Base_install_that_cannot_restore_does_not_say_it_is_installed()
    {
        // The server refuses the Windows sign-in of the installer here, so the restore fails
        var console = Console.Out;
        using StringWriter sw = new();
        // Console output is process-wide, so it is captured here and restored in finally.
        Console.SetOut(sw);
        try
        {
            // Both entry points are called with a backup file that does not exist.
            App.InstallBase(F("install"), F("absente.bak"), db.Host, "BASE_ESSAI", DbFixture.Password);
            ConfigApplication.InstallBase(F("install"), F("absente.bak"), db.Host, "BASE_ESSAI", DbFixture.Password);
            // The outcome is written to the console in the background, so the test waits until one
            // outcome message from each call has appeared.
            Until(() => System.Text.RegularExpressions.Regex.Count(sw.ToString(), "installée avec succès|restauration de la base") == 2);
        }
        finally { Console.SetOut(console); }
        Assert.DoesNotContain("installée avec succès", sw.ToString());
        Assert.Equal(2, System.Text.RegularExpressions.Regex.Count(sw.ToString(), "La restauration de la base de données a échoué : "));
    }

    [Fact]
    public void Actions_write_a_query_to_CSV_and_XML_and_a_report_to_PDF_with_its_copy()
    {
        Base();
        // The XML query leaves encoding, header, append and separator empty and adds "racine" and
        // "ligne" as the root and row element names.
        Run(null, Query("SELECT SYS_PARAMETRE, VALEUR FROM SYS_PARAMETRE WHERE SYS_PARAMETRE LIKE 'C%' ORDER BY 1", F("p.csv")),
            ["requête", "", $"Xml¶SELECT SYS_PARAMETRE FROM SYS_PARAMETRE WHERE VALEUR = 'France'¶0¶fichier xml¶'{F("p.xml")}'¶¶¶¶¶racine¶ligne"],
            Report((0, "Liste des paramètres"), (13, $"'{F("liste")}'"), (20, $"'{F("copie/liste.pdf")}'")),
            Report((0, "Liste des paramètres"), (4, "envoi par mail"), (10, "test@pridaren.test"), (13, $"'{F("envoi")}'"), (20, $"'{F("copie/envoi.pdf")}'")),
            Report((0, "Liste des paramètres"), (13, "'x'")));
        // A header line, then rows joined by ";". Carriage returns are removed so the comparison
        // does not depend on line endings.
        Assert.Equal("SYS_PARAMETRE;VALEUR\nCadence;12\nCouleur;Bleu\n", File.ReadAllText(F("p.csv")).Replace("\r", ""));
        Assert.Equal(File.ReadAllBytes(F("envoi.pdf")), File.ReadAllBytes(F("copie/envoi.pdf")));
        Assert.True(File.GetLastWriteTime(General.GetTmpFile("x.pdf")) > DateTime.Now.AddMinutes(-1));
        Assert.Equal("Pays", General.GetXmlElementFromString(File.ReadAllText(F("p.xml")))!.SelectSingleNode("ligne/SYS_PARAMETRE")!.InnerText);
        Assert.StartsWith("%PDF", File.ReadAllText(F("liste.pdf")));
        Assert.Equal(File.ReadAllBytes(F("liste.pdf")), File.ReadAllBytes(F("copie/liste.pdf")));
    }

    [Fact]
    public void Actions_run_while_their_condition_is_true_skip_false_or_inactive_ones_and_stop_on_quit()
    {
        Base();
        // The conditions in order: "1 = 0" and "0" are false, the third action is inactive, the
        // count query returns 1 and so is true, and "SELECT 'quit'" stops the list before the last
        // two actions.
        Run(null, Query("SELECT 1 AS A", F("vide.csv"), "1 = 0"), Query("SELECT 1 AS A", F("non.csv"), "0"), [.. Query("SELECT 1 AS A", F("inactif.csv")), "true"],
            Query("SELECT 1 AS A", F("oui.csv"), "SELECT COUNT(*) FROM SYS_PARAMETRE WHERE VALEUR = 'Bleu'"), Query("SELECT 1 AS A", F("fin"), "SELECT 'quit'"),
            Query("SELECT 1 AS A", F("apres.csv")));
        Assert.Equal(["oui.csv"], Directory.GetFiles(dir).Select(Path.GetFileName));
    }

    [Fact]
    public void Actions_fill_an_Excel_template_and_merge_a_Word_document()
    {
        Base();
        // Creates the template workbook with "Modèle" in A1 of Feuil1, which must survive the
        // merge.
        Export.XlsExport.InsertData(F("modele.xlsx"), new DataTable { Columns = { "T" }, Rows = { { "Modèle" } } }, null, "Feuil1", "A1", null, false);
        using (var word = WordprocessingDocument.Create(F("modele.docx"), DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            word.AddMainDocumentPart().Document = new W.Document(new W.Body(new W.Paragraph(new W.Run(new W.Text("{NOM} = {VALEUR}")))));
        // After the template and output paths, ¦ separates blocks of sheet¶cell¶query. The first
        // block starts at B3 with no header, so its rows in name order fill B3:C5 with Cadence,
        // Couleur and Pays. The empty query at D20 must not break the file, and the count lands in
        // A10.
        Run(null, ["fusion excel", "", $"'{F("modele.xlsx")}'¶'{F("sortie/fusion.xlsx")}'¶1¥Feuil1¶B3¶SELECT SYS_PARAMETRE, VALEUR FROM SYS_PARAMETRE ORDER BY 1¦Feuil1¶D20¶SELECT 1 AS X WHERE 1 = 0¶1¦Feuil1¶A10¶SELECT COUNT(*) AS NB FROM SYS_PARAMETRE¶1"],
            ["publipostage", "", $"'{F("modele.docx")}'¥SELECT SYS_PARAMETRE AS NOM, VALEUR FROM SYS_PARAMETRE WHERE SYS_PARAMETRE LIKE 'C%' ORDER BY 1¥¥'{F("lettre.docx")}'¥Oui"]);
        using (var xls = SpreadsheetDocument.Open(F("sortie/fusion.xlsx"), false))
        {
            var cells = xls.WorkbookPart!.WorksheetParts.First().Worksheet!.Descendants<DocumentFormat.OpenXml.Spreadsheet.Cell>().ToDictionary(c => c.CellReference!.Value!);
            // String cells hold an index into the shared string table, so that index is resolved
            // to read the text.
            string Text(string r) => cells[r].DataType?.Value == DocumentFormat.OpenXml.Spreadsheet.CellValues.SharedString
                ? xls.WorkbookPart.SharedStringTablePart!.SharedStringTable.ElementAt(int.Parse(cells[r].InnerText)).InnerText : cells[r].InnerText;
            Assert.Equal(["Modèle", "Cadence", "12", "Pays", "3"], new[] { "A1", "B3", "C3", "B5", "A10" }.Select(Text));
        }
        using var doc = WordprocessingDocument.Open(F("lettre.docx"), false);
        Assert.Equal(["Cadence = 12", "Couleur = Bleu"], doc.MainDocumentPart!.Document!.Body!.Descendants<W.Text>().Select(t => t.Text));
    }

    [Fact]
    public void Actions_post_a_row_and_files_to_a_REST_service_and_get_them_back()
    {
        Base();
        // The procedure stores the JSON it receives under the parameter 'Reçu', which the test
        // reads back.
        General.Pold.ExecuteQuery("CREATE PROCEDURE Api_Recu @json nvarchar(max) AS INSERT SYS_PARAMETRE(SYS_PARAMETRE, VALEUR) SELECT 'Reçu', @json");
        // A fresh endpoint path, so files stored by the service in earlier runs cannot satisfy the
        // checks.
        string url = s.Url + "/rest/actions-" + Guid.NewGuid().ToString("N")[..6];
        Directory.CreateDirectory(F("envoi"));
        File.WriteAllText(F("envoi/a.txt"), "A");
        File.WriteAllText(F("envoi/b.txt"), "B");
        DataRow row = new DataTable("ESSAI") { Columns = { "JSON" }, Rows = { { """{"nom":"essai"}""" } } }.Rows[0];
        // {{JSON}} in the interpolated string yields {JSON}, which is filled from the JSON column
        // of the input row. The last field sends every .txt file of the folder.
        Run([row], ["api post", "", $"{url}¶cli¶sec¶¶{{JSON}}¶{F("envoi")}/*.txt"]);
        // The post completes in the background, so the download is retried up to 50 times until
        // b.txt appears.
        for (int i = 0; i < 50 && !File.Exists(F("b.txt")); i++, Thread.Sleep(100))
            Run(null, ["api get", "", $"{url}/b.txt¶cli¶sec¶¶¶'{F("b.txt")}'"]);
        Until(() => File.Exists(F("b.txt")) && File.ReadAllText(F("b.txt")) == "B");
        // With a procedure name in place of a target file, the response is passed to Api_Recu; the
        // stored value shows it as a JSON array of the posted rows.
        Run(null, ["api get", "", $"{url}¶cli¶sec¶¶Api_Recu¶"]);
        Until(() => Scalar("SELECT VALEUR FROM SYS_PARAMETRE WHERE SYS_PARAMETRE = 'Reçu'") != null);
        Assert.Equal("B", File.ReadAllText(F("b.txt")));
        Assert.Equal("""[{"nom":"essai"}]""", Scalar("SELECT VALEUR FROM SYS_PARAMETRE WHERE SYS_PARAMETRE = 'Reçu'"));
        // Credentials that the service refuses: no token, nothing posted
        var console = Console.Out;
        using StringWriter sw = new();
        Console.SetOut(sw);
        try
        {
            Run([row], ["api post", "", $"{url}¶cli¶faux¶¶{{JSON}}¶"]);
            Until(() => sw.ToString().Contains("nous ne recevons pas de token"));
            // Only three fields: the action logs an index error to the console instead of
            // throwing, as the last assertion shows.
            Run(null, ["api get", "", $"{url}¶cli¶sec"]);
        }
        finally { Console.SetOut(console); }
        Assert.Contains("[Error] L'action API POST n'est pas correctement paramétrée, nous ne recevons pas de token.", sw.ToString());
        Assert.Contains("[Error] Index was outside the bounds of the array.", sw.ToString());
    }

    [Fact]
    public void Actions_dispatch_a_report_per_row_give_the_messages_back_and_copy_it_by_SFTP()
    {
        Base();
        // The run must leave this static flag false.
        General.StopMessage = false;
        string sftp = $"/srv/pridaren/sftp/app-{Guid.NewGuid():N}";
        // Index 2 is the dispatch query: one report per row, with the key filling {dispatch} in
        // the filter at index 1 and the second column naming the file, which gets .pdf added.
        Run(null, Report((0, "Liste des paramètres"), (1, "SYS_PARAMETRE = '{dispatch}'"), (2, $"SELECT SYS_PARAMETRE, '{F("d ")}' + SYS_PARAMETRE FROM SYS_PARAMETRE WHERE SYS_PARAMETRE LIKE 'C%'"), (4, "export")),
            Report((0, "Liste des paramètres"), (13, $"'{F("envoi.pdf")}'"), (20, $"'sftp://127.0.0.1:2222{sftp};pridaren;MotDePasse1'")));
        Assert.False(General.StopMessage);
        Assert.Equal(["d Cadence.pdf", "d Couleur.pdf", "envoi.pdf"], Directory.GetFiles(dir).Select(Path.GetFileName).Order());
        Assert.Equal(File.ReadAllBytes(F("envoi.pdf")), File.ReadAllBytes(Path.Combine(sftp, "envoi.pdf")));
        Directory.Delete(sftp, true);
        // A PDF per row without a PDF name: each under a name of its own
        DataTable prm = Appli.TablesDefinition.GetPolyReportParams();
        // Loads the ¶-separated values of a report into the parameter table, as the action list
        // would.
        General.LoadDatatableWithStringValue(prm, Report((0, "Liste des paramètres"), (2, "SELECT SYS_PARAMETRE, '' FROM SYS_PARAMETRE WHERE SYS_PARAMETRE LIKE 'C%'"))[2]);
        // With the name column empty, each row still gets a file of its own. The result lists one
        // entry per file separated by \r, so two distinct entries are expected.
        Assert.Equal(2, new Actions().PolyReport(new SmtpImapConnect(), prm.Rows[0], []).Split('\r', StringSplitOptions.RemoveEmptyEntries).Distinct().Count());
    }

    [Fact]
    public void Words_are_translated_in_the_language_of_the_user()
    {
        PolyData pold = Base();
        // The connected login dbo is linked to a user whose language is EN, with one translation
        // for that language.
        pold.ExecuteQuery("INSERT TIERS(TIERS, DESIGNATION, UTILISATEUR_SEQUOIA, LANGUE) SELECT 'DBO', 'dbo', 1, 'EN' INSERT TRADUCTION(LANGUE, MOT, RESULTAT) SELECT 'EN', 'Bonjour', 'Hello'");
        App.LoadTraduction();
        // The lookup ignores case, and a word with no translation comes back unchanged.
        Assert.Equal(["Hello", "Merci"], [App.Traduction("BONJOUR"), App.Traduction("Merci")]);
        // Empty arguments load the whole table into the static cache, so the later change to 'Hi'
        // stays unseen until that entry is reloaded.
        General.LoadTraduction("", "");
        pold.ExecuteQuery("UPDATE TRADUCTION SET RESULTAT = 'Hi'");
        // The language code also matches in lower case, and a language with no entries returns the
        // word as given.
        Assert.Equal(["Hello", "Bonjour"], [General.GetTraduction("bonjour", "en"), General.GetTraduction("Bonjour", "DE")]);
        General.LoadTraduction("Bonjour", "EN");
        Assert.Equal("Hi", General.GetTraduction("Bonjour", "EN"));
        // Clears the static cache so that other tests start without these translations.
        General.DicTraduction = null;
    }

    [Fact]
    public void User_is_created_journal_and_reminders_are_his()
    {
        string name = Sqpx();
        PolyData pold = Base(name);
        // With the link switched on, journal entries record the row's table and key in
        // TABLE_PRINCIPALE and LIEN.
        App.JournalEvtLien = true;
        DataTable tiers = pold.GetDataQuery("SELECT * FROM TIERS", "TIERS")!;
        pold.ExecuteQuery("INSERT TIERS(TIERS, DESIGNATION, UTILISATEUR_SEQUOIA, GROUPE_UTILISATEUR) SELECT 'JEAN', 'jean', 1, 'Compta,Ventes'");
        // Refills the table loaded before the insert, so Rows[0] is the new user.
        pold.GetDataQuery("SELECT * FROM TIERS", "", false, false, false, tiers);
        // The quote in the new value must be stored as is.
        App.InsertJournalEvt("Tiers", "LANGUE", "FR", "O'K", tiers.Rows[0]);
        Assert.Equal("dbo;FR;O'K;TIERS;JEAN", $"{Scalar("SELECT CONCAT_WS(';', UTILISATEUR, ANCIENNE_VALEUR, NOUVELLE_VALEUR, TABLE_PRINCIPALE, LIEN) FROM SYS_JOURNAL_EVT WHERE PELSANEX_ID = 'Tiers'")}");
        Guid lg = Guid.NewGuid();
        pold.ExecuteQuery($"INSERT LG_GLOBALE_CONFIGURE(ID_LG, ID_CONFIGURABLE) SELECT '{lg}', NEWID()");
        DataTable lines = new("LG_GLOBALE") { Columns = { { "ID", typeof(Guid) } }, Rows = { { lg }, { Guid.NewGuid() } } };
        // A line with a configuration entry returns an object whose Id is the line's ID; a line
        // without one returns null.
        Assert.Equal(lg, App.GetInitValueToConfigurateur("LG_GLOBALE", lines.Rows[0])?.Id);
        Assert.Null(App.GetInitValueToConfigurateur("LG_GLOBALE", lines.Rows[1]));
        // Of the four reminders, only the first belongs to the user, is due and is not settled.
        // The second is settled, the third not yet due and the fourth belongs to dbo.
        pold.ExecuteQuery("INSERT TIERS_SUIVI(TIERS, UTILISATEUR, DATE_RAPPEL, SOLDE) VALUES ('JEAN', 'jean', GETDATE() - 1, 0), ('JEAN', 'jean', GETDATE() - 1, 1), ('JEAN', 'jean', GETDATE() + 1, 0), ('JEAN', 'dbo', GETDATE() - 1, 0)");
        Assert.True(App.CreateUser("jean", "Mdp-Jean1", false));
        PolyData jean = new(db.Host, name, "jean", "Mdp-Jean1");
        General.Pold = jean;
        // The groups, stored separated by a comma, come back quoted one by one after the user
        // name. The new login can read all four reminder rows.
        Assert.Equal(["jean", "'jean','Compta','Ventes'", "4"], [jean.Username, jean.UserAndGroups(), $"{jean.GetDataScalar("SELECT COUNT(*) FROM TIERS_SUIVI")}"]);
        // -1 marks "not yet counted", because the count arrives in the background.
        General.NewAction = -1;
        App.TestActionForUser();
        Until(() => General.NewAction >= 0);
        // Only the first reminder counts, as traced above.
        Assert.Equal(1, General.NewAction);
        General.Pold = pold;
        // Creating an existing login again changes its password, so only the new one connects.
        App.CreateUser("jean", "Mdp-Jean2", false);
        Assert.Equal("jean", new PolyData(db.Host, name, "jean", "Mdp-Jean2").Username);
    }
}
