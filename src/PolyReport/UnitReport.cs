/*
 * Loads one report definition and its data. Init reads the report XML by id and runs its SQL once
 * to check columns and collect groups. It then reruns the SQL wrapped in a subquery with the
 * caller's filter and a merged ORDER BY, in which group sort columns come before the query's own.
 * Only a report without Parent sets the PDF page size and margins. GetDataRows walks the Parent
 * chain, collecting each level's print row.
 */
using iText.Kernel.Colors;
using iText.Kernel.Pdf;
using Microsoft.Data.SqlClient;
using SixLabors.ImageSharp;
using System.Data;
using System.Xml;

namespace PridaRen.PolyReport;

internal class UnitReport
{
    public float Width;
    public UnitReport Parent;
    public XmlElement EltParent;
    public XmlElement Elt;
    public DataRow DrPrint;
    public bool ZeroNoVisible;

    public XmlDocument XmlDoc = new XmlDocument();
    public DataTable Datas = new DataTable();
    public List<PolyReportGroup> Groups = [];
    public List<string> BackColors = [];
    public List<string> ForeColors = [];
    public List<string> Fonts = [];
    public Dictionary<XmlElement, string> DoubleDelete = [];

    /// <summary>
    /// Points per millimetre (72 / 25.4); for example, 210 mm × MmPt ≈ 595.28 pt, the A4 width used
    /// below.
    /// </summary>
    public const float MmPt = 2.8346457f;

    public UnitReport()
    {
        // NewRow gives a detached row of this first, empty table; the row is not added to Datas,
        // and Init later replaces Datas.
        DrPrint = Datas.NewRow();
    }

    public void Init(PolyReport prs, PolyData pold, string id, string filter, UnitReport parent, XmlElement eltParent)
    {
        // Quotes in the id are doubled so it stays one SQL string literal; a missing row yields an
        // empty string and Init stops.
        var sql =
            (string)pold.GetDataScalar(
                "SELECT XML FROM POLYREPORT WHERE ID = '" + id.Replace("'", "''") + "'", false, false, 30_000) ?? "";

        var orderBy = "";
        if (sql == "")
        {
            return;
        }

        Parent = parent;
        EltParent = eltParent;
        XmlDoc.LoadXml(sql);
        sql = XmlDoc.SelectSingleNode("polyreport/params/sql")?.InnerText ?? "";
        // This first run is used only to stop on failure and to check group field names against
        // its columns.
        var dt = pold.GetDataQuery(sql, "", true, true, false, null, 30_000, false, false);
        if (dt == null)
        {
            return;
        }

        ZeroNoVisible = General.GetBoolAtt((XmlElement)XmlDoc.SelectSingleNode("polyreport/params")!, "zeronovisible");

        var posOrder = sql.ToUpper().LastIndexOf("ORDER BY ", StringComparison.InvariantCultureIgnoreCase);
        Elt = (XmlElement)XmlDoc.SelectSingleNode("descendant::group");
        if (Elt != null)
        {
            //If not group, it's a report by details.
            AddGroup(Elt, dt, ref orderBy);
        }
        else
        {
            Elt = (XmlElement)XmlDoc.SelectSingleNode("descendant::details");
        }

        // Example: a group on CLIENT with sort="desc" over a nested group on YEAR gives "[CLIENT]
        // desc, [YEAR], ". Columns from the query's own ORDER BY are then appended uppercased,
        // unless their bracketed name is already there.
        if (posOrder > 0)
        {
            // a column already sorted for a group is not listed twice
            foreach (var col in sql[posOrder..].ToUpper().Replace("ORDER BY", "").Split(','))
                if (!orderBy.Contains("[" + General.GetSQLStringWithoutAlias(col.Trim()).Split(' ')[0].Trim('[', ']') + "]", StringComparison.InvariantCultureIgnoreCase))
                    orderBy += col.Trim() + ", ";
        }

        //Remove alias on column because order by _xxx does not work in SQL
        if (orderBy != "")
        {
            if (orderBy.EndsWith(", "))
            {
                orderBy = orderBy[..^2];
            }

            orderBy = General.GetSQLStringWithoutAlias(orderBy);
            orderBy = "ORDER BY " + orderBy;
        }

        //If there is a filter or a sort, we create a sub query to apply these parameters
        //Some data can be associated with the id (and not present in the sql)
        if (General.SQLIsSelect(sql))
        {
            // The original ORDER BY is cut off inside the derived table, since SQL Server rejects
            // ORDER BY there without TOP, and the merged sort is applied outside.
            sql = "SELECT R.* FROM (" + sql[..(posOrder == -1 ? sql.Length : posOrder)] + ") R";
            if (filter != "")
            {
                sql += " WHERE " + filter;
            }

            if (orderBy != "")
            {
                sql += " " + orderBy;
            }
        }
            
        // A failed query leaves an empty table rather than null, so the column scan below simply
        // finds nothing.
        Datas = pold.GetDataQuery(sql, "", true, false, false, null, 30_000, false, false) ?? new DataTable();
        if (Parent == null)
        {
            // Sizes come in millimetres from the XML and are converted to points; nested reports
            // leave page setup untouched.
            var ps = (XmlElement)XmlDoc.SelectSingleNode(
                  "polyreport/params/printersetting/page");
            if (ps != null)
            {
                prs.Width = General.GetFloatAtt(ps, "width") * MmPt;
                Width = prs.Width;
                prs.Height = General.GetFloatAtt(ps, "height") * MmPt;
                prs.PDF.SetDefaultPageSize(new iText.Kernel.Geom.PageSize(prs.Width, prs.Height));
            }
            else
            {
                //A4
                prs.Width = 595.27563f;
                prs.Height = 841.8898f;
                prs.PDF.SetDefaultPageSize(iText.Kernel.Geom.PageSize.A4);
            }
            ps = (XmlElement)XmlDoc.SelectSingleNode(
                "polyreport/params/printersetting/marge");
            if (ps != null)
            {
                prs.Doc.SetLeftMargin(General.GetFloatAtt(ps, "left") * MmPt);
                prs.Doc.SetTopMargin(General.GetFloatAtt(ps, "top") * MmPt);
                prs.Doc.SetRightMargin(General.GetFloatAtt(ps, "right") * MmPt);
                prs.Doc.SetBottomMargin(General.GetFloatAtt(ps, "bottom") * MmPt);
            }
        }

        foreach (DataColumn dataColumn in Datas.Columns)
        {
            // Matching ignores case, but names are stored lowercased.
            if (dataColumn.ColumnName.StartsWith("__backcolor__", StringComparison.CurrentCultureIgnoreCase))
            {
                BackColors.Add(dataColumn.ColumnName.ToLower());
            }

            if (dataColumn.ColumnName.StartsWith("__forecolor__", StringComparison.CurrentCultureIgnoreCase))
            {
                ForeColors.Add(dataColumn.ColumnName.ToLower());
            }

            if (dataColumn.ColumnName.StartsWith("__font__", StringComparison.CurrentCultureIgnoreCase))
            {
                Fonts.Add(dataColumn.ColumnName.ToLower());
            }
        }
    }

    private void AddGroup(XmlElement elt, DataTable dt, ref string orderBy)
    {
        // Ends the recursion once no nested group element is found.
        if (elt == null)
        {
            return;
        }

        //if [FIELDNAME is defined
        var fn = elt.GetAttribute("fieldname");
        // Fields missing from the query's columns, or already sorted, add no sort entry; sort2 is
        // appended verbatim, even if it repeats.
        if (dt.Columns.Contains(fn) && !orderBy.Contains("[" + fn + "]"))
        {
            orderBy +=
                $"[{fn}]{(General.GetStringAtt(elt, "sort") == "desc" ? " desc" : "")}, ";
        }

        //By default no sort if sort is not in #fieldname
        if (General.GetStringAtt(elt, "sort2") != "")
        {
            orderBy += General.GetStringAtt(elt, "sort2") + ", ";
        }

        Groups.Add(new PolyReportGroup(elt, this));
        // Recursing into the direct child group keeps Groups ordered from outermost to innermost
        // level.
        AddGroup((XmlElement)elt.SelectSingleNode("group"), dt, ref orderBy);
    }

    public List<DataRow> GetDataRows(List<DataRow> drs)
    {
        // Adds this level's print row first, then each ancestor's, so the list runs from innermost
        // report to root.
        if (DrPrint != null)
        {
            drs.Add(DrPrint);
        }

        Parent?.GetDataRows(drs);

        return drs;
    }
}
