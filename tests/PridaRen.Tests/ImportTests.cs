/*
 * Runs the XML, JSON and tab-separated imports, the procedure script and the print function
 * through both StandardFunctions and Appli.StandardFunctions, so the two versions must give the
 * same results. Import results are read back with PolyData queries on tables that no earlier step
 * creates. Error messages are captured from the console through Output. The "db" collection makes
 * these tests run one at a time with the other database tests, on the connection DbFixture
 * provides.
 */
using System.Data;
using Xunit;

namespace PridaRen.Tests;

// Data import and scripts (J32) on the SQL Server stand-in, both twins of StandardFunctions
[Collection("db")]
public class ImportTests(DbFixture db)
{
    // Messages go to the console (no window): the job's output is read back from there
    internal static string Output(Action job)
    {
        // The current writer is kept so the finally block can put it back even when the job
        // throws; otherwise later output would go to a StringWriter that the using has already
        // disposed.
        var console = Console.Out;
        using StringWriter sw = new();
        Console.SetOut(sw);
        General.StopMessage = false;
        try { job(); }
        finally { Console.SetOut(console); }
        return sw.ToString();
    }

    [Fact]
    public void Imports_answer_bad_input_before_the_base()
    {
        // A GUID file name in the temp folder gives a path that no file has.
        string absent = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.xml");
        // Both versions of each import get the same unparsable text, so their messages are checked
        // the same way.
        var imports = new (Action<string, string> Import, string Malformed)[]
        {
            (StandardFunctions.XmlToTable, "<a><b></a>"), (Appli.StandardFunctions.XmlToTable, "<a><b></a>"),
            (StandardFunctions.JsonToTable, "{\"a\": }"), (Appli.StandardFunctions.JsonToTable, "{\"a\": }"),
        };
        foreach (var (import, malformed) in imports)
        {
            // "<a/>" is valid content, so this message can only come from the empty table name.
            Assert.Contains("nom de table de destination", Output(() => import("<a/>", "")));
            Assert.Contains("n'existe pas", Output(() => import(absent, "T")));
            // Output has no catch, so a malformed document must be reported as a message; an
            // exception would fail the test.
            Assert.Contains("Contenu Incorrect", Output(() => import(malformed, "T")));
        }
    }

    [Fact]
    public void Imports_fill_tables_from_files_and_inline_content()
    {
        var pold = db.Connect();
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(dir);
        var content = new Dictionary<string, string>
        {
            ["xml"] = "<CMD no=\"1\"><CLIENT>Dupont</CLIENT><LIGNE><ART>A;1</ART></LIGNE><LIGNE><ART>B'2</ART></LIGNE></CMD>",
            ["json"] = "[{\"CLIENT\":\"Dupont\",\"ART\":\"A;1\"},{\"CLIENT\":\"Dupont\",\"ART\":\"B'2\"}]",
            ["txt"] = "CLIENT\tART\r\nDupont\tA;1\r\nDupont\tB'2\r\n",
        };
        // One file is written per format, with the same two rows, so each import can run from a
        // path or from the inline text.
        foreach (var (ext, text) in content) File.WriteAllText(Path.Combine(dir, "cmd." + ext), text);
        var twins = new (Action<string, string> Xml, Action<string, string> Json, Action<string, string, string> Xls)[]
        {
            (StandardFunctions.XmlToTable, StandardFunctions.JsonToTable, StandardFunctions.XlsToTable),
            (Appli.StandardFunctions.XmlToTable, Appli.StandardFunctions.JsonToTable, Appli.StandardFunctions.XlsToTable),
        };
        int n = 0;
        foreach (var (xml, json, xls) in twins)
            foreach (bool inline in new[] { false, true })
            {
                // Source makes each import run once from the file and once from the content
                // itself.
                string Source(string ext) => inline ? content[ext] : Path.Combine(dir, "cmd." + ext);
                // The tab-separated text goes through XlsToTable, with "\r\n" as the row
                // separator.
                var imports = new Action<string>[] { t => xml(Source("xml"), t), t => json(Source("json"), t), t => xls(Source("txt"), t, "\r\n") };
                foreach (var import in imports)
                {
                    // n counts across every run, so each import gets a new table: 2 versions × 2
                    // modes × 3 formats give IMP1 to IMP12.
                    string table = $"IMP{++n}";
                    import(table);
                    DataTable dt = pold.GetDataQuery($"SELECT CLIENT, ART FROM {table}")!;
                    // The values hold a ';' and a quote, which must survive both the separators
                    // and SQL quoting; rows are sorted because their order is not checked.
                    Assert.Equal(["Dupont|A;1", "Dupont|B'2"], dt.Rows.Cast<DataRow>().Select(r => $"{r[0]}|{r[1]}").Order());
                }
            }
        // IMP1 is the first XML import, from a file; the no attribute of the root CMD element
        // becomes the CMD_no column.
        Assert.Equal("1", $"{pold.GetDataScalar("SELECT CMD_no FROM IMP1")}");
        // Inline documents joined by "Ð", each read on its own; rows split on the separator given
        foreach (var (xml, json, xls) in twins)
        {
            string table = $"IMP{++n}";
            xml("<LIGNE><ART>A</ART></LIGNE>Ð<LIGNE><ART>B</ART></LIGNE>", table);
            Assert.Equal(["A", "B"], pold.GetDataQuery($"SELECT ART FROM {table}")!.Rows.Cast<DataRow>().Select(r => $"{r[0]}").Order());
            // The table name is assigned inside the call, so the next line queries the same table.
            json("[{\"ART\":\"A\"}]Ð[{\"ART\":\"B\"}]", table = $"IMP{++n}");
            Assert.Contains("B", pold.GetDataQuery($"SELECT ART FROM {table}")!.Rows.Cast<DataRow>().Select(r => $"{r[0]}"));
            xls("CLIENT\tART\nDupont\tA\n", table = $"IMP{++n}", "\n");
            Assert.Equal("Dupont|A", $"{pold.GetDataScalar($"SELECT CLIENT + '|' + ART FROM {table}")}");
        }
        // In the last pass, n-1 is the JSON table, because each pass takes three names in the
        // order xml, json, xls; both inline documents must have landed in it.
        Assert.Equal(["A", "B"], pold.GetDataQuery($"SELECT ART FROM IMP{n - 1}")!.Rows.Cast<DataRow>().Select(r => $"{r[0]}").Order());
        // With no tab and no row separator the text has no columns, and both versions report it.
        Assert.Contains("Données non valide", Output(() => StandardFunctions.XlsToTable("pas de colonnes", "IMP_VIDE", "\r\n")));
        Assert.Contains("Données non valide", Output(() => Appli.StandardFunctions.XlsToTable("pas de colonnes", "IMP_VIDE", "\r\n")));
    }

    [Fact]
    public void GetFlashProcedure_writes_the_procedure_and_its_list()
    {
        var pold = db.Connect();
        // The columns cover text with a quote, int, bit, datetime, decimal and NULL, so each kind
        // of literal in the script is checked.
        pold.ExecuteQuery("CREATE TABLE SYS_LISTE (SYS_LISTE nvarchar(100), CODE nvarchar(50), LIBELLE nvarchar(200), ORDRE int, ACTIF bit, DATE_MAJ datetime, TAUX decimal(5,2))");
        pold.ExecuteQuery("INSERT SYS_LISTE (SYS_LISTE, CODE, LIBELLE, ORDRE, ACTIF, DATE_MAJ, TAUX) VALUES ('PS_TEST', 'A', 'L''un', 1, 1, '2025-01-02 03:04:05', 5.5), ('PS_TEST', 'B', NULL, 2, 0, NULL, NULL)");
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Under fr-FR the decimal separator is a comma, so the expected "5.50" shows that the
        // script formats numbers without the current culture.
        System.Globalization.CultureInfo.CurrentCulture = new("fr-FR");
        pold.ExecuteQuery("CREATE PROCEDURE PS_TEST AS SELECT 1 AS UN");
        pold.ExecuteQuery("CREATE PROCEDURE PS_VIDE AS SELECT 2 AS DEUX");
        try
        {
            foreach (var flash in new Func<PolyData, string[], string>[] { StandardFunctions.GetFlashProcedure, Appli.StandardFunctions.GetFlashProcedure })
            {
                // The empty name sits between two real ones; because the script ends with
                // PS_VIDE's block, the empty name adds nothing after it.
                string script = flash(pold, ["PS_TEST", "", "PS_VIDE"]);
                Assert.Contains("CREATE PROCEDURE PS_TEST AS SELECT 1 AS UN\r\nGO\r\nINSERT SYS_LISTE_ET(SYS_LISTE_ET) \r\nSELECT 'PS_TEST'\r\nGO\r\n", script);
                // Each row of PS_TEST in SYS_LISTE becomes one SELECT joined by UNION ALL: quotes
                // are doubled, bits print as 1/0, decimal(5,2) prints two places and nulls print
                // as NULL.
                Assert.Contains("INSERT SYS_LISTE([SYS_LISTE],[CODE],[LIBELLE],[ORDRE],[ACTIF],[DATE_MAJ],[TAUX])\r\n"
                    + "SELECT 'PS_TEST', 'A', 'L''un', 1, 1, '2025-01-02 03:04:05', 5.50\r\nUNION ALL\r\nSELECT 'PS_TEST', 'B', NULL, 2, 0, NULL, NULL\r\nGO\r\n", script);
                // PS_VIDE has no SYS_LISTE rows, so its block stops after the SYS_LISTE_ET insert.
                Assert.EndsWith("CREATE PROCEDURE PS_VIDE AS SELECT 2 AS DEUX\r\nGO\r\nINSERT SYS_LISTE_ET(SYS_LISTE_ET) \r\nSELECT 'PS_VIDE'\r\nGO\r\n", script);
            }
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
    }

    // Windows' print command, played by a script first on PATH that notes each file it is given
    [Fact]
    public void PrintDocFromSQLString_prints_each_file_once()
    {
        var pold = db.Connect();
        string dir = Directory.CreateTempSubdirectory("pridaren-print").FullName, log = Path.Combine(dir, "print.log"), path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // The script appends its first argument to the log, one line per call, so the log counts
        // the files printed.
        File.WriteAllText(Path.Combine(dir, "print"), $"#!/bin/sh\necho \"$1\" >> '{log}'\n");
        File.SetUnixFileMode(Path.Combine(dir, "print"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.WriteAllText(Path.Combine(dir, "a.txt"), "a");
        File.WriteAllText(Path.Combine(dir, "b c.txt"), "b");
        // ':' is the Unix PATH separator; putting dir first makes "print" resolve to the script.
        Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
        try
        {
            foreach (var print in new Action<PolyData, string>[] { StandardFunctions.PrintDocFromSQLString, Appli.StandardFunctions.PrintDocFromSQLString })
            {
                File.Delete(log);
                // The query returns one file and one mask, which together give a.txt twice and "b
                // c.txt" once, the space kept inside a single argument.
                print(pold, $"SELECT '{dir}/a.txt' UNION ALL SELECT '{dir}/*.txt'");
                // Polls up to 50 × 100 ms for three lines, since the print calls may finish after
                // the function returns.
                for (int i = 0; i < 50 && (!File.Exists(log) || File.ReadAllLines(log).Length < 3); i++)
                    Thread.Sleep(100);
                // The extra half second lets any late fourth line reach the log before the exact
                // comparison.
                Thread.Sleep(500);
                Assert.Equal([$"{dir}/a.txt", $"{dir}/a.txt", $"{dir}/b c.txt"], File.ReadAllLines(log).Order());
            }
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
