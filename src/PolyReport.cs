/*
 * Holds the records a PDF report renderer works with, plus a Word mail-merge helper. Info
 * describes one placed element (type, XML element, page, position, size) and recomputes YH
 * whenever Y or H is set. PageInfo carries per-page state. UnitReport loads a report definition by
 * id from the POLYREPORT table, builds a grouped and sorted query, and fetches the rows. For a
 * top-level report it also sets page size and margins on the shared PolyReport. Nested reports
 * link to their caller through Parent. WordExport.Fusion copies a .docx template and repeats its
 * body once per data row, filling {column} placeholders.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using iText.Commons.Utils;
using iText.IO.Font;
using iText.IO.Image;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas;
using iText.Kernel.Pdf.Xobject;
using iText.Layout;
using iText.Layout.Properties;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Image = iText.Layout.Element.Image;
using Path = System.IO.Path;

namespace PridaRen
{
    class Info
    {
        public string Type;
        public string Id;
        public System.Xml.XmlElement Elt;
        public object Obj;
        public int Page;
        public float X;

        private float y;
        /// <summary>
        /// Setting Y or H recomputes YH. For type "l", YH is y when y equals h, otherwise h; for
        /// any other type it is y + h. Example: y=10, h=5 gives 15 for type "t" but 5 for type "l".
        /// </summary>
        public float Y
        {
            get { return y; }
            set
            {
                y = value;
                YH = Type == "l" ? (y == h ? y : h) : y + h;
            }
        }

        public float W;

        private float h;
        public float H
        {
            get { return h; }
            set
            {
                h = value;
                YH = Type == "l" ? (y == h ? y : h) : y + h;
            }
        }

        public float YH;
        public bool BottomPage;
        public bool StartInBottomPage;
        public bool KeepUnit;
        public int Plan;
        public string EndSection;
        public bool HasPageInfo;
        public string Value;
        public Info RectangleParagraph;
        public DeviceRgb BackGroundColor;
        public bool RepeatGroupOnEachPage;
        public bool MoveToNextPage;
        public bool BottomOrigin = false;


        public Info(string type, System.Xml.XmlElement elt, object obj, int page, float x, float y, float w, float h, bool bottomPage, bool startInBottomPage, bool keepUnit, int plan, string endsection, bool hasPageInfo, DeviceRgb backGroundColor = null, bool repeatGroupOnEachPage = false)
        {
            // Type must be assigned before Y and H, because their setters read it to choose the YH
            // formula; the H assignment then produces the final YH.
            Type = type;
            Id = elt.GetAttribute("id");
            Elt = elt;
            Obj = obj;
            Page = page;
            X = x;
            Y = y;
            W = w;
            H = h;
            BottomPage = bottomPage;
            StartInBottomPage = startInBottomPage;
            KeepUnit = keepUnit;
            Plan = plan;
            EndSection = endsection;
            HasPageInfo = hasPageInfo;
            // The flag is copied from the static PolyReportVar at construction, so later changes
            // to PolyReportVar.BottomOrigin do not affect an existing Info.
            BottomOrigin = PolyReportVar.BottomOrigin;
            BackGroundColor = backGroundColor;
            RepeatGroupOnEachPage = repeatGroupOnEachPage;
        }

        /// <summary>
        /// Builds a zero-width, zero-height marker of type "zSection" at the given y, with Obj set
        /// to an empty string and RepeatGroupOnEachPage left false.
        /// </summary>
        public Info(System.Xml.XmlElement elt, int page, float y, bool bottomPage, DeviceRgb backGroundColor)
        {
            Type = "zSection";
            Id = elt.GetAttribute("id");
            Elt = elt;
            Obj = "";
            Page = page;
            X = 0;
            Y = y;
            W = 0;
            H = 0;
            BottomPage = bottomPage;
            StartInBottomPage = false;
            KeepUnit = false;
            Plan = 0;
            EndSection = "";
            HasPageInfo = false;
            BottomOrigin = PolyReportVar.BottomOrigin;
            BackGroundColor = backGroundColor;
        }
    }

    class PageInfo
    {
        public int Page;
        public bool IsEmpty;
        public float Yp;
        public int TotalPageCount;
        public int Scp;
        public float DiffBottomPage;
        public string PdfName;
        public int? pdfTotalPageCount;
        public bool oddPage;

        /// <summary>
        /// A new page starts marked empty with a total page count of zero.
        /// </summary>
        public PageInfo(int page, float yp)
        {
            Page = page;
            IsEmpty = true;
            Yp = yp;
            TotalPageCount = 0;
            oddPage = false;
        }
    }

    class UnitReport
    {
        public UnitReport Parent;
        public System.Xml.XmlElement EltParent;
        public System.Xml.XmlDocument XmlDoc = new System.Xml.XmlDocument();
        public System.Xml.XmlElement Elt;
        public DataTable Datas = new System.Data.DataTable();
        public DataRow DrPrint;
        public bool ZeroNoVisible;
        public List<PolyReportGroup> Groups = new System.Collections.Generic.List<PolyReportGroup>();
        public List<string> BackColors = new System.Collections.Generic.List<string>();
        public List<string> ForeColors = new System.Collections.Generic.List<string>();
        public List<string> Fonts = new List<string>();
        public Dictionary<System.Xml.XmlElement, string> DoubleDelete = new System.Collections.Generic.Dictionary<System.Xml.XmlElement, string>();
        public float Width;

        /// <summary>
        /// Points per millimetre (72 / 25.4). Example: 210 mm * MmPt ≈ 595.3 pt, the width of A4.
        /// </summary>
        public const float MmPt = 2.8346457f;
        public UnitReport()
        {
            DrPrint = Datas.NewRow();
        }
        /// <summary>
        /// Init returns early, leaving Parent and Datas untouched, when no XML is stored for the id
        /// or when the unfiltered probe query returns null. Single quotes in the id are doubled
        /// before being placed in the lookup SQL.
        /// </summary>
        public void Init(PolyReport prs, PolyData pold, string id, string filter, UnitReport parent, System.Xml.XmlElement eltParent)
        {
            string xml = (string)(pold.GetDataScalar("SELECT XML FROM POLYREPORT WHERE ID = '" + id.Replace("'", "''") + "'", false, false, 30000) ?? "");
            string orderBy = "";
            if (xml == "") return;
            Parent = parent;
            EltParent = eltParent;
            XmlDoc.LoadXml(xml);

            string sql = XmlDoc.SelectSingleNode("polyreport/params/sql")?.InnerText ?? "";
            // This first result is used only so AddGroup can check which group field names exist
            // as columns; the rows actually printed come from the rebuilt query below.
            DataTable dt = pold.GetDataQuery(sql, "", true, true, false, null, 30000, false, false);
            if (dt == null) return;

            ZeroNoVisible = General.GetBoolAtt((System.Xml.XmlElement)XmlDoc.SelectSingleNode("polyreport/params"), "zeronovisible");
            // + tri
            int pos = sql.ToUpper().LastIndexOf("ORDER BY ", StringComparison.InvariantCultureIgnoreCase);
            // Takes the first group in document order. AddGroup then descends into nested group
            // children, so outer groups sort before inner ones.
            Elt = (System.Xml.XmlElement)XmlDoc.SelectSingleNode("descendant::group");
            if (Elt != null)
            {
                AddGroup(Elt, dt, ref orderBy);
            }
            else
            {
                Elt = (System.Xml.XmlElement)XmlDoc.SelectSingleNode("descendant::details");
            }
            // The report's own ORDER BY columns follow the group columns, except those a group
            // already sorts by. The keyword is removed because it is added back once below.
            if (pos > 0)
                foreach (string col in sql.Substring(pos, sql.Length - pos).ToUpper().Replace("ORDER BY", "").Split(','))
                    if (!orderBy.Contains("[" + General.GetSQLStringWithoutAlias(col.Trim()).Split(' ')[0].Trim('[', ']') + "]", StringComparison.InvariantCultureIgnoreCase))
                        orderBy += col.Trim() + ", ";
            // Example: a group on Region with sort="desc" and a query ending "ORDER BY Region,
            // Name". The group contributes "[Region] desc, ", Region is skipped as already
            // present, and NAME (uppercased) is appended, giving "ORDER BY [Region] desc, NAME".
            if (orderBy != "")
            {
                if (orderBy.EndsWith(", ")) orderBy = orderBy.Substring(0, orderBy.Length - 2);
                orderBy = "ORDER BY " + orderBy;
            }
            // Only a SELECT is wrapped as subquery R, stripped of its own ORDER BY so the filter
            // and the combined order apply outside it. Any other statement runs unchanged, and
            // filter and orderBy are ignored.
            if (General.SQLIsSelect(sql))
            {
                sql = "SELECT R.* FROM (" + sql.Substring(0, pos == -1 ? sql.Length : pos) + ") R";
                if (filter != "") sql += " WHERE " + filter;
                if (orderBy != "") sql += " " + orderBy;
            }
            // A null result becomes an empty table so the column scan below still runs.
            Datas = pold.GetDataQuery(sql, "", false, false, false, null, 30000, false, false) ?? new DataTable();
            // + tri

            if (Parent == null)
            {
                Elt = (System.Xml.XmlElement)XmlDoc.SelectSingleNode("polyreport/params/printersetting/page");
                if (Elt != null)
                {
                    prs.Width = General.GetFloatAtt(Elt, "width") * MmPt;
                    Width = prs.Width;
                    prs.Height = General.GetFloatAtt(Elt, "height") * MmPt;
                    iText.Kernel.Geom.PageSize ps = new iText.Kernel.Geom.PageSize(prs.Width, prs.Height);
                    prs.PDF.SetDefaultPageSize(ps);
                }
                else
                {
                    prs.Width = 210 * MmPt;
                    prs.Height = 297 * MmPt;
                    prs.PDF.SetDefaultPageSize(iText.Kernel.Geom.PageSize.A4);
                }
                Elt = (System.Xml.XmlElement)XmlDoc.SelectSingleNode("polyreport/params/printersetting/marge");
                if (Elt != null)
                {
                    prs.Doc.SetLeftMargin(General.GetFloatAtt(Elt, "left") * MmPt);
                    prs.Doc.SetTopMargin(General.GetFloatAtt(Elt, "top") * MmPt);
                    prs.Doc.SetRightMargin(General.GetFloatAtt(Elt, "right") * MmPt);
                    prs.Doc.SetBottomMargin(General.GetFloatAtt(Elt, "bottom") * MmPt);
                }
            }
            // Columns whose names begin with these prefixes, matched case-insensitively, are
            // recorded in lower case.
            foreach (DataColumn dc in Datas.Columns)
            {
                if (dc.ColumnName.StartsWith("__backcolor__", StringComparison.CurrentCultureIgnoreCase)) BackColors.Add(dc.ColumnName.ToLower());
                if (dc.ColumnName.StartsWith("__forecolor__", StringComparison.CurrentCultureIgnoreCase)) ForeColors.Add(dc.ColumnName.ToLower());
                if (dc.ColumnName.StartsWith("__font__", StringComparison.CurrentCultureIgnoreCase)) Fonts.Add(dc.ColumnName.ToLower());
            }
        }

        /// <summary>
        /// The recursion stops when elt has no child group. Every group element in the chain gets a
        /// PolyReportGroup, even when its field is not a result column. sort2 is appended verbatim,
        /// without checks or duplicate removal.
        /// </summary>
        private void AddGroup(System.Xml.XmlElement elt, DataTable dt, ref string orderBy)
        {
            if (elt == null) return;
            string fieldName = elt.GetAttribute("fieldname");
            if (dt.Columns.Contains(fieldName) && !orderBy.Contains("[" + fieldName + "]"))
            {
                orderBy += "[" + fieldName + "]" + (General.GetStringAtt(elt, "sort") == "desc" ? " desc" : "") + ", ";
            }
            if (General.GetStringAtt(elt, "sort2") != "")
            {
                orderBy += General.GetStringAtt(elt, "sort2") + ", ";
            }
            Groups.Add(new PolyReportGroup(elt, this));
            AddGroup((System.Xml.XmlElement)elt.SelectSingleNode("group"), dt, ref orderBy);
        }

        /// <summary>
        /// Appends this unit's current row, then each ancestor's, innermost first. It fills and
        /// returns the same list it was given.
        /// </summary>
        public List<DataRow> GetDataRows(List<DataRow> drs)
        {
            if (DrPrint != null) drs.Add(DrPrint);
            if (Parent != null) Parent.GetDataRows(drs);
            return drs;
        }
    }
    class PolyReportGroup
    {
        public System.Xml.XmlElement Elt;
        public UnitReport Pr;
        public string FieldName;
        public string CurrentValue;
        public bool RepeatOnEachPage;
        public bool ReinitTotalPageCount;
        public PolyReportGroup(System.Xml.XmlElement elt, UnitReport pr)
        {
            Elt = elt;
            Pr = pr;
            FieldName = General.GetStringAtt(elt, "fieldname");
            // Seeded with a new GUID string rather than left empty, so it starts unequal to an
            // empty field value.
            CurrentValue = Guid.NewGuid().ToString();
            RepeatOnEachPage = General.GetBoolAtt(elt, "repeatoneachpage");
            ReinitTotalPageCount = General.GetBoolAtt(elt, "reinitpagenumber");
        }
    }

    class PolyReportImage
    {
        public readonly PdfImageXObject PDFImage;
        public readonly byte[] B;
        public PolyReportImage(byte[] b)
        {
            // The image bytes are decoded once into a PDF image XObject, and the raw bytes are
            // kept alongside it.
            PDFImage = new PdfImageXObject(ImageDataFactory.Create(b));
            B = b;
        }
    }

    public static class WordExport
    {
        /// <summary>
        /// Returns either an "ERR:" message or the path of the merged copy; the template file
        /// itself is never modified.
        /// </summary>
        public static string Fusion(string fileName, string fileDest, List<DataRow> drs)
        {
            if (!File.Exists(fileName)) return "ERR:Fichier Inexistant";
            // Without a destination, the copy goes to a "temp" folder under the current directory,
            // keeping the file name after the last backslash. Example: "C:\t\a.docx" becomes the
            // full path of temp\a.docx. An existing file there is overwritten.
            if (fileDest == null || fileDest == "") fileDest = Path.GetFullPath("temp\\" + fileName.Substring(fileName.LastIndexOf('\\') + 1, fileName.Length - (fileName.LastIndexOf('\\') + 1)));
            File.Copy(fileName, fileDest, true);
            using (WordprocessingDocument wordDoc = WordprocessingDocument.Open(fileDest, true))
            {

                Body docSourceBody = wordDoc.MainDocumentPart?.Document.Body;
                if (docSourceBody == null) return "ERR:Format non valide";

                // The original body children are captured before clearing, so each row appends
                // fresh deep clones of the untouched template. With no rows, the saved body is
                // empty.
                List<OpenXmlElement> blc = docSourceBody.Elements().ToList();
                docSourceBody.RemoveAllChildren();

                foreach (DataRow dr in drs)
                {
                    foreach (OpenXmlElement el in blc) docSourceBody.Append(el.CloneNode(true));
                    // Each pass scans the whole body, but placeholders in earlier copies are
                    // already replaced. A placeholder is matched only inside a single Text
                    // element, so one split across runs is left as is.
                    foreach (Text t in docSourceBody.Descendants<Text>())
                    {
                        List<string> champs = General.GetAcc(t.Text, "{", "}");
                        foreach (string champ in champs)
                        {
                            // Placeholders naming a missing column are kept literally. A DBNull
                            // value becomes an empty string through the concatenation.
                            if (dr.Table.Columns.Contains(champ)) t.Text = t.Text.Replace("{" + champ + "}", "" + dr[champ]);
                        }
                    }
                }
                wordDoc.MainDocumentPart?.Document.Save();
                return fileDest;
            }
        }
    }
}
