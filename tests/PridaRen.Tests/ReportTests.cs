/*
 * Tests the report engine end to end. ReportDb starts a TDS server in process and fills a REPORTS
 * database with articles, movements, drawing rows and XML report definitions; Load runs PolyReport
 * on one definition and returns the engine's result, a PDF path or "NoData". The tests read the
 * PDFs back with Docnet for page texts and word positions, and as a Latin-1 string of the raw
 * bytes for links, images and PDF/A markers. Other tests build small PDFs with iText to check
 * merging, attaching, rendering and printing, and the two RTF readers. As a class fixture, one
 * ReportDb serves every test of the class and is disposed after them.
 */
using System.Drawing.Printing;
using System.Text;
using System.Text.RegularExpressions;
using Docnet.Core;
using Docnet.Core.Models;
using PridaRen.Appli;
using PridaRen.PolyReport;
using Xunit;

namespace PridaRen.Tests;

// The SQL Server stand-in, started in-process, with the tables and POLYREPORT rows the report tests load.
public sealed class ReportDb : IDisposable
{
    readonly SqlServerStandIn.TdsServer srv;
    public readonly string Cs;
    /// <summary>
    /// Dir holds the database files, the generated PDFs and the images the reports load.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("pridaren-rep").FullName;

    /// <summary>
    /// An A4 page in millimetres with 10 mm margins, shared by most reports through {Page}.
    /// </summary>
    const string Page = @"<printersetting><page width=""210"" height=""297""/><marge left=""10"" top=""10"" right=""10"" bottom=""10""/></printersetting>";
    const string Rtf = @"{\rtf1\ansi{\fonttbl{\f0 Arial;}}{\colortbl;\red255\green0\blue0;}\pard\f0\fs20 Texte \b gras\b0  et \cf1 rouge\cf0 , {\field{\*\fldinst HYPERLINK ""https://exemple.fr/rtf""}{\fldrslt lien}} puis fin de la note.\par}";
    /// <summary>
    /// The interpolated definitions write fields as {{X}} so the stored XML holds {X}, which is how
    /// the non-interpolated ones write them directly.
    /// </summary>
    static readonly Dictionary<string, string> Reports = new()
    {
        ["stock"] = $@"<polyreport><params defaultfont=""Arial,9,0""><sql>SELECT * FROM ARTICLE</sql>{Page}</params>
  <pageheader height=""18"">
    <cell left=""0"" top=""0"" width=""190"" height=""10"" font=""Times New Roman,16,bold"" text-align=""center"" backcolor=""#DDEEFF"">État du stock</cell>
    <cell left=""0"" top=""11"" width=""120"" height=""6"" font=""Verdana,9"">Police absente</cell>
    <cell left=""130"" top=""11"" width=""60"" height=""6"" text-align=""right"">Imprimé le {{GETDATE;dd/MM/yyyy}}</cell>
  </pageheader>
  <pagefooter height=""10"">
    <line left=""0"" top=""1"" width=""190"" height=""0"" border-left=""dash;1;gray""/>
    <cell left=""0"" top=""3"" width=""190"" height=""6"" text-align=""right"">Page {{pagenumber}} / {{totalpagecount}}</cell>
    <cell left=""0"" top=""3"" width=""100"" height=""6"" hypertext=""https://exemple.fr/aide"" forecolor=""blue"">Aide en ligne</cell>
  </pagefooter>
  <group fieldname=""FAMILLE"" repeatoneachpage=""true"">
    <headers><header height=""9"">
      <rectangle left=""0"" top=""0"" width=""190"" height=""8"" backcolor=""#FFE0B0"" border-left=""solid;1;black"" border-top=""solid;1;black"" border-right=""solid;1;black"" border-bottom=""solid;1;black""/>
      <cell left=""2"" top=""1"" width=""120"" height=""6"" font=""Arial,11,bold"">Famille {{FAMILLE}}</cell>
    </header></headers>
    <details><detail height=""8"">
      <cell left=""2"" top=""1"" width=""40"">{{ARTICLE}}</cell>
      <cell left=""44"" top=""1"" width=""22"" text-align=""right"" format=""N2"">{{PRIX}}</cell>
      <cell left=""68"" top=""1"" width=""25"" text-align=""right"">{{PRIX;0.00}} €</cell>
      <image left=""110"" top=""1"" width=""12"" height=""9"" fixedsize=""true"" border-left=""solid;1;black"">{{PHOTO}}</image>
      <cell left=""124"" top=""1"" width=""10"" height=""10"" qrcode=""true"" fixedsize=""true"">{{ARTICLE}}</cell>
      <cell left=""136"" top=""1"" width=""54"" hypertext=""https://exemple.fr/article/{{ID}}"" forecolor=""blue"">Fiche {{ARTICLE}}</cell>
      <cell left=""2"" top=""8"" width=""105"" border-left=""solid;1;red"" border-top=""solid;1;red"" border-right=""solid;1;red"" border-bottom=""solid;1;red"">{{DESCRIPTION}}</cell>
      <subreport left=""136"" top=""8"" width=""54"" height=""5"" reportname=""mouvements"" linkchild=""ARTICLE_ID"" linkparent=""ID""/>
    </detail></details>
    <footers><footer height=""10"">
      <line left=""0"" top=""1"" width=""190"" height=""0"" border-left=""solid;1;black""/>
      <cell left=""2"" top=""2"" width=""40"" font=""Arial,9,bold"">Total {{FAMILLE}}</cell>
      <cell left=""44"" top=""2"" width=""22"" text-align=""right"">=sum{{PRIX}}</cell>
      <cell left=""95"" top=""2"" width=""12"" text-align=""center"">=sum{{QTE}}</cell>
    </footer></footers>
  </group></polyreport>",
        ["mouvements"] = @"<polyreport><params><sql>SELECT * FROM MOUVEMENT</sql></params><details><detail height=""5"">
  <cell left=""0"" top=""0"" width=""54"" font=""Arial,8,italic"">{LIBELLE}</cell></detail></details></polyreport>",
        ["dessin"] = $@"<polyreport><params><sql>SELECT TOP 1 * FROM ARTICLE</sql>{Page}</params><details>
  <detail height=""60""><cell left=""0"" top=""0"" width=""190"">Dessin de {{ARTICLE}}</cell>
    <drawing left=""0"" top=""8"" width=""190"" height=""50"">SELECT TYPE, X, Y, X1, Y1, CONTENU, COULEUR_FOND FROM #TABLE#</drawing></detail>
  <detail height=""20""><cell left=""0"" top=""0"" width=""190"">Après le dessin</cell></detail></details></polyreport>",
        // a sort of the query on the group's column; a subreport whose id has no row; images: a backcolor, a wildcard path
        ["tri"] = $@"<polyreport><params><sql>SELECT * FROM ARTICLE WHERE ID IN (1, 2, 3) ORDER BY FAMILLE, ARTICLE DESC</sql>{Page}</params>
  <group fieldname=""FAMILLE""><details><detail height=""12"">
    <cell left=""0"" top=""0"" width=""90"">{{ARTICLE}}</cell>
    <subreport left=""100"" top=""0"" width=""50"" height=""5"" reportname=""absente"" linkchild=""ID"" linkparent=""ID""/>
    <image left=""150"" top=""0"" width=""12"" height=""9"" fixedsize=""true"" backcolor=""white"">{{PHOTO}}</image>
  </detail></details></group></polyreport>",
        ["images"] = $@"<polyreport><params><sql>SELECT TOP 1 * FROM ARTICLE</sql>{Page}</params><details><detail height=""60"">
  <image left=""0"" top=""0"" width=""40"" height=""30"" fixedsize=""true"">#DIR#/img*.png</image></detail></details></polyreport>",
        // a subreport whose group repeats on each page, and its own subreport long enough to break pages, in a report without groups
        ["emboite"] = $@"<polyreport><params><sql>SELECT TOP 1 * FROM ARTICLE</sql>{Page}</params><details><detail height=""10"">
  <subreport left=""0"" top=""0"" width=""190"" height=""5"" reportname=""parfamille"" linkchild=""ID"" linkparent=""ID""/></detail></details></polyreport>",
        ["parfamille"] = @"<polyreport><params><sql>SELECT * FROM ARTICLE</sql></params><group fieldname=""FAMILLE"" repeatoneachpage=""true"">
  <headers><header height=""8""><cell left=""0"" top=""0"" width=""100"">Famille {FAMILLE}</cell></header></headers>
  <details><detail height=""5""><subreport left=""0"" top=""0"" width=""190"" height=""5"" reportname=""lignes"" linkchild=""FAMILLE"" linkparent=""FAMILLE""/></detail></details></group></polyreport>",
        ["lignes"] = @"<polyreport><params><sql>SELECT * FROM ARTICLE</sql></params><details><detail height=""40"">
  <cell left=""0"" top=""0"" width=""90"">{ARTICLE}</cell></detail></details></polyreport>",
        // an embedded PDF in each group, the page count starting again with each group
        ["joint"] = $@"<polyreport><params><sql>SELECT * FROM ARTICLE WHERE ID IN (1, 11)</sql>{Page}</params>
  <group fieldname=""FAMILLE"" reinitpagenumber=""true"" linefeed=""after"">
    <details><detail height=""10""><cell left=""0"" top=""0"" width=""90"">Famille {{FAMILLE}}</cell></detail></details>
    <footers><footer height=""10""><image left=""0"" top=""0"" width=""190"" height=""10"">#DIR#/J.pdf</image></footer></footers>
  </group></polyreport>",
        ["vide"] = @"<polyreport><params><sql>SELECT * FROM ARTICLE WHERE 1 = 0</sql></params><details><detail height=""5""><cell left=""0"" top=""0"" width=""50"">{ARTICLE}</cell></detail></details></polyreport>",
        ["saut"] = $@"<polyreport><params><sql>SELECT * FROM ARTICLE</sql>{Page}</params>
  <pagefooter height=""8""><cell left=""0"" top=""1"" width=""190"" height=""6"" text-align=""right"">Page {{pagenumber}} / {{totalpagecount}}</cell></pagefooter>
  <details><detail height=""25"" keepunit=""true"">
    <cell left=""0"" top=""0"" width=""90"">{{ARTICLE}} haut</cell>
    <cell left=""0"" top=""19"" width=""90"">{{ARTICLE}} bas</cell>
  </detail></details></polyreport>",
    };

    public ReportDb()
    {
        // Port 0 lets the server pick a free port, read from srv.Port after Start.
        srv = new SqlServerStandIn.TdsServer(0, Path.Combine(Dir, "db"), "Sa_Pwd123");
        srv.Start();
        string cs = $"Data Source=127.0.0.1,{srv.Port};Initial Catalog=master;User ID=sa;Password=Sa_Pwd123;Encrypt=False";
        // The database is created over a master connection; Cs then points at REPORTS.
        new PolyData(cs).ExecuteQuery("CREATE DATABASE REPORTS");
        Cs = cs.Replace("master", "REPORTS");
        PolyData pold = new(Cs);
        // X fails the fixture whenever ExecuteQuery returns -2.
        void X(string sql) => Assert.NotEqual(-2, pold.ExecuteQuery(sql, true));
        // Q builds an N'' literal with quotes doubled, so the XML and RTF go in unchanged.
        static string Q(string s) => "N'" + s.Replace("'", "''") + "'";
        X("CREATE TABLE POLYREPORT (ID NVARCHAR(255) PRIMARY KEY, XML NVARCHAR(MAX))");
        X("CREATE TABLE ARTICLE (ID INT IDENTITY(1,1) PRIMARY KEY, FAMILLE NVARCHAR(50), ARTICLE NVARCHAR(50), PRIX DECIMAL(18,2), QTE INT, PHOTO VARBINARY(MAX), DESCRIPTION NVARCHAR(MAX))");
        X("CREATE TABLE MOUVEMENT (ID INT IDENTITY(1,1) PRIMARY KEY, ARTICLE_ID INT, LIBELLE NVARCHAR(50))");
        X("CREATE TABLE DESSIN (TYPE NVARCHAR(5), X DECIMAL(9,2), Y DECIMAL(9,2), X1 DECIMAL(9,2), Y1 DECIMAL(9,2), CONTENU NVARCHAR(100), COULEUR_FOND NVARCHAR(20))");
        // A 40 × 30 red PNG serves as the article photo.
        using var img = new SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>(40, 30, new SixLabors.ImageSharp.PixelFormats.Rgba32(255, 0, 0));
        using MemoryStream png = new();
        SixLabors.ImageSharp.ImageExtensions.SaveAsPng(img, png);
        string[] fam = ["Bois", "Métal", "Verre"];
        // Families follow (i-1)/10: articles 1–10 Bois, 11–20 Métal, 21–30 Verre; PRIX is i × 1.5
        // and QTE is i, so Bois totals 82.50 and 55, and Verre 382.50 and 255; photos go on i % 4
        // == 1 and the RTF note on article 2 only.
        for (int i = 1; i <= 30; i++)
            X($"INSERT INTO ARTICLE (FAMILLE, ARTICLE, PRIX, QTE, PHOTO, DESCRIPTION) VALUES ({Q(fam[(i - 1) / 10])}, {Q($"Article {i:00}")}, {i * 1.5m}, {i}, {(i % 4 == 1 ? "0x" + Convert.ToHexString(png.ToArray()) : "NULL")}, {(i == 2 ? Q(Rtf) : "NULL")})");
        // Only article 1 has a movement, so the mouvements subreport prints "Entrée stock 1" for
        // it alone.
        X("INSERT INTO MOUVEMENT (ARTICLE_ID, LIBELLE) VALUES (1, N'Entrée stock 1')");
        X("INSERT INTO DESSIN VALUES ('r', 20, 20, 60, 40, '', 'yellow')");
        // This row holds the text the dessin test looks for at Y 30.
        X("INSERT INTO DESSIN VALUES ('t', 65, 30, 60, 8, 'Texte du dessin', NULL)");
        X("INSERT INTO DESSIN VALUES ('c', 140, 20, 160, 40, '', 'green')");
        foreach (var (id, xml) in Reports)
            X($"INSERT INTO POLYREPORT (ID, XML) VALUES ({Q(id)}, {Q(xml.Replace("#DIR#", Dir))})");
        // dessin_ko copies dessin with a table that does not exist, so its drawing query fails;
        // the stored dessin then gets the DESSIN table.
        X($"INSERT INTO POLYREPORT (ID, XML) VALUES ('dessin_ko', {Q(Reports["dessin"].Replace("#TABLE#", "TABLE_ABSENTE"))})");
        X("UPDATE POLYREPORT SET XML = REPLACE(XML, '#TABLE#', 'DESSIN') WHERE ID = 'dessin'");
    }

    public string Load(string id) =>
        new PolyReport.PolyReport(Cs, Path.Combine(Dir, $"{id}-{Guid.NewGuid():N}.pdf"), "").Load(id, "", null).Result;

    public void Dispose() => srv.Dispose();
}

// J17 report engine, J18 PDF tools and printing, J19 RTF, and the layout rules reports rest on.
// Printing needs the CUPS-PDF queue of `.ci/printer.sh` (run it first, as root).
[Collection("db")] // System.Drawing (libgdiplus) and Docnet are not safe to call from two tests at once
public class ReportTests(ReportDb db) : IClassFixture<ReportDb>
{
    /// <summary>
    /// A word's box in points, with page numbers starting at 1.
    /// </summary>
    record Word(string Text, int Page, double L, double T, double R, double B);

    // Page texts (blanks made single spaces) and word boxes (points, top-left origin) read back with Docnet (pdfium).
    static (string[] texts, List<Word> words) Read(string pdf)
    {
        List<string> texts = [];
        List<Word> words = [];
        // All Docnet use is locked on its shared instance, which also serialises the print test's
        // reader.
        lock (DocLib.Instance)
        {
            // A scale of 4 gives coordinates four times larger than points; Flush divides them
            // back.
            using var doc = DocLib.Instance.GetDocReader(pdf, new PageDimensions(4.0));
            for (int p = 0; p < doc.GetPageCount(); p++)
            {
                using var pr = doc.GetPageReader(p);
                texts.Add(Regex.Replace(pr.GetText(), @"\s+", " "));
                StringBuilder w = new();
                double l = 0, t = 0, r = 0, b = 0;
                void Flush()
                {
                    if (w.Length > 0)
                        words.Add(new Word(w.ToString(), p + 1, l / 4, t / 4, r / 4, b / 4));
                    w.Clear();
                }
                foreach (var ch in pr.GetCharacters())
                {
                    // The zero-width space counts as a separator, because the RTF text carries it
                    // between runs.
                    if (char.IsWhiteSpace(ch.Char) || ch.Char == '\u200B')
                    {
                        Flush();
                        continue;
                    }
                    // The first character sets the box, and each later one widens it through
                    // min/max.
                    if (w.Length == 0)
                        (l, t, r, b) = (ch.Box.Left, ch.Box.Top, ch.Box.Right, ch.Box.Bottom);
                    (l, t, r, b) = (Math.Min(l, ch.Box.Left), Math.Min(t, ch.Box.Top), Math.Max(r, ch.Box.Right), Math.Max(b, ch.Box.Bottom));
                    w.Append(ch.Char);
                }
                Flush();
            }
        }
        return ([.. texts], words);
    }

    /// <summary>
    /// First throws when the word is absent, which fails the test.
    /// </summary>
    static Word Find(List<Word> words, string text) => words.First(w => w.Text == text);

    /// <summary>
    /// Latin-1 maps each byte to one char, so raw PDF syntax can be searched with regexes.
    /// </summary>
    static string Pdf(string pdf) => Encoding.Latin1.GetString(File.ReadAllBytes(pdf));

    [Fact]
    public void Report_loads_groups_subreport_rtf_images_links_drawing_and_nodata()
    {
        string f = db.Load("stock");
        Assert.True(File.Exists(f), f);
        var (texts, words) = Read(f);
        string all = string.Join("\n", texts);
        Assert.True(texts.Length >= 2);
        for (int i = 0; i < texts.Length; i++)
            Assert.Contains($"Page {i + 1} / {texts.Length}", texts[i]);
        foreach (string s in new[] { "Famille Bois", "Famille Verre", "Total Bois", "Total Verre", "12,00 €", "Entrée stock 1", "Fiche Article 01", "Police absente" })
            Assert.Contains(s, all);
        // [.,] accepts either decimal separator in the group totals.
        foreach (string s in new[] { @"82[.,]50 55", @"382[.,]50 255", @"Imprimé le \d\d/\d\d/\d{4}" })
            Assert.Matches(s, all);
        Assert.DoesNotContain("NULL", all);
        // the RTF note keeps its runs (bold, colour, link) on one line
        Assert.Equal(Find(words, "Texte").B, Find(words, "note.").B, 1.5);
        string raw = Pdf(f);
        foreach (string uri in new[] { "rtf", "article/30", "aide" })
            Assert.Matches(@"/URI\s*\(https://exemple\.fr/" + uri + @"\)", raw);
        Assert.True(Regex.Matches(raw, @"/Subtype\s*/Image").Count >= 2, "photo and QR code");

        // drawing query: coordinates from the page's bottom; a failing query leaves the rest top-down
        var (_, dw) = Read(db.Load("dessin"));
        // The text row at Y 30 lands 30 mm above the page bottom, (297 − 30) mm from the top,
        // within 4 pt.
        Assert.Equal((297 - 30) * PolyReport.PolyReport.MmPt, Find(dw, "dessin").B, 4.0);
        // The first detail is 60 mm high, so "Après" starting within 100 mm shows the next detail
        // on the same page.
        Assert.True(Find(dw, "Après").T < 100 * PolyReport.PolyReport.MmPt);
        var (_, kw) = Read(db.Load("dessin_ko"));
        Assert.True(Find(kw, "Après").T < 100 * PolyReport.PolyReport.MmPt);

        // An empty query returns "NoData" instead of a file path.
        Assert.Equal("NoData", db.Load("vide"));

        // sorted by the group's column twice: each column once in ORDER BY; the absent subreport adds nothing
        string tri = db.Load("tri");
        Assert.True(File.Exists(tri), tri);
        // Articles 1 to 3 share Bois, so ARTICLE DESC must survive the group's sort.
        Assert.Matches("Article 03.*Article 02.*Article 01", string.Join(" ", Read(tri).texts));
        Assert.Contains("/SMask", Pdf(tri));
        // each file of a wildcard path is an image of its own
        foreach (var (n, c) in new[] { ("img1", 0), ("img2", 255) })
        {
            using var im = new SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>(20, 20, new SixLabors.ImageSharp.PixelFormats.Rgba32((byte)c, 0, 255));
            SixLabors.ImageSharp.ImageExtensions.SaveAsPng(im, Path.Combine(db.Dir, n + ".png"));
        }
        Assert.Equal(2, Regex.Matches(Pdf(db.Load("images")), @"/Subtype\s*/Image").Count);
    }

    [Fact]
    public void Layout_moves_a_kept_section_to_the_next_page_and_numbers_pages()
    {
        var (texts, _) = Read(db.Load("saut"));
        Assert.True(texts.Length >= 3);
        for (int i = 1; i <= 30; i++)
            Assert.Contains($"Article {i:00} bas", Assert.Single(texts, t => t.Contains($"Article {i:00} haut")));
        for (int i = 0; i < texts.Length; i++)
            Assert.Contains($"Page {i + 1} / {texts.Length}", texts[i]);

        // a page break in a subreport of a subreport whose group repeats: the ancestors are walked once each
        Task<string> nested = Task.Run(() => db.Load("emboite"));
        // Running on a task with a 60 s wait turns an endless layout loop into a failure instead
        // of a hang.
        Assert.True(nested.Wait(TimeSpan.FromSeconds(60)), "the page break in the nested subreport does not end");
        var (nt, _) = Read(nested.Result);
        Assert.True(nt.Length >= 2);
        Assert.Contains("Article 10", nt[^1]);
        Assert.Contains("Famille Bois", nt[^1]);

        // an embedded PDF replaces its blank pages where they are, whatever the page numbering of its group
        Make(db.Dir, "J", 2);
        // Each family's embedded pages follow its own detail, even though the page count restarts
        // with each group.
        Assert.Equal("Famille Bois J1 J2 Famille Métal J1 J2", Order(db.Load("joint")));
    }

    /// <summary>
    /// Makes a PDF whose page i prints name followed by i at a fixed position, so page order can be
    /// read back as text.
    /// </summary>
    static string Make(string dir, string name, int pages)
    {
        string f = Path.Combine(dir, name + ".pdf");
        var pdf = PDF.GetNewPDF(f);
        var doc = new iText.Layout.Document(pdf);
        for (int i = 1; i <= pages; i++)
        {
            pdf.AddNewPage();
            doc.Add(new iText.Layout.Element.Paragraph($"{name}{i}").SetFixedPosition(i, 50, 700, 300));
        }
        doc.Close();
        return f;
    }

    /// <summary>
    /// Trimmed page texts joined by spaces, for example "M1 M2 M3".
    /// </summary>
    static string Order(string pdf) => string.Join(" ", Read(pdf).texts.Select(t => t.Trim()));

    [Fact]
    public void PDF_tools_merge_at_each_place_attach_pdfa_and_render()
    {
        string d = db.Dir;
        string b = Make(d, "B", 2), c = Make(d, "C", 1), xml = Path.Combine(d, "factur-x.xml");
        File.WriteAllText(xml, "<facture/>");
        // at -1 appends, 0 prepends and 2 inserts after page 2; 3 and 5, at or beyond the last
        // page, also append; the absent PDF is skipped.
        foreach (var (at, expected) in new[] { (-1, "M1 M2 M3 B1 B2 C1"), (0, "B1 B2 C1 M1 M2 M3"), (2, "M1 M2 B1 B2 C1 M3"), (3, "M1 M2 M3 B1 B2 C1"), (5, "M1 M2 M3 B1 B2 C1") })
        {
            string m = Make(d, "M", 3);
            // The XML is attached only when at is 2, where the embedded-file check runs.
            Assert.True(PDF.MergePDFsAndAttachFiles(m, false, "t", "a", "s", "k", "c", [b, c, Path.Combine(d, "absent.pdf")], at == 2 ? [xml] : null, at));
            Assert.Equal(expected, Order(m));
            if (at == 2)
                Assert.Matches(@"/EmbeddedFiles[\s\S]*factur-x\.xml[\s\S]*/AFRelationship\s*/Data", Pdf(m));
        }
        string f = Make(d, "F", 1);
        // MergePDFFiles appends b and c after f's own page.
        PDF.MergePDFFiles(f, [b, c]);
        Assert.Equal("F1 B1 B2 C1", Order(f));

        string a = Path.Combine(d, "pdfa.pdf");
        // A PDF/A document with no files attached still carries the PDF/A-3 markers and the
        // factur-x file name.
        var pdfa = PDF.GetNewPDF(a, true, "Facture", "Velbetor");
        pdfa.AddNewPage();
        pdfa.Close();
        string raw = Pdf(a);
        Assert.Contains("/GTS_PDFA1", raw);
        Assert.Contains("/DestOutputProfile", raw);
        Assert.Contains("<pdfaid:part>3</pdfaid:part>", raw);
        Assert.Contains("<fx:DocumentFileName>factur-x.xml</fx:DocumentFileName>", raw);

        using MemoryStream png = PDF.GetPDFTOImage(b, 1);
        using var img = SixLabors.ImageSharp.Image.Load(png.ToArray());
        // 2381 × 3367 pixels is about four pixels per point of an A4 page of 595 × 842 pt.
        Assert.Equal((2381, 3367), (img.Width, img.Height));
    }

    [Fact]
    public void PrintPdf_ends_as_a_file_of_the_cups_pdf_queue_and_settings_come_back()
    {
        const string queue = "PDF", spool = "/var/spool/cups-pdf/PDF";
        Assert.True(PrinterSettingsSerializer.PrinterExists(queue), "No CUPS queue PDF: run `bash .ci/printer.sh` (as root) first.");
        PrinterSettings ps = new() { PrinterName = queue, Copies = 2 };
        ps.DefaultPageSettings.Landscape = true;
        // Settings are saved under GetStringIdPrint("etat") and must come back with the same
        // queue, copies and orientation.
        App.SetConfigElement(PDF.GetStringIdPrint("etat"), PrinterSettingsSerializer.ToBase64(PrinterSettingsSerializer.Capture(ps)));
        PrinterSettings back = PrinterSettingsSerializer.GetMyPrinterSettings("etat");
        Assert.Equal((queue, (short)2, true), (back.PrinterName, back.Copies, back.DefaultPageSettings.Landscape));

        // Files already in the spool are noted, so only a newly printed file is taken.
        var before = Directory.GetFiles(spool, "*.pdf").ToHashSet();
        Assert.True(PDF.PrintPdf(Make(db.Dir, "P", 2), "", queue, false));
        string? printed = null;
        // Waits up to 120 × 0.5 s for a new PDF in the spool.
        for (int i = 0; i < 120 && printed == null; i++)
        {
            Thread.Sleep(500);
            printed = Directory.GetFiles(spool, "*.pdf").FirstOrDefault(p => !before.Contains(p));
        }
        Assert.NotNull(printed);
        // Waits until the spooled file can be read with two pages, since it may still be being
        // written.
        for (int i = 0; i < 20 && Read(printed).texts.Length != 2; i++)
            Thread.Sleep(500);
        lock (DocLib.Instance)
        {
            using var doc = DocLib.Instance.GetDocReader(printed, new PageDimensions(1.0));
            Assert.Equal(2, doc.GetPageCount());
            using var page = doc.GetPageReader(0);
            // The width is checked in points, at scale 1, to be about 595.
            Assert.InRange(page.GetPageWidth(), 593, 597);
        }
    }

    [Fact]
    public void PolyRTF_twins_read_links_accents_tabs_and_leave_pictures_out()
    {
        // Holds escaped accents, a tab, a hyperlink field and a PNG picture.
        const string rtf = @"{\rtf1\ansi{\fonttbl{\f0 Arial;}}\pard\f0 Caf\'e9\tab cr\'e8me {\field{\*\fldinst HYPERLINK ""https://exemple.fr""}{\fldrslt lien}} {\pict\pngblip\picw10\pich10\picwgoal150\pichgoal150 89504e47}\par fin\par}";
        var r = new PolyReport.PolyRTF(rtf);
        // Both PolyRTF readers give the hyperlink element the URL as its text and the picture
        // element its hex data.
        foreach (var elts in new[] { r.Elts, new PridaRen.PolyRTF(rtf).Elts })
        {
            Assert.Equal("https://exemple.fr", Assert.Single(elts, e => e.Config == "hyperlink").Text);
            Assert.Equal("89504e47", Assert.Single(elts, e => e.Config.StartsWith(@"\pict")).Text);
        }
        string text = r.GetText().Replace("\u200B", "");
        // The tab becomes five spaces, the picture adds no text, and \par gives a line break.
        Assert.Equal("Café     crème lien \n fin", text);

        // without \pard, the text that follows the font table
        const string sanspard = @"{\rtf1\ansi{\fonttbl{\f0 Arial;}}\f0\fs20 Bonjour\par}";
        // Both readers keep text that follows the font table with no \pard.
        Assert.Equal("Bonjour", new PolyReport.PolyRTF(sanspard).GetText().Replace("\u200B", "").Trim());
        Assert.Equal("Bonjour", string.Concat(new PridaRen.PolyRTF(sanspard).Elts.Select(e => e.Text)).Replace("\u200B", "").Trim());
    }
}
