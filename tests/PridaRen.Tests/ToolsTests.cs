/*
 * Checks code that needs no server: RTF parsing and HTML output, SQL text helpers, planning
 * sub-lanes and IIS site handling. Classes that share a name across two namespaces are driven side
 * by side and must give equal results, and the two IIS classes also share one set of sites.
 */
using System.Data;
using System.Xml;
using DocumentFormat.OpenXml.Packaging;
using PridaRen;
using PridaRen.Pelsanex;
using Xunit;

namespace PridaRen.Tests;

// Jobs that need no server: RTF text (J19), SQL helpers (J30), planning lanes (J31), IIS sites (J25)
public class ToolsTests
{
    /// <summary>
    /// Two fonts, a colour table whose entry 1 is red, bold switched on and off around "le", and
    /// two \par line ends.
    /// </summary>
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

    [Fact]
    public void PolyRTF_twins_write_html()
    {
        // \fs counts half-points, so \fs20 gives font-size:10pt; \cf1 picks colour entry 1,
        // rgb(255,0,0), which stays set into the second paragraph and the link.
        const string rtf = @"{\rtf1\ansi{\fonttbl{\f0 Arial;}}{\colortbl;\red255\green0\blue0;}\pard\f0\fs20 Un \b gras\b0 , \cf1 rouge\par {\field{\*\fldinst HYPERLINK ""https://exemple.fr/?a=1&b=2""}{\fldrslt {\ul lien}}}\par}";
        const string span = "<span style=\"font-family:Arial;font-size:10pt;";
        string html = $"<p>{span}\">Un </span>{span}\"><b>gras</b></span>{span}\">, </span>{span}color:rgb(255,0,0);\">rouge</span></p>"
            + $"<p>{span}color:rgb(255,0,0);\">\u200B </span><a href=\"https://exemple.fr/?a=1&amp;b=2\">{span}color:rgb(255,0,0);\"><u>lien</u></span></a></p>";
        Assert.Equal(html, new PolyReport.PolyRTF(rtf).GetHtml());
        Assert.Equal(html, new PridaRen.PolyRTF(rtf).GetHtml());
    }

    [Fact]
    public void Sql_helpers()
    {
        // 24 is the full length of the text, so the caret sits after BY; the WHERE query is
        // likewise checked at its end, 21.
        Assert.True(PolyQuery.PolyQuery.IsLastWord("SELECT A FROM T ORDER BY", 24, "ORDER BY"));
        Assert.False(PolyQuery.PolyQuery.IsLastWord("SELECT A FROM T WHERE", 21, "ORDER BY"));
        string q = "SELECT CLIENT, SUM(MONTANT) FROM VENTE ";
        // q.Length + 9 puts the caret after the nine characters of "GROUP BY "; only CLIENT is
        // added, because SUM(MONTANT) is an aggregate.
        var r = PolyQuery.PolyQuery.AddGroupBy(q + "GROUP BY ", q.Length + 9);
        Assert.Equal(q + "GROUP BY CLIENT", r.Item1);
        string noAggregate = "SELECT TIERS, VILLE FROM TIERS GROUP BY  ORDER BY VILLE";
        // With no aggregate nothing is added; position 40 lies between the two spaces after GROUP
        // BY.
        Assert.Equal(noAggregate, PolyQuery.PolyQuery.AddGroupBy(noAggregate, 40).Item1);
        string lower = "select client, min_stock, sum(montant) from vente group by ";
        // min_stock is kept as a plain column although it begins with min.
        Assert.Equal(lower + "client, min_stock", PolyQuery.PolyQuery.AddGroupBy(lower, lower.Length).Item1);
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
        // Task 2 (1h–2h) lies inside task 1 (0h–4h) on R1, while task 3 (5h–6h) overlaps neither.
        tasks.Rows.Add(1, "R1", null, d, d.AddHours(4));
        tasks.Rows.Add(2, "R1", null, d.AddHours(1), d.AddHours(2));
        tasks.Rows.Add(3, "R1", null, d.AddHours(5), d.AddHours(6));
        Planning.PolyPlanning.TestSurcharge(tasks, res, true);
        // The lane row R1____000 is inserted right after R1 and before R2, and only task 2 moves
        // to it; task 3 stays on R1.
        Assert.Equal(["R1", "R1____000", "R2"], res.Rows.Cast<DataRow>().Select(r => $"{r["CODE"]}"));
        Assert.Equal(["R1", "R1____000", "R1"], tasks.Rows.Cast<DataRow>().Select(r => $"{r["__RESSOURCE"]}"));
        Planning.PolyPlanning.TestSurcharge(tasks, res, false);
        Assert.Equal(2, res.Rows.Count);
        Assert.All(tasks.Rows.Cast<DataRow>(), r => Assert.Equal("R1", r["__RESSOURCE"]));
    }

    [Fact]
    public void IIS_sites_are_created_stopped_and_started_on_the_stand_in()
    {
        // A new file path for each run, so no site is on record when the test starts.
        Environment.SetEnvironmentVariable("IIS_STANDIN_FILE", Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.json"));
        Assert.False(Web.IIS.IIS_SiteExists("API"));
        Assert.Equal("ERR:Site inexistant", Web.IIS.IIS_SiteStop("API"));
        Assert.Equal("OK", Web.IIS.IIS_SiteCreate("API", "/tmp", 20032));
        // The site created through Web.IIS is seen by PridaRen.IIS, so a second create there
        // fails.
        Assert.StartsWith("ERR", PridaRen.IIS.IIS_SiteCreate("API", "/tmp", 20032));
        Assert.True(PridaRen.IIS.IIS_SiteExists("API"));
        Assert.Equal("OK", Web.IIS.IIS_SiteStart("API"));
        Assert.Equal("OK", PridaRen.IIS.IIS_SiteStop("API"));
        Assert.Equal("OK", Web.IIS.IIS_SiteStart("API"));
        Assert.Equal("OK", PridaRen.IIS.IIS_SiteStart("API"));
    }
}
