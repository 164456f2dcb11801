/*
 * Unit tests of the General helpers and XmlUtilities, built only on in-memory DataTables with no
 * database. They cover placeholder substitution from data rows, brace parsing, yes/no words, SQL
 * literals, quick date entry, colour parsing, loading rows from a delimited string and an XML
 * round trip. Each test builds its own tables, so no test depends on another.
 */
using System.Data;
using System.Xml;
using PridaRen;
using Xunit;

namespace PridaRen.Tests;

public class GeneralTests
{
    /// <summary>
    /// Two one-row tables, ARTICLE and TIERS, both with a DESIGNATION column. The tests rely on an
    /// unqualified {DESIGNATION} taking the first row listed, and on {TIERS.DESIGNATION} reaching
    /// the second row. VIDE holds DBNull to exercise the null path.
    /// </summary>
    private static List<DataRow> Rows()
    {
        DataTable art = new("ARTICLE") { Columns = { "ARTICLE", "DESIGNATION", { "PRIX", typeof(decimal) }, { "ACTIF", typeof(bool) }, { "DATE", typeof(DateTime) }, "VIDE" } };
        art.Rows.Add("A1", "Clou d'acier", 12.5m, true, new DateTime(2025, 3, 4), DBNull.Value);
        DataTable tiers = new("TIERS") { Columns = { "TIERS", "DESIGNATION" } };
        tiers.Rows.Add("T1", "Dupont");
        return [art.Rows[0], tiers.Rows[0]];
    }

    [Fact]
    public void ReplaceAcc_substitutes_fields_formats_tables_and_quotes()
    {
        var rows = Rows();
        // By default the apostrophe is doubled, so the result can sit inside a SQL string literal.
        // The decimal 12.5m prints with a dot and the boolean true prints as 1.
        Assert.Equal("A1 Clou d''acier 12.5 1", General.ReplaceAcc(rows, "{ARTICLE} {DESIGNATION} {PRIX} {ACTIF}"));
        // Passing false turns the doubling off, so the apostrophe stays single.
        Assert.Equal("Clou d'acier / Dupont", General.ReplaceAcc(rows, "{DESIGNATION} / {TIERS.DESIGNATION}", false));
        // The text after a semicolon is a format applied to the typed value: dd/MM/yyyy for the
        // date and 0.00 for the decimal, which here is expected to print with a comma.
        Assert.Equal("04/03/2025 12,50", General.ReplaceAcc(rows, "{DATE;dd/MM/yyyy} {PRIX;0.00}"));
        // The delimiters are given explicitly, and with the last flag false a DBNull field is
        // written as the marker shown instead of being left empty.
        Assert.Equal("x=ȝNULLȝ", General.ReplaceAcc(rows, "x={VIDE}", true, "{", "}", false));
    }

    [Fact]
    public void ReplaceAcc_unknown_field_asks_or_stays()
    {
        var rows = Rows();
        // A field absent from every row is replaced by nothing, leaving the two spaces that
        // surrounded it.
        Assert.Equal("a  b", General.ReplaceAcc(rows, "a {Quelle date ?} b"));
        // With the last flag set, an unknown placeholder is kept exactly as written.
        Assert.Equal("a {p} b", General.ReplaceAcc(rows, "a {p} b", true, "{", "}", true, true));
        bool filled = false;
        // The ref overload keeps unknown placeholders and sets filled when at least one field
        // received a value.
        Assert.Equal("{p}/A1", General.ReplaceAcc(rows, "{p}/{ARTICLE}", ref filled));
        Assert.True(filled);
        filled = false;
        // A field that exists but holds DBNull does not count as filled.
        General.ReplaceAcc(rows, "{VIDE}", ref filled);
        Assert.False(filled);
    }

    [Fact]
    public void GetAcc_lists_innermost_accolades()
    {
        // Only innermost pairs are listed: in {{B} the outer opening brace has no matching close,
        // so only B comes back, and a format after a semicolon stays part of the entry.
        Assert.Equal(["A", "GETDATE();yyyy", "B"], "x{A} {GETDATE();yyyy} {{B}".GetAcc());
        // Custom delimiters can be passed; the content keeps its surrounding spaces, hence the
        // Trim.
        Assert.Equal(["C"], General.GetAcc("¥C Ð", "¥", "Ð").Select(s => s.Trim()).ToList());
    }

    /// <summary>
    /// Leading spaces and case are ignored, and a word that is neither yes nor no is neither true
    /// nor false.
    /// </summary>
    [Theory]
    [InlineData(" Oui", true, false)]
    [InlineData("non", false, true)]
    [InlineData("peut-être", false, false)]
    public void IsTrue_and_IsFalse(string value, bool isTrue, bool isFalse)
    {
        Assert.Equal(isTrue, General.IsTrue(value));
        Assert.Equal(isFalse, General.IsFalse(value));
    }

    [Fact]
    public void ProtoTypedata_writes_operator_and_literal()
    {
        DataTable dt = new() { Columns = { "S", { "N", typeof(int) }, { "D", typeof(DateTime) }, { "B", typeof(bool) } } };
        // Each result is an operator plus a literal, ready to follow a column name in SQL: text is
        // quoted with apostrophes doubled, numbers are bare and true becomes 1.
        Assert.Equal("='l''eau'", General.ProtoTypedata(dt.Columns["S"], "l'eau", false));
        Assert.Equal("=42", General.ProtoTypedata(dt.Columns["N"], 42, false));
        // DBNull gives IS NULL instead of an equality.
        Assert.Equal(" IS NULL", General.ProtoTypedata(dt.Columns["N"], DBNull.Value, false));
        // Dates are written in an ISO form with milliseconds.
        Assert.Equal("='2025-01-02T03:04:05.000'", General.ProtoTypedata(dt.Columns["D"], new DateTime(2025, 1, 2, 3, 4, 5), false));
        Assert.Equal("=1", General.ProtoTypedata(dt.Columns["B"], true, false));
    }

    [Fact]
    public void GetSQLStringWithoutAlias_removes_table_prefixes()
    {
        // Every alias prefix, bracketed or not, is dropped, while the dot inside the number 1.5 is
        // kept.
        Assert.Equal("ORDER BY NOM, [DATE] DESC, 1.5", General.GetSQLStringWithoutAlias("ORDER BY T.NOM, [A].[DATE] DESC, 1.5"));
    }

    [Fact]
    public void GetValidSequoiaDate_reads_quick_entries()
    {
        // The reference day is passed in, so results do not depend on the clock. 12 is a day of
        // the current month, 0306 is a day and month in the current year, +3 adds days (20 May + 3
        // = 23 May), and a full date is read as day/month/year.
        DateOnly today = new(2025, 5, 20);
        Assert.Equal(new DateTime(2025, 5, 12), General.GetValidSequoiaDate("12", "", today));
        Assert.Equal(new DateTime(2025, 6, 3), General.GetValidSequoiaDate("0306", "", today));
        Assert.Equal(new DateTime(2025, 5, 23), General.GetValidSequoiaDate("+3", "", today));
        Assert.Equal(new DateTime(2024, 12, 31), General.GetValidSequoiaDate("31/12/2024", "", today));
        // Day 32 does not exist, so the result is null.
        Assert.Null(General.GetValidSequoiaDate("32", "", today));
    }

    [Fact]
    public void Colors_parse_names_hex_and_rgb()
    {
        // Colours come back as ARGB hex with full alpha, so #FF0000 gives FFFF0000. An unknown
        // name falls back to the second argument, and empty text with no fallback gives null.
        Assert.Equal("FFFF0000", General.GetHexBinaryRgbColor("#FF0000", null)?.Value);
        Assert.Equal("FF000000", General.GetHexBinaryRgbColor("inconnue", "black")?.Value);
        Assert.Null(General.GetHexBinaryRgbColor("", null));
        // The text is read as semicolon-separated red, green and blue components.
        Assert.Equal([0, 128, 255], General.GetRgbColor("0;128;255", "white"));
    }

    [Fact]
    public void LoadDatatableWithStringValue_fills_typed_rows()
    {
        DataTable dt = new() { Columns = { "TITLE", "SQL", { "PARALLEL", typeof(bool) } } };
        // ¶ separates the values of a row and ¦ separates rows. Values are converted to the column
        // types, so Oui becomes true, and a row with fewer values leaves the remaining columns
        // DBNull.
        General.LoadDatatableWithStringValue(dt, "r1¶SELECT 1¶Oui¦r2¶SELECT 2");
        Assert.Equal(2, dt.Rows.Count);
        Assert.Equal(true, dt.Rows[0]["PARALLEL"]);
        Assert.Equal(DBNull.Value, dt.Rows[1]["PARALLEL"]);
    }

    [Fact]
    public void DataTable_xml_round_trip()
    {
        DataTable dt = new("actionlist") { Columns = { "ACTION", { "INACTIF", typeof(bool) } } };
        dt.Rows.Add("requête", false);
        string file = Path.GetTempFileName();
        XmlUtilities.SaveDataTableToXml(dt, file);
        XmlDocument doc = new();
        // The saved file holds the rows only, so the XML declaration is stripped and the content
        // is wrapped in a root element before reading back. Clone supplies an empty table with the
        // same typed columns.
        doc.LoadXml("<actionlist>" + File.ReadAllText(file).Replace("<?xml version=\"1.0\" standalone=\"yes\"?>", "") + "</actionlist>");
        DataTable back = XmlUtilities.FillDataTableWithXml(doc.DocumentElement!, dt.Clone());
        Assert.Equal("requête", back.Rows[0]["ACTION"]);
        Assert.Equal(false, back.Rows[0]["INACTIF"]);
    }
}
