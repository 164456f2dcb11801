/*
 * Integration tests of the grid layer (PelsanexFunctions, PolyGridFunctions, PolyColumn,
 * PolyCellFormat and PolyDataRows), each run against a fresh database obtained from the shared
 * DbFixture. Schema creates that database from the embedded update script, stores the Grid
 * definition under the id 'Lignes' and seeds a document with optional lines. The tests then call
 * the functions with DataRows read back from the database and check both the rows in memory and
 * what the server saved. Messages from General.ShowMsg are captured through the console by
 * Messages. The culture is switched to fr-FR inside Schema and restored in Dispose, which xUnit
 * calls after each test.
 */
using System.Data;
using System.Globalization;
using System.Xml;
using PridaRen.Appli;
using PridaRen.Pelsanex;
using Xunit;

namespace PridaRen.Tests;

// Grid engine (J27), column and cell model (J28), master/detail refresh (J29) on the SQL Server stand-in,
// with the real schema and a grid definition in PELSANEX3; the ERP runs under fr-FR
[Collection("db")]
public class GridTests(DbFixture db) : IDisposable
{
    /// <summary>
    /// Read when the class instance is created, before Schema changes it; xUnit makes one instance
    /// per test, so each test restores the culture it started with.
    /// </summary>
    private readonly CultureInfo culture = CultureInfo.CurrentCulture;
    public void Dispose() => CultureInfo.CurrentCulture = culture;

    /// <summary>
    /// The grid shared by the tests. ARTICLE is upper-cased. QUANTITE defaults to 3 and rejects
    /// negative values through a test formula on {NEWVALUE}. DESIGNATION has a default that reads
    /// {ARTICLE} and is marked secure. The &lt; is escaped because it sits inside an XML attribute.
    /// </summary>
    const string Grid = """
        <pelsanex><head><tablemain>LG_GLOBALE</tablemain></head><polygrid><columns>
          <column field="{ARTICLE}" title="Article" upper="true" />
          <column field="{QUANTITE}" defaultvalue="3" testvalue="IIF({NEWVALUE} &lt; 0, 'Quantité négative', '')" />
          <column field="{DESIGNATION}" defaultvalue="'Ligne ' + '{ARTICLE}'" secure="true" />
        </columns></polygrid></pelsanex>
        """;

    /// <summary>
    /// Key of the seeded document D1. Each test instance gets its own key, and the tests check
    /// parent links and saved values against it.
    /// </summary>
    private readonly Guid et = Guid.NewGuid();

    // A database with the schema, the grid 'Lignes', a document D1 and its lines A1..A<lines> (LIGNE = QUANTITE = i)
    private PolyData Schema(int lines = 0)
    {
        // Set before any value is parsed or saved, so French entries such as 1 234,50 and
        // 31/01/2026 are read as the tests expect.
        CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
        // A unique database name for each call keeps tests from seeing each other's rows.
        var pold = db.Connect("SQPX_" + Guid.NewGuid().ToString("N")[..8]);
        // Runs the schema script embedded as a resource, which creates the tables used by every
        // test.
        pold.ExecuteQueries(General.GetStringOfResource("Update_DataBase.SQL"), false, 0, "Update_DataBase.SQL");
        // Apostrophes in the grid XML are doubled so the SQL literal stays intact.
        pold.ExecuteQuery("INSERT PELSANEX3 (ID, XML) VALUES ('Lignes', '" + Grid.Replace("'", "''") + "')");
        pold.ExecuteQuery($"INSERT ET_GLOBAL (ID, TYPE, REF_INTERNE, TIERS) VALUES ('{et}', 'Devis', 'D1', 'T1')");
        // Line i gets LIGNE = i, ARTICLE = Ai and QUANTITE = i, so Schema(2) gives A1 with
        // quantity 1 and A2 with quantity 2.
        for (int i = 1; i <= lines; i++)
            pold.ExecuteQuery($"INSERT LG_GLOBALE (ID_ET, LIGNE, ARTICLE, QUANTITE) VALUES ('{et}', {i}, 'A{i}', {i})");
        // Set before each test; the journal checks below expect LIEN to hold the key of the
        // changed row.
        App.JournalEvtLien = true;
        return pold;
    }

    private static XmlDocument Xml(string xml) { XmlDocument xd = new(); xd.LoadXml(xml); return xd; }
    /// <summary>
    /// The tripled braces in the interpolated string produce literal braces, so QUANTITE looks for
    /// the attribute value {QUANTITE}.
    /// </summary>
    private static XmlElement Col(XmlDocument xd, string field) => (XmlElement)xd.SelectSingleNode($"//column[@field='{{{field}}}']")!;
    /// <summary>
    /// Turns the rows into a list so tests can use LINQ and compare sequences.
    /// </summary>
    private static List<DataRow> Rows(DataTable dt) => dt.Rows.Cast<DataRow>().ToList();

    // Messages of General.ShowMsg written while the action runs
    private static string Messages(Action action)
    {
        // Console output is redirected to a StringWriter and restored in finally even if the
        // action throws, so later tests write to the real console again.
        var old = Console.Out;
        var sw = new StringWriter();
        Console.SetOut(sw);
        try { action(); } finally { Console.SetOut(old); }
        return sw.ToString();
    }

    [Fact]
    public void GetNewDataRow_gives_defaults_a_guid_key_and_parent_links_in_both_twins()
    {
        var pold = Schema(1);
        DataTable dte = pold.GetDataQuery("SELECT * FROM ET_GLOBAL", "ET_GLOBAL")!;
        DataTable dt = pold.GetDataQuery("SELECT * FROM LG_GLOBALE", "LG_GLOBALE")!;
        XmlElement grid = Xml(Grid).DocumentElement!;
        List<DataRow> rDatas = [dte.Rows[0], dt.Rows[0]];
        // Both implementations run on the same inputs. ID¶ID_ET copies the parent's ID into the
        // new row's ID_ET. The defaults are computed from rDatas, so 'Ligne ' + '{ARTICLE}' reads
        // A1 from the existing line, since the new row has no article yet.
        foreach (var dr in new[] { PelsanexFunctions.GetNewDataRow(dt, grid, null, dte.Rows[0], "ID¶ID_ET", rDatas), PolyGridFunctions.GetNewDataRow(dt, grid, null, dte.Rows[0], "ID¶ID_ET", rDatas) })
        {
            Assert.NotEqual(Guid.Empty, dr["ID"]);
            Assert.Equal(et, dr["ID_ET"]);
            // The default arrives as the decimal 3m, matching the column type rather than the text
            // of the attribute.
            Assert.Equal(3m, dr["QUANTITE"]);
            Assert.Equal("Ligne A1", dr["DESIGNATION"]);
        }
        // A copy gets a new key, today's creation date and no modification
        dt.Rows[0]["DATE_MODIFICATION"] = DateTime.Today;
        // DATE_MODIFICATION is filled just before, so the DBNull check proves the copy clears it
        // rather than inheriting an empty value.
        DataRow copy = PelsanexFunctions.GetNewDataRow(dt, null, dt.Rows[0], null, null, null);
        Assert.NotEqual(dt.Rows[0]["ID"], copy["ID"]);
        Assert.Equal("A1", copy["ARTICLE"]);
        Assert.Equal(DBNull.Value, copy["DATE_MODIFICATION"]);
        Assert.Equal(DateTime.Today, ((DateTime)copy["DATE_CREATION"]).Date);
    }

    [Fact]
    public async Task ValueValidate_saves_journals_and_refuses_bad_or_missing_values()
    {
        var pold = Schema();
        DataTable dte = pold.GetDataQuery("SELECT * FROM ET_GLOBAL", "ET_GLOBAL")!;
        DataTable dt = pold.GetDataQuery("SELECT * FROM LG_GLOBALE", "LG_GLOBALE")!;
        XmlDocument xd = Xml(Grid);
        List<DataRow> rDatas = [dte.Rows[0]];
        DataRow dr = PelsanexFunctions.GetNewDataRow(dt, xd.DocumentElement, null, dte.Rows[0], "ID¶ID_ET", rDatas);
        rDatas.Add(dr);
        // Good value: upper case, the default that reads {ARTICLE} follows, the new row is inserted
        Assert.Equal(PelsanexFunctions.ValueValidateResult.Ok, await PelsanexFunctions.ValueValidate("a1", "Lignes", dr, "ARTICLE", Col(xd, "ARTICLE"), rDatas));
        Assert.Equal("Ligne A1", pold.GetDataScalar($"SELECT DESIGNATION FROM LG_GLOBALE WHERE ID = '{dr["ID"]}' AND ARTICLE = 'A1'"));
        // A secure column writes the journal, linked to the row's key
        Assert.Equal(PelsanexFunctions.ValueValidateResult.Ok, await PelsanexFunctions.ValueValidate("Texte", "Lignes", dr, "DESIGNATION", Col(xd, "DESIGNATION"), rDatas));
        // One concatenated scalar checks the old value, new value, link and table of the single
        // journal entry.
        Assert.Equal($"Ligne A1>Texte>{dr["ID"]}>LG_GLOBALE", pold.GetDataScalar("SELECT ANCIENNE_VALEUR + '>' + NOUVELLE_VALEUR + '>' + LIEN + '>' + TABLE_PRINCIPALE FROM SYS_JOURNAL_EVT WHERE PELSANEX_ID = 'Lignes'"));
        // Numbers: a formula is computed, a word and a value failing the test formula are refused
        XmlElement qte = Col(xd, "QUANTITE");
        // 2*3 is evaluated to 6 before saving. The later check that 6 is still stored shows the
        // two refused values were never written.
        Assert.Equal(PelsanexFunctions.ValueValidateResult.Ok, await PelsanexFunctions.ValueValidate("2*3", "Lignes", dr, "QUANTITE", qte, rDatas));
        Assert.Equal(PelsanexFunctions.ValueValidateResult.Error, await PelsanexFunctions.ValueValidate("abc", "Lignes", dr, "QUANTITE", qte, rDatas));
        var r = PelsanexFunctions.ValueValidateResult.Ok;
        // Run synchronously inside Messages so the text returned by the test formula is captured;
        // Result waits for the task.
        string msg = Messages(() => r = PelsanexFunctions.ValueValidate("-2", "Lignes", dr, "QUANTITE", qte, rDatas).Result);
        Assert.Equal(PelsanexFunctions.ValueValidateResult.Error, r);
        Assert.Contains("Quantité négative", msg);
        Assert.Equal(6m, pold.GetDataScalar($"SELECT QUANTITE FROM LG_GLOBALE WHERE ID = '{dr["ID"]}'"));
        // aftervalidation receives the typed text as it is, alone or inside a string
        XmlElement after = Xml("<column field=\"{DESIGNATION}\" aftervalidation=\"UPDATE ET_GLOBAL SET REF_EXTERNE = '{NEWVALUE}', E_MAIL = 'à {NEWVALUE}' WHERE ID = '{ID_ET}'\" />").DocumentElement!;
        // The typed text contains an apostrophe, yet the update runs and stores it intact both as
        // the whole literal and inside a longer one.
        Assert.Equal(PelsanexFunctions.ValueValidateResult.Ok, await PelsanexFunctions.ValueValidate("L'Isle", "Lignes", dr, "DESIGNATION", after, rDatas));
        Assert.Equal("L'Isle|à L'Isle", pold.GetDataScalar($"SELECT REF_EXTERNE + '|' + E_MAIL FROM ET_GLOBAL WHERE ID = '{et}'"));
        // Several rows selected: beforevalidation reads each row and its result is saved in each
        pold.ExecuteQuery($"INSERT LG_GLOBALE (ID_ET, LIGNE, ARTICLE) VALUES ('{et}', 2, 'B2')");
        DataTable two = pold.GetDataQuery("SELECT * FROM LG_GLOBALE ORDER BY ARTICLE", "LG_GLOBALE")!;
        XmlElement before = Xml("<column field=\"{DESIGNATION}\" beforevalidation=\"'{NEWVALUE} ' + '{ARTICLE}'\" />").DocumentElement!;
        // The last list holds the selected rows. The formula is evaluated for each of them, so
        // each row gets its own article after the typed text.
        Assert.Equal(PelsanexFunctions.ValueValidateResult.Ok, await PelsanexFunctions.ValueValidate("l'x", "Lignes", two.Rows[0], "DESIGNATION", before, [dte.Rows[0], two.Rows[0]], null, Rows(two)));
        Assert.Equal(["l'x A1", "l'x B2"], Rows(pold.GetDataQuery("SELECT DESIGNATION FROM LG_GLOBALE ORDER BY ARTICLE")!).Select(r => r[0]));
        // A component inserted under the first one takes the next position; the first one keeps its own
        pold.ExecuteQuery("INSERT NOMENCLATURE (ARTICLE, COMPOSANT, SOUS_ORDRE) VALUES ('P', 'C1', 1), ('P', 'C2', 2)");
        // The extra __ArboView and ARTICLE_BASE columns give the rows the shape of a tree view.
        // The row passed as the last argument is the component the new one is inserted under.
        DataTable nm = pold.GetDataQuery("SELECT *, '001' __ArboView, ARTICLE ARTICLE_BASE FROM NOMENCLATURE ORDER BY SOUS_ORDRE", "NOMENCLATURE")!;
        DataRow nr = PelsanexFunctions.GetNewDataRow(nm, null, null, null, null, null);
        nr["NOMENCLATURE"] = Guid.NewGuid();
        nr["ARTICLE_BASE"] = "P";
        // C9 takes SOUS_ORDRE 2 and C2 is pushed from 2 to 3, while C1 keeps 1.
        Assert.Equal(PelsanexFunctions.ValueValidateResult.Ok, await PelsanexFunctions.ValueValidate("C9", "Arbo", nr, "COMPOSANT", Xml("<column field=\"{COMPOSANT}\" />").DocumentElement!, [nr], null, null, nm.Rows[0]));
        Assert.Equal(["C1:1", "C9:2", "C2:3"], Rows(pold.GetDataQuery("SELECT COMPOSANT, SOUS_ORDRE FROM NOMENCLATURE ORDER BY SOUS_ORDRE, COMPOSANT")!).Select(r => $"{r[0]}:{r[1]}"));
        // A required column (ET_GLOBAL.TYPE is NOT NULL) left empty: the new row is neither added nor saved
        DataRow doc = PelsanexFunctions.GetNewDataRow(dte, null, null, null, null, null);
        // The Detached state and the count of 1, only D1, confirm that nothing reached the table.
        Assert.Equal(PelsanexFunctions.ValueValidateResult.RequiredValue, await PelsanexFunctions.ValueValidate("D2", "Docs", doc, "REF_INTERNE", Xml("<column field='{REF_INTERNE}'/>").DocumentElement!, [doc]));
        Assert.Equal(DataRowState.Detached, doc.RowState);
        Assert.Equal(1, pold.GetDataScalar("SELECT COUNT(*) FROM ET_GLOBAL"));
        // Text pasted into typed columns: French number and date
        dr = dte.Rows[0];
        XmlElement any = Xml("<column />").DocumentElement!;
        // Under fr-FR a space groups thousands and a comma marks decimals; the date is read as
        // day/month/year.
        Assert.Equal(PelsanexFunctions.ValueValidateResult.Ok, await PelsanexFunctions.ValueValidate("1 234,50", "Docs", dr, "MONTANT_HT", any, [dr]));
        Assert.Equal(PelsanexFunctions.ValueValidateResult.Ok, await PelsanexFunctions.ValueValidate("31/01/2026", "Docs", dr, "DATE_ECHEANCE", any, [dr]));
        // CONVERT style 120 prints yyyy-mm-dd, so the expected text does not depend on the server
        // language.
        Assert.Equal("1234.50 2026-01-31", pold.GetDataScalar("SELECT CONVERT(nvarchar(20), MONTANT_HT) + ' ' + CONVERT(nvarchar(10), DATE_ECHEANCE, 120) FROM ET_GLOBAL"));
    }

    [Fact]
    public void ControlDefaultValueAfterValidate_recomputes_only_defaults_reading_the_field_in_both_twins()
    {
        var pold = Schema(1);
        DataTable dt = pold.GetDataQuery("SELECT * FROM LG_GLOBALE", "LG_GLOBALE")!;
        XmlDocument xd = Xml(Grid);
        DataRow dr = dt.Rows[0];
        dr["ARTICLE"] = "B7";
        // Validating LIGNE recomputes nothing. Neither default reads LIGNE: QUANTITE keeps 1 and
        // DESIGNATION stays empty.
        PelsanexFunctions.ControlDefaultValueAfterValidate(xd, dr, "LIGNE", [dr]);
        Assert.Equal(1m, dr["QUANTITE"]);
        Assert.Equal(DBNull.Value, dr["DESIGNATION"]);
        // DESIGNATION's default reads {ARTICLE}, so it follows the new article, while QUANTITE's
        // constant default is left alone.
        PelsanexFunctions.ControlDefaultValueAfterValidate(xd, dr, "ARTICLE", [dr]);
        Assert.Equal("Ligne B7", dr["DESIGNATION"]);
        dr["ARTICLE"] = "C8";
        // PolyGridFunctions gives the same results on the same row.
        PolyGridFunctions.ControlDefaultValueAfterValidate(xd, dr, "ARTICLE", [dr]);
        Assert.Equal("Ligne C8", dr["DESIGNATION"]);
        Assert.Equal(1m, dr["QUANTITE"]);
        // A default of a field of another table (the document's cell) is left to that table's rows
        xd = Xml(Grid.Replace("</columns>", "</columns><polyrows><row><cell field=\"{REF_INTERNE}\" defaultvalue=\"'D-' + '{ARTICLE}'\" /></row></polyrows>"));
        dr["ARTICLE"] = "D9";
        PelsanexFunctions.ControlDefaultValueAfterValidate(xd, dr, "ARTICLE", [dr]);
        Assert.Equal("Ligne D9", dr["DESIGNATION"]);
        dr["ARTICLE"] = "E1";
        PolyGridFunctions.ControlDefaultValueAfterValidate(xd, dr, "ARTICLE", [dr]);
        Assert.Equal("Ligne E1", dr["DESIGNATION"]);
    }

    [Fact]
    public async Task DeleteRecord_keeps_settled_rows_and_stops_at_maxDelete()
    {
        var pold = Schema();
        // Only S0 is settled (SOLDE 1); S1 to S4 are not.
        for (int i = 0; i < 5; i++)
            pold.ExecuteQuery($"INSERT TIERS_SUIVI (TIERS, OBJET, SOLDE) VALUES ('T1', 'S{i}', {(i == 0 ? 1 : 0)})");
        DataTable dt = pold.GetDataQuery("SELECT *, CAST(0 AS bit) __SOLDE FROM TIERS_SUIVI ORDER BY OBJET", "TIERS_SUIVI")!;
        // With a limit of 2, the call warns that settled rows stay and stops after two deletions:
        // S1 and S2 go, S3 and S4 remain, and each deletion writes one journal entry.
        string msg = Messages(() => PelsanexFunctions.DeleteRecord("Suivi", 2, Rows(dt)).Wait());
        Assert.Contains("lignes soldées ne seront pas supprimées", msg);
        Assert.Contains("maximum d'enregistrement autorisé à supprimer est de 2", msg);
        Assert.Equal(["S0", "S3", "S4"], Rows(pold.GetDataQuery("SELECT OBJET FROM TIERS_SUIVI ORDER BY OBJET")!).Select(r => r[0]));
        Assert.Equal(2, pold.GetDataScalar("SELECT COUNT(*) FROM SYS_JOURNAL_EVT WHERE NOM_CHAMP = 'Suppression Enregistrement'"));
        // Rows deleted by the first call are detached in the table and are filtered out. With a
        // limit of 5, the rest of the unsettled rows go, leaving only S0.
        Assert.True(await PelsanexFunctions.DeleteRecord("Suivi", 5, Rows(dt).Where(r => r.RowState != DataRowState.Detached).ToList()));
        Assert.Equal("S0", pold.GetDataScalar("SELECT OBJET FROM TIERS_SUIVI"));
    }

    [Fact]
    public void DragDropRow_runs_the_DragDrop_procedure_of_the_table()
    {
        var pold = Schema(4);
        DataTable dt = pold.GetDataQuery("SELECT * FROM LG_GLOBALE ORDER BY LIGNE", "LG_GLOBALE")!;
        // Dropping A1 on the third row at position 3 gives A2, A3, A1, A4: the rows it passes over
        // move up by one.
        PelsanexFunctions.DragDropRow(dt, [dt.Rows[0]], dt.Rows[2], 3, "Lignes");
        Assert.Equal(["A2", "A3", "A1", "A4"], Rows(pold.GetDataQuery("SELECT ARTICLE FROM LG_GLOBALE ORDER BY LIGNE")!).Select(r => r[0]));
        // The table is not read again, so Rows[3] and Rows[1] are still A4 and A2. Moving A4 to
        // position 1 pushes the others down.
        PelsanexFunctions.DragDropRow(dt, [dt.Rows[3]], dt.Rows[1], 1, "Lignes");
        Assert.Equal(["A4", "A2", "A3", "A1"], Rows(pold.GetDataQuery("SELECT ARTICLE FROM LG_GLOBALE ORDER BY LIGNE")!).Select(r => r[0]));
    }

    [Fact]
    public async Task Undo_and_redo_restore_saved_values_and_stop_at_the_end()
    {
        var pold = Schema(1);
        DataTable dt = pold.GetDataQuery("SELECT * FROM LG_GLOBALE", "LG_GLOBALE")!;
        XmlElement qte = Col(Xml(Grid), "QUANTITE");
        DataRow dr = dt.Rows[0];
        // Starts an empty history under the key 'Undo', the same id then passed to ValueValidate
        // so that its changes are recorded.
        PelsanexFunctions.UndoRedoInit("Undo");
        await PelsanexFunctions.ValueValidate("5", "Undo", dr, "QUANTITE", qte, [dr]);
        await PelsanexFunctions.ValueValidate("7", "Undo", dr, "QUANTITE", qte, [dr]);
        object Saved() => pold.GetDataScalar("SELECT QUANTITE FROM LG_GLOBALE")!;
        // true means undo. Each undo restores the value saved before the last change: 7 gives 5,
        // then 5 gives 1, the seeded quantity.
        PelsanexFunctions.UndoRedoValueValidate("Undo", true);
        Assert.Equal(5m, Saved());
        PelsanexFunctions.UndoRedoValueValidate("Undo", true);
        Assert.Equal(1m, Saved());
        Assert.False(PelsanexFunctions.UndoRedoIsPossible("Undo", true));
        // The redo after this call still gives 5, showing that an undo with nothing left changes
        // nothing.
        PelsanexFunctions.UndoRedoValueValidate("Undo", true);  // nothing left to undo
        PelsanexFunctions.UndoRedoValueValidate("Undo", false);
        Assert.Equal(5m, Saved());
        // Redo updates both the saved value and the row in memory.
        Assert.Equal(5m, dr["QUANTITE"]);
        Assert.True(PelsanexFunctions.UndoRedoIsPossible("Undo", true));
    }

    [Fact]
    public void CopyDatas_then_PasteDatasFromDtCopy_into_another_document()
    {
        var pold = Schema(2);
        DataTable dt = pold.GetDataQuery("SELECT * FROM LG_GLOBALE ORDER BY LIGNE", "LG_GLOBALE")!;
        // The grid marks each new line by flipping LineFeed, starting with true
        var cells = Rows(dt).SelectMany(r => new[] { new Pelsanex.PolyGridCopyCell(r == dt.Rows[0], r, "ARTICLE", "Article"), new Pelsanex.PolyGridCopyCell(r == dt.Rows[0], r, "DESIGNATION", "Désignation") }).ToList();
        dt.Rows[1]["DESIGNATION"] = "Deux\tmots";
        // With both flags true the text has a title line and tab-separated values. An empty value
        // gives an empty field, and a value containing a tab is put in quotes.
        string text = $"{PelsanexFunctions.CopyDatas(cells, true, true)}";
        Assert.Equal("Article\tDésignation\r\nA1\t\r\nA2\t\"Deux\tmots\"".Replace("\r\n", Environment.NewLine), text);
        // Text counts as a table only when it has tabs and every line has the same number of them;
        // A1\nA2 has none and the last sample has unequal counts.
        Assert.True(PelsanexFunctions.DataIsTable("Article\tDésignation\nA1\t\n"));
        Assert.False(PelsanexFunctions.DataIsTable("A1\nA2"));
        Assert.False(PelsanexFunctions.DataIsTable("A\tB\nC\tD\tE"));
        // This call cuts: the value is returned, the cell is emptied, and General.DtCopy stays
        // unset.
        Assert.Equal("A1", PelsanexFunctions.CopyDatas([cells[0]], false, false, true));
        Assert.Equal(DBNull.Value, dt.Rows[0]["ARTICLE"]);
        Assert.Null(General.DtCopy);
        // A field the row does not have yields null.
        Assert.Null(PelsanexFunctions.CopyDatas([new Pelsanex.PolyGridCopyCell(true, dt.Rows[1], "TITRE", "Titre")]));
        // This call fills General.DtCopy, which PasteDatasFromDtCopy reads and then clears.
        PelsanexFunctions.CopyDatas(cells, false, true);
        Guid et2 = Guid.NewGuid();
        pold.ExecuteQuery($"INSERT ET_GLOBAL (ID, TYPE, REF_INTERNE) VALUES ('{et2}', 'Devis', 'D2')");
        DataTable dte = pold.GetDataQuery($"SELECT * FROM ET_GLOBAL WHERE ID = '{et2}'", "ET_GLOBAL")!;
        DataTable dt2 = pold.GetDataQuery($"SELECT * FROM LG_GLOBALE WHERE ID_ET = '{et2}'", "LG_GLOBALE")!;
        bool pasted = false;
        // Pasting adds one line per copied row under the second document, linked through ID¶ID_ET,
        // and reports its progress as (2/2) (100%).
        Assert.Contains("(2/2) (100%)", Messages(() => pasted = PelsanexFunctions.PasteDatasFromDtCopy(dt2, null, dte.Rows[0], "ID¶ID_ET", [dte.Rows[0]])));
        Assert.True(pasted);
        Assert.Null(General.DtCopy);
        // The pasted lines have no LIGNE. The first is empty because its article was cut earlier
        // and its designation was empty; the second is A2 with the tabbed text.
        Assert.Equal(",A2Deux\tmots", string.Join(",", Rows(pold.GetDataQuery($"SELECT ARTICLE, DESIGNATION FROM LG_GLOBALE WHERE ID_ET = '{et2}' AND LIGNE IS NULL ORDER BY ARTICLE")!).Select(r => $"{r[0]}{r[1]}")));
        // Two seeded lines plus two pasted lines, each with its own key.
        Assert.Equal(4, pold.GetDataScalar("SELECT COUNT(DISTINCT ID) FROM LG_GLOBALE"));
    }

    [Fact]
    public void GetFilter_builds_text_number_and_date_filters_that_the_server_runs()
    {
        var pold = Schema();
        // The apostrophe in F'20 is doubled inside the SQL literal.
        pold.ExecuteQuery($"INSERT ET_GLOBAL (ID, TYPE, REF_INTERNE, MONTANT_HT, DATE_PIECE, XML) VALUES (NEWID(), 'Devis', 'F''20', 10.5, '2026-01-31 10:00', NULL), (NEWID(), 'Devis', 'D20', 8, '2026-02-01', NULL)");
        // D1 is moved to 2025 so the 2026 date filters do not pick it up.
        pold.ExecuteQuery($"UPDATE ET_GLOBAL SET DATE_PIECE = '2025-06-01' WHERE ID = '{et}'");
        DataTable dt = pold.GetDataQuery("SELECT * FROM ET_GLOBAL", "ET_GLOBAL")!;
        // Each filter is run by the server, which proves the generated SQL is valid and not merely
        // the expected text.
        string Refs(Dictionary<string, object> filters) =>
            string.Join(",", Rows(pold.GetDataQuery("SELECT REF_INTERNE FROM ET_GLOBAL WHERE " + PelsanexFunctions.GetFilter(filters, dt, null) + " ORDER BY REF_INTERNE")!).Select(r => r[0]));
        // *2 matches 2 anywhere in the reference, giving D20 and F'20 but not D1. A DBNull value
        // and a column missing from dt do not narrow the result.
        Assert.Equal("D20,F'20", Refs(new() { ["REF_INTERNE"] = "*2", ["TYPE"] = DBNull.Value, ["ABSENT"] = "x" }));
        // Plain text matches as a prefix, and the apostrophe does not break the query.
        Assert.Equal("F'20", Refs(new() { ["REF_INTERNE"] = "F'" }));
        // An operator followed by a French decimal comma: 10.5 passes, 8 does not.
        Assert.Equal("F'20", Refs(new() { ["MONTANT_HT"] = ">=10,5" }));
        // A date alone covers the whole day, so 31 January at 10:00 matches.
        Assert.Equal("F'20", Refs(new() { ["DATE_PIECE"] = "31/01/2026" }));
        // With an operator, only the date of 1 February and later is kept.
        Assert.Equal("D20", Refs(new() { ["DATE_PIECE"] = ">=01/02/2026" }));
        // A SPLIT_FILTER table filters on its selected values only, here 10.5.
        DataTable split = new("SPLIT_FILTER") { Columns = { { "VALEUR", typeof(decimal) }, { "SELECTED", typeof(bool) } } };
        split.Rows.Add(10.5m, true);
        split.Rows.Add(8m, false);
        Assert.Equal("F'20", Refs(new() { ["MONTANT_HT"] = split }));
        // With no filter values, the extra conditions passed in are returned as they stand.
        Assert.Equal("REF_INTERNE = 'D1'", PelsanexFunctions.GetFilter(new(), dt, ["REF_INTERNE = 'D1'"]));
        // The text is split at % into successive LIKE conditions, the first as a prefix and the
        // later ones found anywhere, with apostrophes doubled. Empty text gives an empty string.
        Assert.Equal("[F] LIKE 'a%' AND [F] LIKE '%b''c%'", PelsanexFunctions.GetStringFilter("a%b'c", "F"));
        Assert.Equal("", PelsanexFunctions.GetStringFilter("", "F"));
    }

    [Fact]
    public void GetDedoubleValue_counts_each_value_in_both_twins()
    {
        DataTable dt = new() { Columns = { "UNITE" } };
        foreach (var u in new[] { "kg", "KG", "m", null }) dt.Rows.Add(u);
        // PelsanexFunctions counts without regard to case and starts with a row counting the
        // non-null values (3). A null is listed as an empty value.
        var d = PelsanexFunctions.GetDedoubleValue(Rows(dt), "UNITE");
        Assert.Equal(["N'est pas nul:3", "kg:2", "m:1", ":1"], Rows(d).Select(r => $"{r["VALUE"]}:{r["OCCURS"]}"));
        // PolyGridFunctions keeps kg and KG apart and has no row for non-null values.
        d = PolyGridFunctions.GetDedoubleValue(Rows(dt), "UNITE");
        Assert.Equal(["kg:1", "KG:1", "m:1", ":1"], Rows(d).Select(r => $"{r["VALUE"]}:{r["OCCURS"]}"));
    }

    [Fact]
    public void WashDtUser_and_ClearDt_keep_known_users_and_set_properties()
    {
        var pold = Schema();
        // Creates a user jean, a group Compta held in TIERS and a group Vente held in SYS_LISTE.
        pold.ExecuteQuery("INSERT TIERS (TIERS, DESIGNATION, UTILISATEUR_SEQUOIA) VALUES ('U1', 'jean', 1) INSERT TIERS (TIERS, DESIGNATION, TYPE) VALUES ('G1', 'Compta', 'Groupe Utilisateur') INSERT SYS_LISTE (SYS_LISTE, VALEUR) VALUES ('Groupe Utilisateur', 'Vente')");
        DataTable dt = new() { Columns = { "UTILISATEUR", "NON_VISIBLE", "LECTURE_SEULE", "TOUJOURS_ACTIF", "VALEUR_DEFAUT" } };
        foreach (var u in new[] { "dbo", "jean", "Compta", "Vente", "inconnu", "" }) dt.Rows.Add(u, "", "", "", "");
        // dbo, the user and both kinds of group are kept; the unknown name and the empty one are
        // removed.
        PelsanexFunctions.WashDtUser(dt);
        Assert.Equal(["dbo", "jean", "Compta", "Vente"], Rows(dt).Select(r => r[0]));
        dt.Rows[0]["VALEUR_DEFAUT"] = "x";
        dt.Rows[1]["NON_VISIBLE"] = "True";
        dt.Rows[2]["TOUJOURS_ACTIF"] = "true";
        var nv = dt.Copy();
        // On a copy, only the row whose NON_VISIBLE is set, jean, remains.
        PelsanexFunctions.ClearDtNonVisible(nv);
        Assert.Equal(["jean"], Rows(nv).Select(r => r[0]));
        // Rows that set no property are removed, so Vente goes. dbo has a default value, jean is
        // not visible and Compta is always active.
        PelsanexFunctions.ClearDtUSerProperty(dt);
        Assert.Equal(["dbo", "jean", "Compta"], Rows(dt).Select(r => r[0]));
    }

    [Fact]
    public void Column_models_come_from_PELSANEX3_nearest_table_first()
    {
        var pold = Schema();
        // A second definition, Fiche, whose main table is TIERS, with a VILLE cell and a QUANTITE
        // column formatted n0.
        pold.ExecuteQuery("INSERT PELSANEX3 (ID, XML, DATE_MODIFICATION) VALUES ('Fiche', '<pelsanex><head><tablemain>TIERS</tablemain></head><polygrid><polyrows><row><cell field=\"{VILLE}\" width=\"80\"/></row></polyrows><columns><column field=\"{QUANTITE}\" format=\"n0\"/></columns></polygrid></pelsanex>', '2020-01-01')");
        // With no table, or an empty one, the model comes from Fiche. For LG_GLOBALE the Lignes
        // grid, whose main table is LG_GLOBALE, wins and brings its testvalue.
        Assert.Contains("format=\"n0\"", PolyGridFunctions.GetXmlColumnCellModel("QUANTITE"));
        Assert.Contains("format=\"n0\"", PelsanexFunctions.GetXmlColumnCellModel("QUANTITE", ""));
        Assert.Contains("testvalue", PelsanexFunctions.GetXmlColumnCellModel("QUANTITE", "LG_GLOBALE"));
        // A cell model is returned as its XML, with the serializer's spacing.
        Assert.Equal("<cell field=\"{VILLE}\" width=\"80\" />", PelsanexFunctions.GetXmlColumnCellModel("VILLE", "TIERS"));
        // An unknown field gives an empty string.
        Assert.Equal("", PolyGridFunctions.GetXmlColumnCellModel("ABSENT"));
        XmlDocument xd = Xml("<row><cell field=\"{X}\"/></row>");
        // Each field gets its model when one exists. Both fields also get a plain column, whose
        // field, display and title are the bare name.
        PolyGridFunctions.GetColumnElement(["VILLE", "ABSENT"], "", xd.DocumentElement!);
        Assert.Equal("<row><cell field=\"{X}\" /><cell field=\"{VILLE}\" width=\"80\" /><column field=\"VILLE\" display=\"VILLE\" title=\"VILLE\" /><column field=\"ABSENT\" display=\"ABSENT\" title=\"ABSENT\" /></row>", xd.OuterXml);
    }

    [Fact]
    public void SetPelsanexPZ_SetPolyMenuPZ_and_GetIconActionList_with_a_resized_icon()
    {
        var pold = Schema();
        // Font and alignment attributes are added to ARTICLE to show that the compact form keeps
        // only some attributes.
        PelsanexFunctions.SetPelsanexPZ("Lignes", Xml(Grid.Replace("<column field=\"{ARTICLE}\"", "<column font-family=\"Arial\" font-size=\"11\" text-align=\"left\" field=\"{ARTICLE}\"")));
        var pz = Xml($"{pold.GetDataScalar("SELECT CONVERT(nvarchar(max), XML_PZ) FROM PELSANEX3 WHERE ID = 'Lignes'")}");
        Assert.Equal(3, pz.SelectNodes("/pelsanex/cols/col")!.Count);
        // Only field, title and upper remain on the first col.
        Assert.Equal("field title upper", string.Join(" ", pz.SelectSingleNode("//col")!.Attributes!.Cast<XmlAttribute>().Select(a => a.Name)));
        // A 100 by 60 PNG is used as the icon of both the action and its subaction.
        using var bmp = new System.Drawing.Bitmap(100, 60);
        using var ms = new MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        string icon = Convert.ToBase64String(ms.ToArray());
        string Action(string title, string more = "") => $"<actions><params><DocumentElement><actionparams><TITLE>{title}</TITLE><ICON>{icon}</ICON><__system__rowheight>20</__system__rowheight></actionparams></DocumentElement></params>{more}</actions>";
        string menu = "<polymenu>" + Action("Export", "<actionlist><DocumentElement><actionlist><ACTION>requête</ACTION><PARAMETERS>SELECT 1</PARAMETERS><ID>1</ID></actionlist></DocumentElement></actionlist><subactions>" + Action("Sous") + "</subactions>")
            + "<actions raccourci=\"Ctrl+E\"/></polymenu>";
        pold.ExecuteQuery("INSERT POLYMENU3 (ID, XML) VALUES ('Menu', '" + menu + "')");
        PelsanexFunctions.SetPolyMenuPZ("Menu", Xml(menu));
        var mz = Xml($"{pold.GetDataScalar("SELECT CONVERT(nvarchar(max), XML_PZ) FROM POLYMENU3")}");
        // Parameters become pars with the title and an index into a shared icon list. Each action
        // row becomes an ac with its type and parameters, and ID and row height are dropped.
        Assert.Equal("<pars><title>Export</title><icon>0</icon></pars><acs><ac><type>requête</type><pars>SELECT 1</pars></ac></acs>", string.Concat(mz.SelectNodes("/polymenu/menu[1]/pars|/polymenu/menu[1]/acs")!.Cast<XmlNode>().Select(n => n.OuterXml)));
        // The subaction uses the same image, so it points at icon 0 too.
        Assert.Equal("0", mz.SelectSingleNode("//subactions/menu/pars/icon")!.InnerText);
        Assert.Equal("Ctrl+E", mz.SelectSingleNode("/polymenu/menu[@shortcut]/@shortcut")!.Value);
        // The identical image is stored once.
        Assert.Single(mz.SelectNodes("//icons/icon")!);
        using var resized = System.Drawing.Image.FromStream(new MemoryStream(Convert.FromBase64String(mz.SelectSingleNode("//icons/icon/val")!.InnerText)));
        // The stored icon is 48 by 48 even though the source was not square.
        Assert.Equal((48, 48), (resized.Width, resized.Height));
        // A single row, titled Export, comes back with the original PNG bytes rather than the
        // resized ones.
        DataTable icons = PelsanexFunctions.GetIconActionList();
        Assert.Equal("Export", icons.Rows.Cast<DataRow>().Single()["TITLE"]);
        Assert.Equal(ms.ToArray(), icons.Rows[0]["ICON"]);
    }

    [Fact]
    public void GetPathGED_builds_the_folder_of_the_record_and_creates_it()
    {
        var pold = Schema(1);
        string root = Path.Combine(Path.GetTempPath(), "ged" + Guid.NewGuid().ToString("N")[..8]);
        // Each line of ged names a subfolder of the record's folder: a backslash nests folders and
        // placeholders are filled from the row.
        XmlDocument xd = Xml("<pelsanex><head><tablemain>TIERS</tablemain><ged>Courriers\\Entrants\nFactures {DESIGNATION}</ged></head></pelsanex>");
        pold.ExecuteQuery("INSERT TIERS (TIERS, DESIGNATION) VALUES ('T1', 'Client 1')");
        DataTable dt = pold.GetDataQuery("SELECT * FROM TIERS", "TIERS")!;
        // Without the 'Répertoire GED' parameter the path is empty.
        Assert.Equal("", PelsanexFunctions.GetPathGED(xd, false, [dt.Rows[0]]));  // no GED folder set
        pold.SetParameter("Répertoire GED", root);
        // The path is root, table, then key. With true, it is created together with the subfolders
        // from ged.
        Assert.Equal(Path.Combine(root, "TIERS", "T1"), PelsanexFunctions.GetPathGedAndCreateDirectory(xd, true, [dt.Rows[0]]));
        Assert.True(Directory.Exists(Path.Combine(root, "TIERS", "T1", "Factures Client 1")));
        Assert.True(Directory.Exists(Path.Combine(root, "TIERS", "T1", "Courriers", "Entrants")));
        DataTable lg = pold.GetDataQuery("SELECT * FROM LG_GLOBALE", "LG_GLOBALE")!;
        // For a line the folder is D1-1, the document reference followed by line number 1.
        Assert.Equal(Path.Combine(root, "LG_GLOBALE", "D1-1"), PelsanexFunctions.GetPathGED(Xml(Grid), true, [lg.Rows[0]]));
        // A new row that was never saved gives an empty path.
        Assert.Equal("", PelsanexFunctions.GetPathGED(xd, true, [PelsanexFunctions.GetNewDataRow(dt, null, null, null, null, null)]));
        Directory.Delete(root, true);
    }

    [Fact]
    public void PolyColumn_and_PolyCellFormat_read_row_columns_of_a_query()
    {
        var pold = Schema(2);
        // The extra columns override the column element for row 1 only: font, format n0, read-only
        // and a green background. INACTIF and SOLDE are true only on row 2.
        DataTable dt = pold.GetDataQuery("SELECT *, IIF(LIGNE = 1, 'Courier;9;italic', '') __font__all, IIF(LIGNE = 1, 'n0', '') __format__QUANTITE, IIF(LIGNE = 1, 1, 0) __readonly__all, IIF(LIGNE = 2, 'true', 'false') INACTIF, IIF(LIGNE = 2, 'true', 'false') SOLDE, IIF(LIGNE = 1, '#00FF00', '') __backcolor__QUANTITE FROM LG_GLOBALE ORDER BY LIGNE", "LG_GLOBALE")!;
        XmlElement elt = Xml("<column field=\"{QUANTITE}\" format=\"n2\" font-family=\"Verdana\" font-size=\"10\" font-weight=\"bold\" forecolor=\"Blue\" backcolor=\"red\" required=\"true\"><list sql=\"SELECT UNITE FROM LG_GLOBALE\" map=\"UNITE¶UNITE\" /></column>").DocumentElement!;
        var pc = new PolyColumn(elt, dt);
        DataRow r1 = dt.Rows[0], r2 = dt.Rows[1];
        // A numeric column aligns right.
        Assert.True(pc.IsNumeric);
        Assert.Equal("right", pc.HorizontalAlign);
        Assert.Equal("SELECT UNITE FROM LG_GLOBALE", pc.Sql);
        Assert.False(pc.SqlListOnly);
        Assert.True(pc.Required(r1));
        // A non-empty row format wins over the element's n2.
        Assert.Equal(("n0", "n2"), (pc.Format(r1), pc.Format(r2)));
        // Row 1's font text gives name, size and style in that order.
        Assert.Equal(("Courier", 9d, true), (pc.Font(r1).Name, pc.Font(r1).Size, pc.Font(r1).Italic));
        Assert.Equal(("Verdana", 10d, true), (pc.Font(r2).Name, pc.Font(r2).Size, pc.Font(r2).Bold));
        // __readonly__all is 1 on row 1 and 0 on row 2.
        Assert.Equal((true, false), (pc.ReadOnly(r1), pc.ReadOnly(r2)));
        // Row 1 gets Blue as FF0000FF; row 2, which is inactive, gets the inactive fore colour
        // instead.
        Assert.Equal(("FF0000FF", General.ForeColorInactif.Value), (pc.ForeColor(r1)?.Value, pc.ForeColor(r2)?.Value));
        // Row 1 takes its green override; row 2 falls back to the element's red.
        Assert.Equal(("FF00FF00", "FFFF0000"), (pc.BackColor(r1)?.Value, pc.BackColor(r2)?.Value));
        // Built from a name with no element, the column gives the read-only back colour on row 2
        // and none on row 1.
        Assert.Equal(General.BackColorReadOnly.Value, new PolyColumn("ARTICLE", dt).BackColor(r2)?.Value);
        Assert.Null(new PolyColumn("ARTICLE", dt).BackColor(r1));
        // A field written without braces still finds the numeric column and aligns right.
        Assert.Equal("right", new PolyColumn(Xml("<column field=\"QUANTITE\" />").DocumentElement!, dt).HorizontalAlign);
        var cf = new PolyCellFormat(r1, "QUANTITE", elt);
        // The cell takes row 1's overrides as the column does: Courier 9 italic, n0 and the green
        // background.
        Assert.Equal(("Courier", 9d, true, "n0", "1,0000", "FF00FF00"), (cf.FontName, cf.FontSize, cf.FontItalic, cf.Format, cf.Value, cf.BackColor?.Value));
        // With the font attribute set, row 2 reports the element's font and its blue fore colour.
        elt.SetAttribute("font", "1");
        cf = new PolyCellFormat(r2, "QUANTITE", elt);
        Assert.Equal(("Verdana", 10d, true, "n2", "FF0000FF", "FFFF0000"), (cf.FontName, cf.FontSize, cf.FontBold, cf.Format, cf.ForeColor?.Value, cf.BackColor?.Value));
    }

    [Fact]
    public void PolyDataRows_refreshes_a_master_and_two_details()
    {
        var pold = Schema(2);
        Guid e2 = Guid.NewGuid();
        pold.ExecuteQuery($"INSERT ET_GLOBAL (ID, TYPE, REF_INTERNE, TIERS) VALUES ('{e2}', 'Devis', 'D2', 'T2') INSERT LG_GLOBALE (ID_ET, LIGNE, ARTICLE) VALUES ('{e2}', 1, 'C')");
        pold.ExecuteQuery("INSERT TIERS_SUIVI (TIERS, OBJET) VALUES ('T1', 'Appel'), ('T1', NULL), ('T2', 'Mail')");
        // The master has no link. Lines link ID to ID_ET, and the follow-ups link TIERS to TIERS,
        // with an extra WHERE that drops those without an object.
        var master = new PolyDataRows("SELECT * FROM ET_GLOBAL ORDER BY REF_INTERNE", "", "", "ET_GLOBAL");
        var lines = new PolyDataRows("SELECT * FROM LG_GLOBALE ORDER BY LIGNE", "", "ID¶ID_ET", "LG_GLOBALE") { Parent = master };
        var suivi = new PolyDataRows("SELECT * FROM TIERS_SUIVI", "WHERE OBJET IS NOT NULL", "TIERS¶TIERS", "TIERS_SUIVI") { Parent = master };
        master.Childs.AddRange([lines, suivi]);
        // The first refresh loads the master. Once a current row is chosen, the second refresh
        // loads both details for it.
        master.RefreshDatarow(null);
        master.CurrentDr = master.Dt.Rows[0];
        master.RefreshDatarow(null);
        string Counts() => $"{master.Dt.Rows.Count} {string.Join(",", Rows(lines.Dt).Select(r => r["ARTICLE"]))} {string.Join(",", Rows(suivi.Dt).Select(r => r["OBJET"]))}";
        // Two documents, the lines of D1, and the one follow-up of T1 that has an object.
        Assert.Equal("2 A1,A2 Appel", Counts());
        // A line changed: the line is read again, then the master's current row, then the other detail
        pold.ExecuteQuery($"UPDATE LG_GLOBALE SET ARTICLE = 'X2' WHERE ARTICLE = 'A2' UPDATE ET_GLOBAL SET MONTANT_HT = 99 WHERE ID = '{et}' INSERT TIERS_SUIVI (TIERS, OBJET) VALUES ('T1', 'Relance')");
        // The reference is kept to show that the same DataRow is updated in place and receives
        // MONTANT_HT 99.
        DataRow current = master.CurrentDr;
        lines.RefreshDatarow(lines.Dt.Rows[1]);
        Assert.Equal("2 A1,X2 Appel,Relance", Counts());
        Assert.Equal(99m, current["MONTANT_HT"]);
        master.CurrentDr = master.Dt.Rows[1];
        // Moving to D2 and refreshing reloads both details for it: line C and follow-up Mail.
        master.RefreshDatarow(master.CurrentDr);
        Assert.Equal("2 C Mail", Counts());
    }
}
