/*
 * Checks the spreadsheet, Word and file helpers against files written to the temp folder, with no
 * database. Most tests write with the export code, reopen the result with the Open XML SDK, run
 * its schema validator through Errors and compare cells by reference through Cells. InFrench
 * switches to fr-FR around writes, so numbers and dates must still come out in invariant form,
 * such as 12.5 and ISO dates with milliseconds. Both XlsExport classes and both StandardFunctions
 * classes are exercised, the file tools in one shared scenario.
 */
using System.Data;
using System.Globalization;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Validation;
using W = DocumentFormat.OpenXml.Wordprocessing;
using Xunit;

namespace PridaRen.Tests;

// Excel export (J20), Word merge (J21) and file tools (J23, J32), on files of the test's own
public class ExportTests
{
    private static DataTable Data()
    {
        // __CACHE holds x in every row, so a test can check that this column is never exported;
        // A<1> checks that markup characters survive as text.
        DataTable dt = new("ARTICLE") { Columns = { "ARTICLE", { "PRIX", typeof(decimal) }, { "DATE", typeof(DateTime) }, "__CACHE" } };
        // Row m gets a date in month m, on day m + 1, with prices 12.5, 3 and 7.
        foreach (var (a, p, m) in new[] { ("A<1>", 12.5m, 1), ("B2", 3m, 2), ("C3", 7m, 3) }) dt.Rows.Add(a, p, new DateTime(2025, m, m + 1), "x");
        return dt;
    }

    /// <summary>
    /// A one-column, one-row table that places a single text.
    /// </summary>
    private static DataTable One(string text) => new() { Columns = { "T" }, Rows = { { text } } };

    private static string Tmp(string ext) => Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}{ext}");

    /// <summary>
    /// Each schema error comes with its XPath, so a failing assertion shows where the document
    /// breaks.
    /// </summary>
    private static IEnumerable<string> Errors(OpenXmlPackage doc) => new OpenXmlValidator().Validate(doc).Select(e => e.Description + " @ " + e.Path?.XPath);

    /// <summary>
    /// Cells of the first sheet by reference; ToDictionary throws on a repeated reference, so a
    /// duplicate cell fails the test.
    /// </summary>
    private static Dictionary<string, Cell> Cells(SpreadsheetDocument doc) => doc.WorkbookPart!.WorksheetParts.First().Worksheet!.Descendants<Cell>().ToDictionary(c => c.CellReference!.Value!);

    // Values are written the same whatever the culture: the ERP runs under fr-FR
    private static void InFrench(Action job)
    {
        // Restored in finally, so a failing job cannot leave fr-FR for later tests.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
        try { job(); }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void XlsExport_writes_a_valid_sheet()
    {
        string file = Tmp(".xlsx");
        // Headers at B2, three data rows from B3 to D5.
        InFrench(() => Export.XlsExport.InsertData(file, Data(), null, "Feuil1", "B2", null, true, true, true));
        // A footer already present means the elements AdjustPrint adds must fit the schema's order
        // around it.
        using (var sheet = SpreadsheetDocument.Open(file, true)) sheet.WorkbookPart!.WorksheetParts.First().Worksheet!.Append(new HeaderFooter(new OddFooter("&P")));
        // Print area over the same block, with no title rows.
        Export.XlsExport.AdjustPrint(file, "Feuil1", "$B$2:$D$5", "");
        using var doc = SpreadsheetDocument.Open(file, false);
        Assert.Empty(Errors(doc));
        Assert.True(doc.WorkbookPart!.WorksheetParts.First().Worksheet!.SheetProperties!.PageSetupProperties!.FitToPage!.Value);   // une page de large
        var cells = Cells(doc);
        Assert.Equal("ARTICLE", cells["B2"].InnerText);
        Assert.DoesNotContain(cells.Values, c => c.InnerText.Contains('x'));
        // Text, decimal and date in invariant form despite fr-FR.
        Assert.Equal(["A<1>", "12.5", "2025-01-02T00:00:00.000"], new[] { "B3", "C3", "D3" }.Select(r => cells[r].InnerText));
        // Column, then row: 3 is C, and 28 is AB because 26 ends at Z and 27 starts AA; true adds
        // the $ signs.
        Assert.Equal("C4", Export.XlsExport.GetCellRef(3, 4));
        Assert.Equal("$AB$12", Export.XlsExport.GetCellRef(28, 12, true));
        // U+0001 is not allowed in XML 1.0, so it is dropped.
        Assert.Equal("ab", Export.XlsExport.SanitizeXmlString("a\u0001b"));
    }

    [Fact]
    public void XlsExport_writes_each_column_under_its_title()
    {
        string file = Tmp(".xlsx");
        DataTable dt = Data();
        // The Display template leaves the ARTICLE title as it is, and a column with no field keeps
        // its place under its own title, which puts the last PRIX column in C.
        List<Pelsanex.PolyColumn> pcs = [new("ARTICLE", dt) { Display = "{LIBELLE}" }, new("PRIX", dt) { Field = null, Title = "Vide" }, new("PRIX", dt)];
        Export.XlsExport.InsertData(file, dt, pcs, "Feuil1", "A1", null, true);
        using var doc = SpreadsheetDocument.Open(file, false);
        var cells = Cells(doc);
        Assert.Equal(["ARTICLE", "Vide", "PRIX", "A<1>", "12.5"], new[] { "A1", "B1", "C1", "A2", "C2" }.Select(r => cells[r].InnerText));
    }

    [Fact]
    public void XlsExport_fills_a_template_around_its_rows()
    {
        string file = Tmp(".xlsx");
        // A template of three fixed texts, with row 2 left empty.
        foreach (var (text, cell) in new[] { ("Titre", "A1"), ("gauche", "A6"), ("Pied", "A9") })
            Export.XlsExport.InsertData(file, One(text), null, "Stock 2025", cell, null, false);
        using (var tpl = SpreadsheetDocument.Open(file, true))
        {
            var ws = tpl.WorkbookPart!.WorksheetParts.First().Worksheet!;
            // Views go in front and margins at the end, where the worksheet schema orders them.
            ws.InsertAt(new SheetViews(new SheetView { WorkbookViewId = 0 }), 0);
            ws.Append(new PageMargins { Left = 1, Right = 1, Top = 1, Bottom = 1, Header = 0.5, Footer = 0.5 });
        }
        // The sheet name holds a space, so the defined names come out quoted, as checked below.
        Export.XlsExport.AdjustPrint(file, "Stock 2025", "$A$1:$F$9", "$3:$3");
        InFrench(() =>
        {
            Export.XlsExport.InsertData(file, Data(), null, "Stock 2025", "B3", null, true, false, true);       // titres en 3, données de 4 à 6
            // No headers, starting at B7 and stopped at C8: two rows, columns B–C only, so D8
            // stays empty and row 9 keeps Pied.
            Export.XlsExport.InsertData(file, Data(), null, "Stock 2025", "B7", "C8", false, wrapText: false);
            // Written without a style, so F1 has no StyleIndex.
            Export.XlsExport.InsertData(file, One("brut"), null, "Stock 2025", "F1", null, false, withoutFormat: true);
        });
        using var doc = SpreadsheetDocument.Open(file, false);
        Assert.Empty(Errors(doc));
        var rows = doc.WorkbookPart!.WorksheetParts.First().Worksheet!.Descendants<Row>().Select(r => r.RowIndex!.Value).ToList();
        // Rows stay in ascending order after inserts in the middle of the template; row 2 never
        // appears.
        Assert.Equal([1u, 3, 4, 5, 6, 7, 8, 9], rows);
        var cells = Cells(doc);
        // B6 holds the third data row from B3, beside the template's A6 left in place.
        Assert.Equal(["Titre", "gauche", "C3", "Pied", "3", "brut"], new[] { "A1", "A6", "B6", "A9", "C8", "F1" }.Select(r => cells[r].InnerText));
        Assert.False(cells.ContainsKey("D8"));
        Assert.Null(cells["F1"].StyleIndex);
        var styles = doc.WorkbookPart.WorkbookStylesPart!.Stylesheet!;
        // Custom number formats start at 164, because lower ids are built in.
        Assert.All(styles.NumberingFormats!.Elements<NumberingFormat>(), f => Assert.True(f.NumberFormatId! >= 164));
        uint FormatOf(string r) => styles.CellFormats!.Elements<CellFormat>().ElementAt((int)cells[r].StyleIndex!.Value).NumberFormatId!;
        // Both prices share one number format, although they came from different inserts.
        Assert.Equal(FormatOf("C4"), FormatOf("C8"));
        Assert.Equal(["'Stock 2025'!$A$1:$F$9", "'Stock 2025'!$3:$3"], doc.WorkbookPart.Workbook!.DefinedNames!.Elements<DefinedName>().Select(d => d.Text));
        // A single margins element remains, with left 0.7 in place of the template's 1.
        Assert.Equal(0.7, Assert.Single(doc.WorkbookPart.WorksheetParts.First().Worksheet!.Elements<PageMargins>()).Left!.Value);
    }

    [Fact]
    public void XlsExport_twin_keeps_rows_and_cells_in_order()
    {
        string file = Tmp(".xlsx");
        // This class takes no column list. Writes below and to the right come first, so the later
        // block must be inserted between them.
        PridaRen.XlsExport.InsertData(file, One("Pied"), "Feuil1", "A9", "", false);
        PridaRen.XlsExport.InsertData(file, One("droite"), "Feuil1", "F3", "", false);
        InFrench(() => PridaRen.XlsExport.InsertData(file, Data(), "Feuil1", "B2", "", true));
        using var doc = SpreadsheetDocument.Open(file, false);
        Assert.Empty(Errors(doc));
        var sheet = doc.WorkbookPart!.WorksheetParts.First().Worksheet!;
        Assert.Equal([2u, 3, 4, 5, 9], sheet.Descendants<Row>().Select(r => r.RowIndex!.Value));
        // B3 to D3 go ahead of the F3 already there, since cells in a row must be in column order.
        Assert.Equal(["B3", "C3", "D3", "F3"], sheet.Descendants<Row>().ElementAt(1).Elements<Cell>().Select(c => c.CellReference!.Value));
        Assert.Equal(["A<1>", "12.5", "2025-01-02T00:00:00.000", "droite"], sheet.Descendants<Row>().ElementAt(1).Elements<Cell>().Select(c => c.InnerText));
        Assert.Single(sheet.Descendants<Cell>().Where(c => c.StyleIndex != null).Select(c => c.StyleIndex!.Value).Distinct());             // un seul format pour des cellules de même style
        // The default format plus the one shared by the styled cells.
        Assert.Equal(2, doc.WorkbookPart.WorkbookStylesPart!.Stylesheet!.CellFormats!.Count());
    }

    [Fact]
    public void WordExport_keeps_one_section_and_writes_beside_the_temp_folder()
    {
        string tpl = Tmp(".docx");
        using (var doc = WordprocessingDocument.Create(tpl, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            doc.AddMainDocumentPart().Document = new W.Document(new W.Body(new W.Paragraph(new W.Run(new W.Text("{ARTICLE} : {PRIX} ; "))),
                new W.SectionProperties(new W.PageSize { Width = 11906, Height = 16838 })));
        // The paragraph is repeated once per row, with its placeholders filled.
        string dest = Export.WordExport.Fusion(tpl, "", Data().Rows.Cast<DataRow>().ToList());
        // Same file name, in a different folder.
        Assert.Equal(Path.GetFileName(tpl), Path.GetFileName(dest));
        Assert.NotEqual(tpl, dest);
        using var result = WordprocessingDocument.Open(dest, false);
        Assert.Empty(Errors(result));
        var body = result.MainDocumentPart!.Document!.Body!;
        Assert.Equal("A<1> : 12.5 ; B2 : 3 ; C3 : 7 ; ", body.InnerText);
        // Repeating the body for each row must not repeat the section properties, which stay last.
        Assert.Single(body.Elements<W.SectionProperties>());
        Assert.IsType<W.SectionProperties>(body.LastChild);
        // A missing template gives an error string, not an exception.
        Assert.StartsWith("ERR", Export.WordExport.Fusion(tpl + ".absent", dest, []));
    }

    [Fact]
    public void File_tools_copy_move_and_delete_in_both_twins()
    {
        // Same scenario for both StandardFunctions classes; each pass builds its own folder tree.
        var twins = new (Action<string, string, bool> Copy, Action<string, string, bool> Move, Action<string, bool> Delete)[]
        {
            (StandardFunctions.CopyDirectory, StandardFunctions.MoveDirectory, StandardFunctions.DeleteFile),
            (Appli.StandardFunctions.CopyDirectory, Appli.StandardFunctions.MoveDirectory, Appli.StandardFunctions.DeleteFile),
        };
        foreach (var t in twins)
        {
            string root = Tmp(""), src = Path.Combine(root, "src"), copy = Path.Combine(root, "copie"), moved = Path.Combine(root, "deplace");
            Directory.CreateDirectory(Path.Combine(src, "sous"));
            File.WriteAllText(Path.Combine(src, "a.txt"), "A");
            File.WriteAllText(Path.Combine(src, "sous", "b.txt"), "B");
            // The copy is recursive and reaches the subfolder.
            t.Copy(src, copy, true);
            Assert.Equal("B", File.ReadAllText(Path.Combine(copy, "sous", "b.txt")));
            // Moving removes the source folder.
            t.Move(copy, moved, true);
            Assert.False(Directory.Exists(copy));
            t.Delete(Path.Combine(moved, "a.txt"), true);
            // A wildcard deletes every file in that folder.
            t.Delete(Path.Combine(moved, "sous", "*.*"), true);
            Assert.Empty(Directory.GetFiles(moved, "*", SearchOption.AllDirectories));
            // Moving a missing folder reports it by name instead of throwing.
            Assert.Contains("absent", ImportTests.Output(() => t.Move(Path.Combine(root, "absent"), copy, true)));
            // Moving onto an existing destination is reported by name, and src is left as it was.
            Assert.Contains("deplace", ImportTests.Output(() => t.Move(src, moved, true)));
            // A wildcard in a missing folder must not throw.
            t.Delete(Path.Combine(root, "absent", "*.*"), true);
            Assert.Equal("A", File.ReadAllText(Path.Combine(src, "a.txt")));
        }
    }
}
