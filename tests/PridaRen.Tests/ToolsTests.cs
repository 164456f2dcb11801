using System.Data;
using System.Xml;
using DocumentFormat.OpenXml.Packaging;
using PridaRen;
using PridaRen.Pelsanex;
using Xunit;

namespace PridaRen.Tests;

// Jobs that need no server: RTF text (J19), Word export (J21), column model (J28), SQL helpers (J30), planning lanes (J31), IIS sites (J25)
public class ToolsTests
{
    private const string Rtf = @"{\rtf1\ansi{\fonttbl{\f0 Arial;}{\f1 Times New Roman;}}{\colortbl;\red255\green0\blue0;}\pard\f0 Bonjour \b le\b0  monde\par Ligne 2\par}";

    [Fact]
    public void PolyRTF_reads_fonts_colors_and_text()
    {
        var rtf = new PolyReport.PolyRTF(Rtf);
        Assert.Contains("Arial", rtf.Fonts[0]);
        Assert.Equal(2, rtf.Fonts.Count);
        Assert.NotEmpty(rtf.Colors);
        string text = rtf.GetText();
        Assert.Contains("Bonjour", text);
        Assert.Contains("monde", text);
        Assert.Contains("Ligne 2", text);
        Assert.Contains("Ligne 2", string.Concat(new PridaRen.PolyRTF(Rtf).Elts.Select(e => e.Text)));
    }

    private static DataTable Data()
    {
        DataTable dt = new("ARTICLE") { Columns = { "ARTICLE", { "PRIX", typeof(decimal) }, { "DATE", typeof(DateTime) }, "__CACHE" } };
        dt.Rows.Add("A<1>", 12.5m, new DateTime(2025, 1, 2), "x");
        dt.Rows.Add("B2", 3m, new DateTime(2025, 2, 3), "y");
        return dt;
    }

    [Fact]
    public void WordExport_merges_one_copy_per_row()
    {
        string tpl = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.docx");
        using (var doc = WordprocessingDocument.Create(tpl, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            doc.AddMainDocumentPart().Document = new DocumentFormat.OpenXml.Wordprocessing.Document(new DocumentFormat.OpenXml.Wordprocessing.Body(
                new DocumentFormat.OpenXml.Wordprocessing.Paragraph(new DocumentFormat.OpenXml.Wordprocessing.Run(new DocumentFormat.OpenXml.Wordprocessing.Text("Article {ARTICLE} : {PRIX}")))));
        }
        string dest = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.docx");
        Assert.Equal(dest, Export.WordExport.Fusion(tpl, dest, Data().Rows.Cast<DataRow>().ToList()));
        using var result = WordprocessingDocument.Open(dest, false);
        string text = result.MainDocumentPart!.Document!.Body!.InnerText;
        Assert.Equal("Article A<1> : 12.5Article B2 : 3", text);
        Assert.StartsWith("ERR", Export.WordExport.Fusion(tpl + ".absent", dest, []));
    }

    [Fact]
    public void PolyColumn_and_PolyCellFormat_read_xml_and_row_columns()
    {
        DataTable dt = Data();
        dt.Columns.Add("__backcolor__ARTICLE");
        dt.Columns.Add("__font__all");
        dt.Rows[0]["__backcolor__ARTICLE"] = "#00FF00";
        dt.Rows[0]["__font__all"] = "Courier;9;bold";
        XmlDocument xd = new();
        xd.LoadXml("<col field=\"PRIX\" title=\"Prix\" backcolor=\"red\" readonly=\"true\" width=\"12,5\" />");
        var pc = new PolyColumn(xd.DocumentElement!, dt);
        Assert.Equal("Prix", pc.Title);
        Assert.Equal("FFFF0000", pc.BackColor(dt.Rows[0])?.Value);
        var cf = new PolyCellFormat(dt.Rows[0], "ARTICLE", xd.DocumentElement!);
        Assert.Equal("FF00FF00", cf.BackColor?.Value);
        Assert.Equal("Courier", cf.FontName);
        Assert.True(cf.FontBold);
        var cf2 = new PolyCellFormat(dt.Rows[1], "ARTICLE", xd.DocumentElement!);
        Assert.Equal("FFFF0000", cf2.BackColor?.Value);
    }

    [Fact]
    public void Sql_helpers()
    {
        Assert.True(PolyQuery.PolyQuery.IsLastWord("SELECT A FROM T ORDER BY", 24, "ORDER BY"));
        Assert.False(PolyQuery.PolyQuery.IsLastWord("SELECT A FROM T WHERE", 21, "ORDER BY"));
        string q = "SELECT CLIENT, SUM(MONTANT) FROM VENTE ";
        var r = PolyQuery.PolyQuery.AddGroupBy(q + "GROUP BY ", q.Length + 9);
        Assert.Equal(q + "GROUP BY CLIENT", r.Item1);
        Assert.Equal("SELECT A FROM T", PolyQuery.PolyQuery.AddGroupBy("SELECT A FROM T", 15).Item1);
        var aliases = PolyData.ExtractTableAliases("SELECT * FROM BASE_CLASSE AS B INNER JOIN TIERS T ON T.ID = B.ID");
        Assert.Equal("BASE_CLASSE", aliases["B"]);
        Assert.Equal("TIERS", aliases["T"]);
    }

    [Fact]
    public void PolyPlanning_opens_a_sub_lane_for_overlapping_tasks()
    {
        DataTable res = new() { Columns = { "CODE" } };
        res.Rows.Add("R1");
        res.Rows.Add("R2");
        DataTable tasks = new() { Columns = { { "ID", typeof(int) }, "RESSOURCE", "__RESSOURCE", { "DEBUT", typeof(DateTime) }, { "FIN", typeof(DateTime) } } };
        DateTime d = new(2025, 1, 1);
        tasks.Rows.Add(1, "R1", null, d, d.AddHours(4));
        tasks.Rows.Add(2, "R1", null, d.AddHours(1), d.AddHours(2));
        tasks.Rows.Add(3, "R1", null, d.AddHours(5), d.AddHours(6));
        Planning.PolyPlanning.TestSurcharge(tasks, res, true);
        Assert.Equal(["R1", "R1____000", "R2"], res.Rows.Cast<DataRow>().Select(r => $"{r["CODE"]}"));
        Assert.Equal(["R1", "R1____000", "R1"], tasks.Rows.Cast<DataRow>().Select(r => $"{r["__RESSOURCE"]}"));
        Planning.PolyPlanning.TestSurcharge(tasks, res, false);
        Assert.Equal(2, res.Rows.Count);
        Assert.All(tasks.Rows.Cast<DataRow>(), r => Assert.Equal("R1", r["__RESSOURCE"]));
    }

    [Fact]
    public void IIS_sites_are_created_stopped_and_started_on_the_stand_in()
    {
        Environment.SetEnvironmentVariable("IIS_STANDIN_FILE", Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.json"));
        Assert.False(Web.IIS.IIS_SiteExists("API"));
        Assert.Equal("ERR:Site inexistant", Web.IIS.IIS_SiteStop("API"));
        Assert.Equal("OK", Web.IIS.IIS_SiteCreate("API", "/tmp", 20032));
        Assert.StartsWith("ERR", PridaRen.IIS.IIS_SiteCreate("API", "/tmp", 20032));
        Assert.True(PridaRen.IIS.IIS_SiteExists("API"));
        Assert.StartsWith("ERR", Web.IIS.IIS_SiteStart("API"));
        Assert.Equal("OK", PridaRen.IIS.IIS_SiteStop("API"));
        Assert.Equal("OK", Web.IIS.IIS_SiteStart("API"));
    }
}
