/*
 * Builds a PDF report from an XML layout and database rows in two passes: layout first, then
 * drawing. Load initialises the main UnitReport, and Calc walks its rows, opening and closing
 * groups and laying out sections through CalcSection. CalcSection hands each child element to
 * CalcParagraph, CalcRTF, CalcImage, CalcRectangle, CalcLine, CalcSubReport or CalcDrawing. These
 * draw nothing; they append positioned Info records to Infos, while Pinf keeps a PageInfo for each
 * PDF page, and the cursor fields xp, yp, PageNumber, LimitY and OnePageSection are shared by all
 * of them. Once the rows are done, Load removes a trailing empty page, stretches or shifts
 * bottom-page objects, closes end-section shapes, lays out page headers and footers, writes page
 * numbers, lets Draw render every Info by page and plan, closes the document and merges extra PDFs
 * into it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using iText.IO.Font.Constants;
using iText.IO.Image;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Action;
using iText.Kernel.Pdf.Annot;
using iText.Kernel.Pdf.Canvas;
using iText.Kernel.Pdf.Xobject;
using iText.Kernel.Utils;
using iText.Layout;
using iText.Layout.Element;
using iText.Layout.Layout;
using iText.Layout.Properties;
using iText.Layout.Renderer;

namespace PridaRen.PolyReport
{
    public partial class PolyReport
    {
        /// <summary>
        /// Final output path; the constructor guarantees it ends in .pdf and places a bare file
        /// name in the temporary folder.
        /// </summary>
        public readonly string Filename;
        public PolyData Pold;
        public PdfDocument PDF;
        public Document Doc;
        /// <summary>
        /// PageInfo list kept in step with the PDF pages: entry i describes page i + 1, and code
        /// reads it as Pinf[PageNumber - 1], so every page added to or removed from PDF must be
        /// mirrored here.
        /// </summary>
        private readonly List<PageInfo> Pinf = [];
        /// <summary>
        /// Layout records produced by the Calc methods and consumed by Draw. Type codes seen in
        /// this class: p paragraph, r rectangle, rp rectangle behind a paragraph, l line, i image,
        /// c circle, x polygon; types beginning with z, and "footers", are position markers that
        /// Draw's switch has no case for.
        /// </summary>
        private readonly List<Info> Infos = [];
        /// <summary>
        /// Images already turned into PDF XObjects; CalcImageAdd compares raw bytes against this
        /// list so identical pictures reuse one XObject.
        /// </summary>
        private readonly List<PolyReportImage> ImgDatas = [];
        /// <summary>
        /// Groups opened by OpenGroup and not yet removed by CloseGroup; NewPage repeats headers
        /// only for groups found here, or for any repeating group when the list is empty.
        /// </summary>
        private readonly List<PolyReportGroup> OpenGroups = [];
        /// <summary>
        /// Font cache keyed by the lower-case font name plus "B" and/or "I", e.g. "arialBI";
        /// GetFont seeds it with an "arial" entry and falls back to the DefaultFont entry.
        /// </summary>
        private readonly Dictionary<string, PdfFont> Fonts = [];
        /// <summary>
        /// Text substituted for {__param__} tokens in ReplaceAccReport.
        /// </summary>
        private readonly string Param;
        /// <summary>
        /// Page width and height in points. Layout Y grows downward from the top of the page, and
        /// Draw turns it into PDF coordinates with Height - y.
        /// </summary>
        public float Width;
        public float Height;
        /// <summary>
        /// Sum of all pageheader and pagefooter heights in points, computed in Load; they reserve
        /// space above and below the body.
        /// </summary>
        public float PageHeaderHeight;
        public float PageFooterHeight;
        /// <summary>
        /// Millimetres-to-points factor (72 points per inch divided by 25.4 mm per inch); every
        /// size attribute in the layout is multiplied by it, e.g. 10 mm gives 28.35 pt.
        /// </summary>
        public const float MmPt = 2.8346457f;
        /// <summary>
        /// xp is the left offset of the current report (left margin plus enclosing subreport
        /// offsets), yp the current cursor measured from the page top, and LimitY the lowest y body
        /// content may reach before a section is cut onto a new page.
        /// </summary>
        private float xp, yp, LimitY;
        /// <summary>
        /// BottomPage tags new Infos for AdjustBottomPage; CalcHFPage is true while
        /// CalcHeaderFooterPage lays out page headers and footers; BuildNewPage stops NewPage from
        /// re-entering itself while it lays out repeated group headers.
        /// </summary>
        private bool BottomPage, CalcHFPage, BuildNewPage;
        /// <summary>
        /// OnePageSection holds the sectiononcompletepage value (1 to 4) of the section that owns
        /// the whole page, or 0; it sets LimitY in CalcSection, the keep-unit start in
        /// GetKeepUnitStart and, through PageInfo.Scp, which pages get a header or footer.
        /// </summary>
        private int PageNumber, OnePageSection;
        private Canvas? Cv;
        private readonly UnitReport PrMain;
        /// <summary>
        /// Group whose trailing page break is being inserted; NewPage drops it and the groups
        /// listed after it from the headers it repeats.
        /// </summary>
        private PolyReportGroup? DontRepeatGroup;
        /// <summary>
        /// OnRepeatGroupOnEachPage tags Infos made while repeating group headers, so TestEmptyPage
        /// ignores them; CalcDrawingObjects tags Infos made by CalcDrawing, so Draw skips the
        /// centre correction it applies to rotated paragraphs.
        /// </summary>
        private bool OnRepeatGroupOnEachPage, CalcDrawingObjects;
        private string DefaultFont = "arial";
        private float DefaultFontSize = 10f;
        /// <summary>
        /// Filled by GetKeepUnitStartElt with the keepunit="true" element it reaches last in its
        /// upward walk; FindKeepUnitStart then looks up where that element started.
        /// </summary>
        private XmlElement? LastKeepUnit;
        /// <summary>
        /// Section that holds the subreport being laid out; NewPage saves and restores it, then
        /// checks end-section shapes against it.
        /// </summary>
        private XmlElement? SubReportSection;
        /// <summary>
        /// Y where every column of a multi-column detail row starts; NewPage resets it to the top
        /// of the new page's content area.
        /// </summary>
        private float startyMulticolumn;

        /// <summary>
        /// Accepted values for the linefeed attribute and the page-break columns, in English and
        /// French. "before and after" appears in both arrays, so it breaks on both sides.
        /// </summary>
        private readonly string[] lineFeedBefore = ["before", "before and after", "avant", "avant et après"];
        private readonly string[] lineFeedAfter = ["after", "before and after", "après", "avant et après"];

        /// <summary>
        /// Opens the data connection and the output PDF. An empty file name becomes a GUID-named
        /// temp file, a bare name goes to the temp folder, and .pdf is appended when missing. If
        /// the PDF helper throws, the error is shown and a plain PdfWriter is opened in the temp
        /// folder instead, under a GUID name when the name fails validation.
        /// </summary>
        public PolyReport(string connectionString, string filename, string param)
        {
            Pold = new PolyData(connectionString);
            // Data-layer warnings are shown to the user as errors while the report runs.
            Pold.Warning += Pold_Warning;
            if ((filename ?? "") == "")
                filename = General.GetTmpFile($"{Guid.NewGuid()}.pdf");
            if (Path.GetFileName(filename) == filename)
                filename = General.GetTmpFile(filename);
            if (!filename.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase))
                filename += ".pdf";
            // Creates the target directory before any writer tries to open a file in it.
            General.TestDirectory(Path.GetDirectoryName(filename)!);
            Filename = filename;
            General.TestDirectory(Path.Combine("..", "Temp"));
            try
            {
                // Both branches leave PDF and Doc ready. Doc is the layout Document that Draw adds
                // positioned paragraphs to, and it reads margins from it.
                this.PDF = global::PridaRen.PolyReport.PDF.GetNewPDF(filename, false, "Nouveau Document", "Velbetor Informatique", "", "", "");
                Doc = new Document(this.PDF);
            }
            catch (Exception ex)
            {
                General.ShowMsg(ex.Message, General.TypeMessage.Normal);
                Filename = General.GetTmpFile(Path.GetFileName(Filename));
                if (!General.IsValidFileName(Filename))
                    Filename = General.GetTmpFile($"{Guid.NewGuid()}.pdf");
                this.PDF = new PdfDocument(new PdfWriter(Filename));
                Doc = new Document(this.PDF);
            }
            PrMain = new UnitReport();
            Param = param;
            // The installed-font map is filled once and kept in General, so later reports reuse
            // it; GetFont looks up non-standard font names in it.
            if (General.InstallFonts.Count == 0)
                General.InstallFonts = PridaRen.Appli.App.GetComputerFont();
        }

        private void Pold_Warning(object? sender, PolyDataWarning e)
        {
            General.ShowMsg(e.Message, General.TypeMessage.Error);
        }

        /// <summary>
        /// Runs the whole pipeline and returns the PDF path, or "NoData" when the main query
        /// returns no rows or any step throws (the error is shown first). The steps after Calc must
        /// keep their order; each one is commented below.
        /// </summary>
        public async Task<string> Load(string id, string filter, string[]? mergeDocs)
        {
            try
            {
                General.ShowMsg("Exécution de la requête principale de votre état. Veuillez patienter...", General.TypeMessage.Normal);
                // Initialises the main report with no parent report or parent element, which is
                // how IsBottomPage and GetKeepUnitStartElt know to stop climbing.
                PrMain.Init(this, Pold, id, filter, null, null);
                if (PrMain.Datas.Rows.Count > 0)
                {
                    xp = Doc.GetLeftMargin();
                    // Every pageheader element in the layout adds its height, converted to points;
                    // e.g. headers of 15 mm and 5 mm give 20 × 2.8346 ≈ 56.7 pt of reserved space.
                    var ph = PrMain.Elt?.OwnerDocument.SelectNodes("descendant::pageheader");
                    if (ph != null)
                        foreach (XmlElement e in ph)
                            PageHeaderHeight += General.GetFloatAtt(e, "height") * MmPt;
                    ph = PrMain.Elt?.OwnerDocument.SelectNodes("descendant::pagefooter");
                    if (ph != null)
                        foreach (XmlElement e in ph)
                            PageFooterHeight += General.GetFloatAtt(e, "height") * MmPt;
                    // Body limit: for an 842 pt page with a 36 pt bottom margin and a 56.7 pt
                    // footer, content may reach y = 749.3.
                    LimitY = Height - Doc.GetBottomMargin() - PageFooterHeight;
                    // The defaultfont parameter is read as "name,size,third"; only a value with
                    // exactly three comma-separated parts overrides the defaults, e.g.
                    // "verdana,9,0" sets DefaultFont to verdana and DefaultFontSize to 9.
                    var arStr = General.GetStringAtt((XmlElement?)PrMain.Elt?.OwnerDocument.SelectSingleNode("polyreport/params"), "defaultfont").Split(',');
                    if (arStr.Length == 3)
                    {
                        DefaultFont = arStr[0];
                        DefaultFontSize = float.Parse(arStr[1]);
                    }
                    // Requesting arial first puts the "arial" entry into Fonts, which GetFont and
                    // ApplyFont use as their fallback.
                    GetFont("arial", false, false);
                    Calc(PrMain);
                    // lastControl true skips the Scp and oddPage exemptions, so a trailing page
                    // left empty by a final break can still be removed.
                    TestEmptyPage(PageNumber, true);
                    // Bottom-page shifting and end-section closing run on body Infos before
                    // CalcHeaderFooterPage adds header and footer Infos, so those are not moved or
                    // stretched.
                    AdjustBottomPage();
                    FinishRectangleAndLineEndSection();
                    CalcHeaderFooterPage();
                    // Runs after headers and footers exist, so their {pagenumber} texts are
                    // rewritten too, and before Draw renders the paragraphs.
                    ReplacePageNumberAndTotalPageCount();
                    Draw();
                    // Closing the document writes the file; MergeDocuments reopens it from disk,
                    // so it must come after.
                    Doc.Close();
                    MergeDocuments(mergeDocs);
                    // For a first row of type "Facture Client", EFacture.CreateFactureX is awaited
                    // on the written file. Its result goes into ET_GLOBAL: a result starting with
                    // "ERR" is stored in PA_ERREUR and PA_FACTUR_X is cleared; otherwise the error
                    // is cleared and PA_FACTUR_X gets the server date.
                    if (PrMain.Datas.Rows.Count > 0 && PrMain.Datas.Columns.Contains("TYPE") && PrMain.Datas.Columns.Contains("ID"))
                    {
                        if (string.Equals($"{PrMain.Datas.Rows[0]["TYPE"]}", "Facture Client", StringComparison.CurrentCultureIgnoreCase))
                        {
                            var idet = $"{PrMain.Datas.Rows[0]["ID"]}";
                            var res = await EFacture.CreateFactureX(Filename, idet);
                            if (res.StartsWith("ERR"))
                                Pold.ExecuteQuery($"UPDATE ET_GLOBAL SET PA_ERREUR = '{res.Replace("'", "''")}', PA_FACTUR_X = NULL WHERE ID = '{idet.Replace("'", "''")}'");
                            else
                                Pold.ExecuteQuery("UPDATE ET_GLOBAL SET PA_ERREUR =  NULL, PA_FACTUR_X = GETDATE() WHERE ID = '" + idet.Replace("'", "''") + "'");
                        }
                    }
                    return Filename;
                }
                else
                    return "NoData";
            }
            catch (Exception e)
            {
                General.ShowMsg(e.Message, General.TypeMessage.Error);
                return "NoData";
            }
        }

        /// <summary>
        /// Replaces placeholder pages with their PDFs, then appends caller-supplied files. For each
        /// PageInfo carrying a PdfName (set by CalcImage), the placeholder pages are cut out of the
        /// written file and the external PDF is merged in at that position. mergeDocs entries
        /// containing '*' are expanded with Directory.GetFiles in their folder, and missing files
        /// are skipped.
        /// </summary>
        private void MergeDocuments(string[]? mergeDocs)
        {
            foreach (PageInfo i in Pinf.Where(o => o.PdfName != null))
            {
                if (i.PdfName != null)
                {
                    string f = General.GetTmpFile("merge.pdf");
                    var pdffin = new PdfDocument(new PdfReader(Filename), new PdfWriter(f));
                    // i.Page est devenu le numéro dans sa section : la page du document est sa place dans Pinf
                    int index = Pinf.IndexOf(i);
                    // Removing page index + 1 repeatedly works because later pages shift up after
                    // each removal; e.g. index 4 with a 3-page PDF removes pages 5, 6 and 7.
                    for (int j = 1; j <= i.pdfTotalPageCount; j++)
                        pdffin.RemovePage(index + 1);
                    pdffin.Close();
                    // The trimmed copy overwrites the report before the merge inserts the external
                    // pages at the same index.
                    File.Copy(f, Filename, true);
                    global::PridaRen.PolyReport.PDF.MergePDFsAndAttachFiles(Filename, false, "", "Sequoia PX", "", "", "Velbetor Informatique", [i.PdfName], null, index);
                }
            }
            if (mergeDocs != null)
            {
                try
                {
                    List<string> mergeFiles = [];
                    foreach (string mergeFile in mergeDocs)
                    {
                        if (mergeFile.Contains('*'))
                        {
                            var f = Path.GetDirectoryName(mergeFile) ?? "";
                            if (Directory.Exists(f))
                                foreach (var fic in Directory.GetFiles(f, Path.GetFileName(mergeFile)))
                                    mergeFiles.Add(fic);
                        }
                        else if (File.Exists(mergeFile))
                            mergeFiles.Add(mergeFile);
                    }
                    if (mergeFiles.Count > 0)
                        global::PridaRen.PolyReport.PDF.MergePDFsAndAttachFiles(Filename, false, "", "Sequoia PX", "", "", "Velbetor Informatique", [.. mergeFiles], null, -1);
                }
                catch (Exception e)
                {
                    // A failing merge is shown as a normal message and leaves the report as
                    // written so far.
                    General.ShowMsg(e.Message, General.TypeMessage.Normal);
                }
            }
        }

        /// <summary>
        /// Starts a page and puts the cursor below the page header. Before that it tries to drop
        /// the current page if nothing visible was laid on it. On later pages, outside full-page
        /// sections, it lays out the headers of repeating groups again. It then records a PageInfo
        /// and rechecks end-section shapes.
        /// </summary>
        private void NewPage(UnitReport pr, XmlElement? section)
        {
            TestEmptyPage(PageNumber, false);
            // NewPage lays out group headers through CalcSection, which can ask for another page;
            // this flag makes such nested calls return at once.
            if (BuildNewPage)
                return;
            BuildNewPage = true;
            var saveStartX = xp;
            xp = Doc.GetLeftMargin();
            PDF.AddNewPage();
            // Cursor starts under the top margin and the combined page-header height.
            yp = Doc.GetTopMargin() + PageHeaderHeight;
            // PageNumber comes from the PDF itself, so it stays equal to Pinf.Count + 1 until
            // Pinf.Add below.
            PageNumber = PDF.GetNumberOfPages();
            // Cv is the canvas GetWidth and GetHeight measure against; it is recreated for every
            // page.
            Cv = new Canvas(PDF.GetPage(PageNumber), PDF.GetPage(PageNumber).GetPageSizeWithRotation());
            var saveSectionParent = SubReportSection;
            if (OnePageSection == 0 && PageNumber > 1)
            {
                OnRepeatGroupOnEachPage = true;
                // Collects repeating groups of this report, then climbs parent reports, adding
                // theirs, and stops at the first parent level that has none.
                var ar = pr.Groups.Where(o => o.RepeatOnEachPage).ToList();
                var okparent = false;
                while (pr?.Parent != null)
                {
                    okparent = false;
                    foreach (var g in pr.Parent.Groups.Where(o => o.RepeatOnEachPage))
                    {
                        ar.Add(g);
                        okparent = true;
                    }
                    pr = pr.Parent;
                    if (!okparent)
                        break;
                }
                // Groups from DontRepeatGroup onward are dropped; e.g. list [A, B, C] with
                // DontRepeatGroup B removes C and B, leaving only A to repeat.
                if (DontRepeatGroup != null)
                {
                    var ig = ar.IndexOf(DontRepeatGroup);
                    if (ig >= 0)
                    {
                        for (int i = ar.Count - 1; i >= ig; i--)
                            ar.RemoveAt(i);
                    }
                }
                for (int i = 0; i < ar.Count; i++)
                {
                    // Passing the section that triggered the break stops CalcHeaderGroup at that
                    // section, so a header cut mid-way is not printed twice.
                    if (OpenGroups.Contains(ar[i]) || OpenGroups.Count == 0)
                        CalcHeaderGroup(ar[i].Pr, ar[i], section);
                }
                OnRepeatGroupOnEachPage = false;
            }
            xp = saveStartX;
            // The PageInfo stores yp after the repeated headers, which is where body content on
            // this page starts.
            Pinf.Add(new PageInfo(PageNumber, yp));
            Pinf[^1].Scp = OnePageSection;
            BuildNewPage = false;
            SubReportSection = saveSectionParent;
            startyMulticolumn = yp;
            // For a new page opened inside a subreport, or for a footer section, end-section
            // rectangles and lines on the page get continuation Infos if their target lies before
            // the section.
            if (section != null)
            {
                if (SubReportSection != null)
                    TestSectionUnderEndSection(SubReportSection);
                if (section.Name.StartsWith("footer", StringComparison.CurrentCultureIgnoreCase))
                    TestSectionUnderEndSection(section);
            }
        }

        /// <summary>
        /// Removes page pageNumber when nothing visible sits on it and returns true if it did.
        /// Unless lastControl is set, pages out of range, pages owned by a full-page section (Scp
        /// &gt; 0) and odd-page padding pages are kept. Marker Infos (type starting with 'z') and
        /// repeated group headers do not count as content.
        /// </summary>
        private bool TestEmptyPage(int pageNumber, bool lastControl)
        {
            if (!lastControl)
            {
                if (Pinf.Count <= (pageNumber - 1)  || Pinf.Count == 0 || Pinf[pageNumber - 1].Scp > 0 || Pinf[pageNumber - 1].oddPage)
                    return false;
            }
            if (!Pinf[pageNumber - 1].IsEmpty)
                return false;
            if (!Infos.Any(o => o.Page == pageNumber && !o.Type.StartsWith('z') && !o.RepeatGroupOnEachPage))
            {
                Infos.RemoveAll(o => o.Page == pageNumber);
                PDF.RemovePage(pageNumber);
                // TotalPageCount > 0 marks the end of a numbering segment; copying the last
                // entry's value onto the entry before it keeps that marker when the final page is
                // removed.
                if (Pinf.Count > 1)
                    Pinf[^2].TotalPageCount = Pinf[^1].TotalPageCount;
                Pinf.RemoveAt(pageNumber - 1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tags the section with a temporary GUID attribute to find its position in the serialized
        /// XML. For each end-section id used by rectangles or lines on the current page, when that
        /// id's text is not found after the section, it adds an Info built from the first Info
        /// whose Id matches, at the current page and yp. The attribute is removed afterwards, so
        /// the XML is unchanged.
        /// </summary>
        private void TestSectionUnderEndSection(XmlElement section)
        {
            var tid = Guid.NewGuid().ToString();
            section.SetAttribute("TempID", tid);
            var outXml = section.OwnerDocument.InnerXml;
            int posini = outXml.IndexOf(tid);
            var EndSections = Infos.Where(o => o.EndSection != "" && o.Page == PageNumber && (o.Type == "r" || o.Type == "l")).Select(o => o.EndSection).Distinct().ToList();
            try
            {
                foreach (var endSection in EndSections)
                {
                    // IndexOf returns -1 when the id text is absent, which also passes this test.
                    if (outXml.IndexOf(endSection, posini) <= posini)
                    {
                        // First throws when no Info has that Id; the empty catch below ends the
                        // loop at that point.
                        var pinf = Infos.First(o => o.Id == endSection);
                        Info ninf = new(pinf.Elt, PageNumber, yp, pinf.BottomPage, pinf.BackGroundColor);
                        Infos.Add(ninf);
                    }
                }
            }
            catch
            { }
            section.RemoveAttribute("TempID");
        }

        /// <summary>
        /// Lays out all rows of one report. For each row it closes groups whose value changed,
        /// opens new ones and lays out the details sections, applying breaks from the row and from
        /// the element. It closes every group after the last row. With a columnwidth on details,
        /// consecutive rows fill columns side by side before the cursor moves down.
        /// </summary>
        private void Calc(UnitReport pr)
        {
            try
            {
                if (pr == null || pr?.Datas == null)
                    return;
                if (pr.Datas.Rows.Count == 0)
                    return;
                var detailelt = (XmlElement?)pr.Elt?.SelectSingleNode("//details");
                float widthline = 0, saveX;
                int columnMax = 1;
                saveX = xp;
                if (detailelt != null)
                {
                    widthline = General.GetFloatAtt(detailelt, "columnwidth");
                    // Column count is floor(report width / column width), at least 1; e.g. a 510
                    // pt wide report with columnwidth 60 mm (170.08 pt) gets 3 columns.
                    columnMax = widthline == 0 ? 1 : Math.Max(1, (int)Math.Floor(pr.Width / (widthline * MmPt)));
                }
                for (int i = 0, max = pr.Datas.Rows.Count; i < max; i++)
                {
                    // Progress is only shown for the main report, as a percentage: row 50 of 200
                    // shows 25.
                    if (pr == PrMain)
                        General.ShowMsg("Progression constitution report", General.TypeMessage.Normal, null, "Séquoia Px-Pz", (int)(((float)(i + 1) / max) * 100f));
                    pr.DrPrint = pr.Datas.Rows[i];
                    // The first page is created lazily when the first row is laid out.
                    if (PDF.GetNumberOfPages() == 0)
                        NewPage(pr, null);
                    // Closing comes before opening so the footers of groups that ended print
                    // before the headers of the groups that start.
                    if (i > 0)
                        CloseGroup(pr, i);
                    OpenGroup(pr);
                    if (detailelt != null)
                    {
                        // Zero-size marker recording where this row's details start; Draw's switch
                        // has no case for it.
                        AddInfo("zDetails", detailelt, detailelt, 0, yp);
                        // A break requested by the row's data is applied before one set on the
                        // details element.
                        PageBreakinQuery(detailelt, pr, PageBreakType.Before);
                        PageBreakInElt(detailelt, pr, PageBreakType.Before);
                        if (widthline == 0)
                        {
                            foreach (XmlElement section in detailelt)
                                CalcSection(section, pr);
                        }
                        else
                        {
                            // Each column restarts at this y; pMax tracks the tallest column so
                            // the next row of columns starts below it, e.g. columns ending at 120,
                            // 135 and 125 from y = 100 leave yp at 135.
                            startyMulticolumn = yp;
                            float pMax = 0;
                            for (int col = 1; col <= columnMax; col++)
                            {
                                var saveMaxPage = PageNumber;
                                foreach (XmlElement section in detailelt)
                                    CalcSection(section, pr);
                                // When a column spilled onto a new page, that column's end
                                // replaces pMax instead of being compared with values from the
                                // previous page.
                                if (saveMaxPage < PageNumber)
                                    pMax = yp;
                                else
                                    pMax = Math.Max(pMax, yp);
                                if (i + 1 >= max)
                                    break;
                                // Peeks at the next row to see whether its group changes; if so,
                                // the footer closes the row of columns early and the new group
                                // opens at the left edge.
                                pr.DrPrint = pr.Datas.Rows[i + 1];
                                if (CloseGroup(pr, i + 1))
                                {
                                    xp = saveX;
                                    OpenGroup(pr);
                                    pMax = yp;
                                    break;
                                }
                                if (col == columnMax)
                                    break;
                                // The next row is consumed here, so the outer loop skips it; x
                                // moves one column width to the right and y returns to the row
                                // start.
                                i++;
                                pr.DrPrint = pr.Datas.Rows[i];
                                xp += widthline * MmPt;
                                yp = startyMulticolumn;
                            }
                            xp = saveX;
                            yp = pMax;
                        }
                        PageBreakinQuery(detailelt, pr, PageBreakType.After);
                        PageBreakInElt(detailelt, pr, PageBreakType.After);
                    }
                }
                // Passing Rows.Count forces CloseGroup to close every group, printing all
                // remaining footers.
                CloseGroup(pr, pr.Datas.Rows.Count);
            }
            catch (Exception a)
            {
                General.ShowMsg(a.Message, General.TypeMessage.Error);
            }
        }

        /// <summary>
        /// Lays out the sections under a group's headers element unless it is hidden. When
        /// exceptSection is given, it stops at the first header section that is exceptSection or
        /// comes after it; e.g. headers [H1, H2, H3] with a break inside H2 repeat only H1.
        /// </summary>
        private void CalcHeaderGroup(UnitReport pr, PolyReportGroup g, XmlElement? exceptSection)
        {
            var headerElt = (XmlElement?)g.Elt.SelectSingleNode("headers");
            if (headerElt != null && !EltIsHidden(headerElt, pr))
            {
                foreach (XmlElement hfSection in headerElt)
                {
                    if (exceptSection != null)
                    {
                        for (XmlElement? elt = exceptSection; elt != null; elt = (XmlElement?)elt.NextSibling)
                        {
                            if (elt == hfSection)
                                return;
                        }
                    }
                    CalcSection(hfSection, pr);
                }
            }
        }

        /// <summary>
        /// Lays out one section at the cursor and moves yp below it. It handles full-page sections
        /// and positions every visible child relative to the section top. The section grows to its
        /// tallest child, gets its background, and when it overflows LimitY it is handed to
        /// CutEndPage. Hidden sections still add their marker Info but take no space.
        /// </summary>
        private void CalcSection(XmlElement section, UnitReport pr)
        {
            PageBreakInElt(section, pr, PageBreakType.Before);
            var wasOnePageSection = 0;
            bool hd = EltIsHidden(section, pr);
            var saveLimitY = LimitY;
            // Only a visible section can start a full-page block, and only when none is active;
            // values 1 and 3 let content use the full page height, 2 and 4 stop at the bottom
            // margin, and any positive value opens a new page first.
            if (OnePageSection == 0 && !hd)
            {
                wasOnePageSection = (int)General.GetFloatAtt(section, "sectiononcompletepage");
                OnePageSection = wasOnePageSection;
                switch (wasOnePageSection)
                {
                    case 1:
                        LimitY = Height;
                        break;
                    case 2:
                        LimitY = Height - Doc.GetBottomMargin();
                        break;
                    case 3:
                        LimitY = Height;
                        break;
                    case 4:
                        LimitY = Height - Doc.GetBottomMargin();
                        break;
                }
                if (wasOnePageSection > 0)
                    NewPage(pr, section);
            }
            // Inside a full-page section nothing is treated as bottom-page content; otherwise the
            // flag comes from this section or its ancestors.
            BottomPage = OnePageSection <= 0 && IsBottomPage(pr, section);
            AddInfo("zSection", section, section, 0, yp);
            if (hd)
                return;
            // Every child starts from the same page and y, because children are placed by their
            // own top offsets; a subreport child can move the cursor, so both are reset before
            // each child.
            int savePageNumber = PageNumber;
            int wplan;
            float fyImage, wx, wy, wh, hsection = General.GetFloatAtt(section, "height") * MmPt, savey = yp, width, wrotation, wheight;
            bool emptySection = true;
            var sectionid = section.GetAttribute("id");
            bool fix;
            foreach (XmlElement n in section.ChildNodes)
            {
                if (!EltIsHidden(n, pr))
                {
                    PageNumber = savePageNumber;
                    yp = savey;
                    wheight = 0;
                    width = General.GetFloatAtt(n, "width") * MmPt;
                    // Children without a width are skipped, except lines, whose width may be zero
                    // for a vertical line.
                    if (width != 0 || n.Name == "line")
                    {
                        wx = General.GetFloatAtt(n, "left") * MmPt;
                        wy = General.GetFloatAtt(n, "top") * MmPt;
                        fyImage = savey + wy;
                        wh = General.GetFloatAtt(n, "height") * MmPt;
                        // Sizes are fixed for headers and footers, for fixedsize="true", for a
                        // font-size containing '*', and for charts; fixed text is shrunk to fit
                        // its box instead of growing it.
                        fix = CalcHFPage || General.GetBoolAtt(n, "fixedsize") || n.GetAttribute("font-size").Contains('*') || n.Name == "chart";
                        // Draw sorts by descending plan, so a higher plan is painted first and
                        // ends up underneath.
                        wplan = (int)General.GetFloatAtt(n, "plan");
                        wrotation = General.GetFloatAtt(n, "rotation");
                        if (wrotation != 0)
                            wrotation = (n.Name == "cell") ? (float)(Math.PI / (-180 / wrotation)) : (float)(wrotation * (Math.PI / 180));
                        switch (n.Name)
                        {
                            // A subreport receives x relative to the section because CalcSubReport
                            // adds it to xp itself; SubReportSection lets NewPage recheck
                            // end-section shapes while the subreport runs.
                            case "subreport":
                                SubReportSection = section;
                                wheight = CalcSubReport(n, pr, wx, fyImage, width, wh, fix);
                                SubReportSection = null;
                                break;
                            case "image":
                                wheight = CalcImage(n, pr, wx + xp, fyImage, width, wh, wplan, null, wrotation);
                                break;
                            case "cell":
                                wheight = CalcParagraph(n, pr, wx + xp, fyImage, width, wh, fix, wplan, wrotation);
                                break;
                            case "rectangle":
                                wheight = CalcRectangle(n, wx + xp, fyImage, width, wh, wplan, wrotation);
                                break;
                            case "line":
                                wheight = CalcLine(n, wx + xp, fyImage, wx + xp + width, fyImage + wh, wplan);
                                break;
                            case "drawing":
                                wheight = CalcDrawing(n, pr, wx + xp, fyImage, width, wh);
                                break;
                            default:
                                wheight = 0;
                                break;
                        }
                        // Any child that reported a height makes the section non-empty, which
                        // enables its background and stops deleteemptysection from removing it.
                        if (wheight != 0 && emptySection)
                            emptySection = false;
                        // A child's bottom is its top offset plus its height; a subreport's result
                        // already counts from the section top, so no offset is added.
                        wheight += n.Name == "subreport" ? 0 : wy;
                        // E.g. a 10 mm (28.35 pt) section with a cell 5 mm down that needs 30 pt
                        // grows to 14.17 + 30 = 44.17 pt; headers and footers keep their declared
                        // height.
                        if (hsection < wheight && !CalcHFPage)
                            hsection = wheight;
                    }
                }
            }
            if (section.GetAttribute("backcolor") != "" && !emptySection)
                CalcRectangle(section, xp, savey, pr.Width - (pr == PrMain ? Doc.GetLeftMargin() + Doc.GetRightMargin() : 0), hsection, 9999, 0);
            if (savey + hsection <= LimitY || CalcHFPage)
                PageBreakInElt(section, pr, PageBreakType.After);
            // A section whose id is the target of an end-section shape counts as non-empty, so it
            // keeps its place for that shape to reach.
            if (sectionid != "" & emptySection && Infos.Any(o => o.EndSection == sectionid))
                emptySection = false;
            // A section with deleteemptysection="true" and no content leaves yp unchanged and so
            // takes no space.
            if (!(General.GetBoolAtt(section, "deleteemptysection") && emptySection))
            {

                if (PageNumber == savePageNumber)
                {
                    if (savey + hsection > LimitY && !CalcHFPage)
                    {
                        // The gap between the section's bottom and the lowest object already on
                        // the page, kept below the moved content by CutEndPage; e.g. a section
                        // ending at 760 whose lowest object ends at 745 passes 15.
                        float below = savey + hsection - Infos.Where(o => o.Page == PageNumber).ToList().Max(o => o.YH);
                        CutEndPage(pr, below, section, hsection);
                    }
                    else
                        yp = savey + hsection;
                }
                else
                    yp = Pinf[PageNumber - 1].Yp;
            }
            // Ends the full-page block, restores the normal limit and opens a fresh page when more
            // sections follow or the main report still has rows.
            if (wasOnePageSection > 0)
            {
                OnePageSection = 0;
                LimitY = saveLimitY;
                if (section?.NextSibling != null || PrMain.Datas.Rows.IndexOf(PrMain.DrPrint) < (PrMain.Datas.Rows.Count - 1))
                    NewPage(pr, section);
            }

        }

        /// <summary>
        /// Lays out a text cell and returns the height it uses, or 0 when it produces nothing. The
        /// text goes through aggregates or field substitution, and booleans, QR codes and RTF take
        /// their own paths. Plain text is split into lines with the element's font, colour,
        /// alignment, padding and borders, then stored as a 'p' Info, with a linked 'rp' rectangle
        /// when it has borders or a background.
        /// </summary>
        private float CalcParagraph(XmlElement elt, UnitReport pr, float x, float y, float w, float h, bool fix, int plan, float rotation)
        {
            try
            {
                var t = XmlUtilities.GetValidXml(elt.InnerText);
                int numberpara = 1;
                var delIfDbl = General.GetBoolAtt(elt, "deleteifdouble");
                // Non-fixed cells with empty text return 0, which lets the section count as empty;
                // fixed cells go on so their box is kept.
                if (!fix)
                {
                    if (t == "" || t == null || t == "\r\n")
                        return 0;
                }
                // A text like {PRICE} names a column; the bare name drives per-field fonts,
                // colours, formats and the boolean check.
                var field = (General.IsFieldName(t) ? t.Replace("{", "").Replace("}", "") : "");
                // bordure virtuelle
                float.TryParse((General.GetStringAtt(elt, "border-left") + ";;;").Replace("none", "").Split(";")[1], out var fb);
                var bg = fb / 2;
                float.TryParse((General.GetStringAtt(elt, "border-top") + ";;;").Replace("none", "").Split(";")[1],out  fb);
                var bh = fb / 2;
                float.TryParse((General.GetStringAtt(elt, "border-right") + ";;;").Replace("none", "").Split(";")[1], out fb);
                var bd = fb / 2;
                float.TryParse((General.GetStringAtt(elt, "border-bottom") + ";;;").Replace("none", "").Split(";")[1], out fb);
                var bb = fb / 2;
                // A leading '=' (spaces ignored) is an aggregate handled by ReplaceCalcField.
                // Texts starting with iif, case or select are substituted with quoted values and
                // then compiled, while other texts are only substituted.
                if (t.Replace(" ","").StartsWith('='))
                    t = ReplaceCalcField(pr, t, pr.DrPrint, elt);
                else
                {
                    var rtl = t.StartsWith("iif", StringComparison.CurrentCultureIgnoreCase) || t.StartsWith("case", StringComparison.CurrentCultureIgnoreCase) || t.StartsWith("select ", StringComparison.CurrentCultureIgnoreCase);
                    t = ReplaceAccReport(t, field, elt, pr, !rtl, rtl, false).Replace("ȝNULLȝ", "");
                }
                if (!fix && t == "")
                    return 0;
                // A bool column prints as a checkbox: its frame, plus two diagonals when the value
                // is "1", using the full box height.
                if (pr.DrPrint.Table.Columns.Contains(field))
                {
                    if (pr.DrPrint.Table.Columns[field]?.DataType == typeof(bool))
                    {
                        CalcRectangle(elt, x, y, w, h, plan, rotation);
                        if (t == "1")
                        {
                            CalcLine(elt, x, y, x + w, y + h, plan);
                            CalcLine(elt, x, y + h, x + w, y, plan);
                        }
                        return h;
                    }
                }
                if (General.GetBoolAtt(elt, "qrcode"))
                {
                    fix = true;
                    // The text is encoded as a QR code image filling the box, and the box height
                    // is returned.
                    CalcImage(elt, pr, x, y, w, h, plan, General.GetQRCode(t, 20));
                    return h;
                }
                // RTF is detected after ignoring line breaks and tabs and goes to CalcRTF with the
                // border insets.
                if (t.Replace("\r", "").Replace("\n", "").Replace("\t", "").StartsWith("{\\rtf1"))
                {
                    // DoubleDelete remembers the last text per element, so a value equal to the
                    // previous row's is suppressed; a fixed cell still returns its height to keep
                    // its space.
                    if (delIfDbl)
                    {
                        pr.DoubleDelete.TryAdd(elt, "");
                        if (pr.DoubleDelete[elt] == t)
                            return fix ? h : 0;
                        else
                            pr.DoubleDelete[elt] = t;
                    }
                    return CalcRTF(elt, t, x, y, w, h, fix, plan, rotation, pr, field, bg, bh, bd, bb);
                }
                var pd = General.GetStringAtt(elt, "padding");
                Paragraph para = GetNewParagraph(null, w, pd);
                string fontName = GetFontDescription(elt, pr, field);
                // A '*' in the resolved font size also forces auto-fit.
                if (!fix && fontName.Split(',')[1].Contains('*'))
                    fix = true;
                // Line endings are normalised to \n before splitting, so each source line becomes
                // one Text.
                t = t.Replace("\r\n", "\n");
                t = t.Replace("\r", "\n");
                if (delIfDbl)
                {
                    pr.DoubleDelete.TryAdd(elt, "");
                    if (pr.DoubleDelete[elt] == t)
                        return fix ? h : 0;
                    else
                        pr.DoubleDelete[elt] = t;
                }
                // When the row has a LANGUE column with a value other than empty or French, the
                // text is translated.
                if (pr.DrPrint.Table.Columns.Contains("LANGUE"))
                {
                    var leng = $"{pr.DrPrint["LANGUE"]}";
                    if (leng != "" && leng != "française" && leng != "français")
                        t = General.GetTraduction(t, leng);
                }
                var arrt = t.Split("\n");
                float.TryParse(fontName.Split(',')[1].Replace("*", ""), out var fSize);
                // Unreadable or zero sizes fall back to DefaultFontSize.
                if (fSize == 0)
                    fSize = DefaultFontSize;
                DeviceRgb? color = GetColor(elt, "forecolor", "black", pr, field);
                var hyper = elt.GetAttribute("hypertext");
                // hypertext is substituted like the text itself; a non-empty result makes the
                // paragraph a URI link.
                if (hyper != "")
                {
                    var rtl = hyper.StartsWith("iif", StringComparison.CurrentCultureIgnoreCase) || hyper.StartsWith("case", StringComparison.CurrentCultureIgnoreCase) || hyper.StartsWith("select ", StringComparison.CurrentCultureIgnoreCase);
                    hyper = ReplaceAccReport(hyper, field, elt, pr, !rtl, rtl, true).Replace("ȝNULLȝ", "");
                    if (hyper != "")
                        para.SetAction(PdfAction.CreateURI(hyper));
                }
                PdfFont? pf = ApplyFont(null, fontName);
                // A font program named Code128 marks a barcode, which is laid out as fixed size,
                // measured 10% taller and raised 6 pt.
                bool codebar = pf.GetFontProgram().ToString() == "Code128";
                fix = fix || codebar;
                if (fix || CalcHFPage)
                    fSize = GetMagicSizeFont(t, w, h - bh - bb, 3, fSize, pf, pd);
                foreach (string txt in arrt)
                {
                    // Each line becomes a Text followed by \n except the last, so the paragraph
                    // keeps the line breaks.
                    var txt1 = new iText.Layout.Element.Text(GetValidText(txt) + ((numberpara < arrt.Length) ? "\n" : ""));
                    ApplyFont(txt1, fontName);
                    txt1.SetFontSize(fSize);
                    txt1.SetFontColor(color);
                    para.Add(txt1);
                    numberpara++;
                }
                SetHorizontalAlignment(para, elt);
                // Without a width the measured width is used, and x is taken as the anchor for
                // centre or right alignment; e.g. centred text 60 pt wide at x = 200 starts at
                // 170. Rotated text shifts y instead and moves x by 4.
                if (w == 0)
                {
                    w = GetWidth(para);
                    var at = elt.GetAttribute("text-align").ToLower();
                    switch (at)
                    {
                        case "center":
                            if (rotation == 0)
                                x -= w / 2;
                            else
                            {
                                y -= w / 2;
                                x += 4f;
                            }
                            break;
                        case "right":
                            if (rotation == 0)
                                x -= w;
                            else
                            {
                                y -= w;
                                x += 4f;
                            }
                            break;
                    }
                }
                // Height is measured at the inner width (width less both side insets), plus 0.1;
                // fixed cells use the box height instead.
                float hp = (GetHeight(para, w - bg - bd) + 0.1f) * (codebar ? 1.1f : 1f);
                float paragrapheight = fix ? h : hp;
                if (rotation != 0)
                    para.SetRotationAngle(rotation);
                para.SetHeight(paragrapheight);
                var va = elt.GetAttribute("vertical-align").ToLower();
                if (va == "middle")
                    para.SetVerticalAlignment(VerticalAlignment.MIDDLE);
                else if (va == "bottom")
                    para.SetVerticalAlignment(VerticalAlignment.BOTTOM);
                // The last flag marks paragraphs containing {pagenumber} or {totalpagecount};
                // ReplacePageNumberAndTotalPageCount rewrites their Text once pages are final.
                AddInfo("p", elt, para, x + bg, y - (codebar ? 6 : 0) + bh, w - bg - bd, paragrapheight, plan, rotation, "", t.Contains("{pagenumber}", StringComparison.CurrentCultureIgnoreCase) || t.Contains("{totalpagecount}", StringComparison.CurrentCultureIgnoreCase));
                Infos[^1].Value = t;
                var backcolor = GetColor(elt, "backcolor", "transparent", pr, field);
                // The frame uses plan + 1, so it is painted before the text. The paragraph Info
                // (Infos[^2]) is linked to it and it is retyped "rp", which lets CutMoveObjects
                // resize or move it when the paragraph is split.
                if (bg + bh + bd + bb > 0 || backcolor != null)
                {
                    CalcRectangle(elt, x, y, w, fix ? h : paragrapheight + bh + bb, plan + 1, rotation, backcolor);
                    Infos[^2].RectangleParagraph = Infos[^1];
                    Infos[^1].Type = "rp";
                }
                // The returned height includes the top and bottom insets.
                return paragrapheight + bh + bb;
            }
            catch (Exception e)
            { 
                General.ShowMsg(e.Message, General.TypeMessage.Error);
                return 0;
            }
        }

        /// <summary>
        /// Turns an RTF string into stacked paragraphs: each \par closes one paragraph, which
        /// becomes its own 'p' Info 2 pt below the previous one. Character formatting follows a
        /// stack of RtfFont states pushed on '{' and popped on '}'. An optional frame covering all
        /// paragraphs is added at the end, and the total height used is returned.
        /// </summary>
        private float CalcRTF(XmlElement elt, string rtf, float x, float y, float w, float h, bool fix, int plan, float rotation, UnitReport pr,
                                string field, float borderLeft, float borderTop, float borderRight, float borderBottom)
        {
            try
            {
                Paragraph? paraRTF = null;
                var prtf = new PolyRTF(rtf);
                int rtfAddIndent = 0;
                string quotedWord;
                string hyper = "";
                float rhp;
                float ypSave = y;
                bool hasPageInfo = false;
                string[] initialcolor = ["0", "0", "0"];
                string pd = General.GetStringAtt(elt, "padding");
                // The base state is Calibri at 10 half-points, black, left-aligned; it is never
                // popped, because '}' keeps at least one entry.
                List<RtfFont> font = [new("Calibri", 10, initialcolor, initialcolor, false, false, false, TextAlignment.LEFT, 0)];
                foreach (RtfElement e in prtf.Elts)
                {
                    switch (e.Config)
                    {
                        case "par":
                            break;
                        case "{":
                            font.Add((RtfFont)font[^1].Clone());
                            continue;
                        case "}":
                            if (font.Count > 1)
                                font.Remove(font[^1]);
                            continue;
                        case "tab":
                            // Tabs and explicit returns are added only once a paragraph exists.
                            if (paraRTF == null)
                                continue;
                            paraRTF.Add("");
                            continue;
                        case "return":
                            if (paraRTF == null)
                                continue;
                            paraRTF.Add("\r");
                            continue;
                        case "hyperlink":
                            // The link target is stored and used by the next text run, which
                            // becomes a Link.
                            hyper = e.Text;
                            continue;
                    }
                    if (e.Config.StartsWith("\\pict"))
                    {
                        // Picture size comes from picwgoal and pichgoal in twips, divided by 20 to
                        // give points, e.g. 2880 twips gives 144 pt.
                        var ar = e.Config[e.Config.IndexOf("picwgoal")..].Replace("picwgoal", "").Replace("pichgoal", "").Trim().Replace("}", "").Split("\\");
                        int.TryParse(ar[0], out var picw);
                        picw = picw / 20;
                        int.TryParse(ar[1], out var pich);
                        pich = pich / 20;
                        var arbyte = General.GetBytesFromHexString(e.Text.Replace("Щ", ""));
                        Image? imagertf = null;
                        try
                        {
                            imagertf = new Image(ImageDataFactory.Create(arbyte));
                        }
                        catch
                        {
                            //image base 64
                            try
                            {
                                arbyte = Convert.FromBase64String(e.Text);
                                imagertf = new Image(ImageDataFactory.Create(arbyte));
                            }
                            catch
                            { }
                            continue;
                        }
                        // A loaded picture is added to the open paragraph at that size; if no
                        // paragraph is open yet it is dropped.
                        if (imagertf != null)
                        {
                            imagertf.SetWidth(picw).SetHeight(pich);
                            paraRTF?.Add(imagertf);
                        }
                        continue;
                    }
                    // On \par the open paragraph is measured at the width left after indent and
                    // borders, stored as an Info and followed by a 2 pt gap.
                    if (paraRTF != null && e.Config == "par")
                    {
                        // A negative first-line indent could make the total negative; it is
                        // clamped to 0 here.
                        rtfAddIndent = Math.Max(rtfAddIndent, 0);
                        rhp = GetHeight(paraRTF, w - rtfAddIndent - borderLeft - borderRight);
                        AddInfo("p", elt, paraRTF, x + rtfAddIndent + borderLeft, y + borderTop, w - rtfAddIndent - borderLeft - borderRight, rhp, plan, rotation, "", hasPageInfo);
                        y += rhp + 2f;
                    }
                    if (paraRTF == null || e.Config == "par")
                    {
                        paraRTF = GetNewParagraph(null, w, pd);
                        rtfAddIndent = 0;
                    }
                    // \pard restores left alignment for the current state.
                    if (font.Count > 0 && e.IsPard)
                        font[^1].Align = TextAlignment.LEFT;
                    // Control words are split on backslashes; prefixing a quote anchors each
                    // pattern to the start of the word, so "cf2" is not read as font "f2".
                    string[] carRtf = e.Config.Split("\\");
                    for (int i = 0; i < carRtf.Length; i++)
                    {
                        var er = carRtf[i];
                        if (er != "")
                        {
                            quotedWord = "'" + er;
                            if (Rg_fs().IsMatch(quotedWord))
                                font[^1].FontSize = GetNumValue(er[2..]);
                            else if (Rg_f().IsMatch(quotedWord))
                                font[^1].Font = prtf.Fonts[GetNumValue(er[1..])];
                            else if (Rg_cf().IsMatch(quotedWord))
                                font[^1].Color = prtf.Colors[GetNumValue(er[2..])].Split(",");
                            else if (er == "b0")
                                font[^1].Bold = false;
                            else if (er == "b")
                                font[^1].Bold = true;
                            else if (er == "i0")
                                font[^1].Italic = false;
                            else if (er == "i")
                                font[^1].Italic = true;
                            else if (er == "ul0" || er == "ulnone")
                                font[^1].Underline = false;
                            else if (er == "ul")
                                font[^1].Underline = true;
                            else if (er == "qc")
                                font[^1].Align = TextAlignment.CENTER;
                            else if (er == "qj")
                                font[^1].Align = TextAlignment.JUSTIFIED;
                            else if (er == "qr")
                                font[^1].Align = TextAlignment.RIGHT;
                            else if (er == "ql")
                                font[^1].Align = TextAlignment.LEFT;
                            else if (er.StartsWith("li") || er.StartsWith("fi"))
                            {
                                // \li and \fi indents are added together in twips divided by 20,
                                // e.g. li720 adds 36 pt to the left offset.
                                int.TryParse(er[2..].ToString(), out var r);
                                if (r != 0 && paraRTF != null)
                                    rtfAddIndent += r / 20;
                            }
                            else if (er.StartsWith("highlight"))
                                font[^1].BackColor = prtf.Colors[GetNumValue(er[9..])].Split(",");
                        }
                    }
                    if (e.Text != "" && e.Text != "}" && e.Text != "{")
                    {
                        // Any run containing a page token marks every Info emitted from here on
                        // for page-number substitution.
                        hasPageInfo = hasPageInfo | e.Text.Contains("{pagenumber}", StringComparison.InvariantCultureIgnoreCase) || e.Text.Contains("{totalpagecount}", StringComparison.InvariantCultureIgnoreCase);
                        if (hyper != "")
                        {
                            paraRTF?.Add(new Link(GetValidText(e.Text), PdfAction.CreateURI(hyper)));
                            hyper = "";
                        }
                        else
                        {
                            var text = new Text(GetValidText(e.Text));
                            // Colours are "r,g,b" strings taken from the RTF colour table by
                            // index.
                            text.SetFontColor(new DeviceRgb(int.Parse(font[^1].Color[0]), int.Parse(font[^1].Color[1]), int.Parse(font[^1].Color[2])));
                            // A highlight of 0,0,0 is treated as no highlight.
                            if (font[^1].BackColor[0] != "0" || font[^1].BackColor[1] != "0" || font[^1].BackColor[2] != "0")
                                text.SetBackgroundColor(new DeviceRgb(int.Parse(font[^1].BackColor[0]), int.Parse(font[^1].BackColor[1]), int.Parse(font[^1].BackColor[2])));
                            text.SetFontSize(font[^1].FontSize / 2);
                            text.SetFont(GetFont(font[^1].Font, font[^1].Bold, font[^1].Italic));
                            // Arial, Times New Roman and Courier New map to built-in fonts with
                            // true bold and italic variants; other fonts get simulated bold and
                            // italic.
                            switch (font[^1].Font.ToLower())
                            {
                                case "arial":
                                case "times new roman":
                                case "courier new":
                                    break;
                                default:
                                    if (font[^1].Bold)
                                        text.SimulateBold();
                                    if (font[^1].Italic)
                                        text.SimulateItalic();
                                    break;
                            }
                            if (font[^1].Underline)
                                text.SetUnderline();
                            // The paragraph takes the alignment of its latest run.
                            paraRTF?.SetTextAlignment(font[^1].Align);
                            paraRTF?.Add(text);
                        }
                    }
                }
                // The last paragraph has no closing \par and is stored here. Vertical alignment
                // applies only to fixed boxes, e.g. box 40 and text 20 with middle pushes it down
                // 10.
                if (paraRTF != null)
                {
                    rhp = GetHeight(paraRTF, w - rtfAddIndent - borderLeft - borderRight);
                    var va = elt.GetAttribute("vertical-align").ToLower();
                    float yrtf;
                    if (fix && (va == "middle" || va == "bottom"))
                        yrtf = y + (h - rhp) / (va == "middle" ? 2 : 1);
                    else
                        yrtf = y;
                    AddInfo("p", elt, paraRTF, x + rtfAddIndent + borderLeft, yrtf + borderTop, w - rtfAddIndent - borderLeft - borderRight, rhp, plan, rotation, "", hasPageInfo);
                    y += rhp + 0.1f;
                }
                // The resolved background colour is written onto the element's backcolor
                // attribute, because CalcRectangle reads it from there; the frame has plan + 1 and
                // a height of the box or of the text, plus insets.
                if (borderLeft + borderTop + borderRight + borderBottom > 0)
                {
                    elt.SetAttribute("backcolor", GetColorName(elt, "backcolor", "transparent", pr, field));
                    CalcRectangle(elt, x, ypSave, w, (fix ? h : y - ypSave) + borderTop + borderBottom, plan + 1, 0);
                    Infos[^2].RectangleParagraph = Infos[^1];
                    Infos[^1].Type = "rp";
                }
                // Height used, from the first paragraph's top to the last one's bottom.
                return y - ypSave;
            }
            catch (Exception ex)
            {
                General.ShowMsg(ex.Message, General.TypeMessage.Error);
                return 0;
            }
        }

        /// <summary>
        /// Prepares a string for a Text element: a narrow no-break space becomes a normal space, a
        /// leading space is replaced by U+202B, and a leading tab is kept with U+202B placed before
        /// it.
        /// </summary>
        private static string GetValidText(string? value)
        {
            if (value == null)
                return "";
            value = value.Replace("\u202F", " "); //insécable fine
            if (value.StartsWith(' ')) //ie crash avec space au debut
                value = "\u202B" + value[1..];
            else if (value.StartsWith('\t'))
                value = "\u202B" + value;
            return value;
        }

        /// <summary>
        /// Records a rectangle and returns its height. When endsection names a target, the height
        /// is stored as minus topendsection in points; FinishRectangleAndLineEndSection or
        /// CalcHeaderFooterPage later turns that into a real height, and 0.01 is returned so the
        /// section counts as non-empty without growing.
        /// </summary>
        private float CalcRectangle(XmlElement elt, float x, float y, float w, float h, int plan, float rotation, DeviceRgb? backGroundColor = null)
        {
            try
            {
                var endsection = elt.GetAttribute("endsection");
                backGroundColor ??= GetColor(elt.GetAttribute("backcolor"), "transparent");
                if (endsection != "")
                {
                    h = -General.GetFloatAtt(elt, "topendsection") * MmPt;
                }
                AddInfo("r", elt, "r", x, y, w, h, plan, rotation, endsection, false, backGroundColor);
                return endsection != "" ? 0.01f : h;
            }
            catch
            { }
            return 0;
        }

        /// <summary>
        /// Records a line whose end point is kept in the W and H slots, which Draw reads as x2 and
        /// y2. An end-section line stores minus topendsection as its end y, to be resolved later.
        /// It returns 0.01 so the section counts as non-empty.
        /// </summary>
        private float CalcLine(XmlElement elt, float x1, float y1, float x2, float y2, int plan)
        {
            try
            {
                var endsection = elt.GetAttribute("endsection");
                if (endsection != "")
                {
                    y2 = -General.GetFloatAtt(elt, "topendsection") * MmPt;
                }
                AddInfo("l", elt, "l", x1, y1, x2, y2, plan, 0, endsection);

            }
            catch
            { }
            return 0.01f;
        }

        /// <summary>
        /// Resolves an image source and lays it out, returning the height used. Sources are tried
        /// in this order: bytes passed in, a text starting with two digits, a byte[] column, a
        /// column holding a path, and the text itself as a path. A path with a directory may be a
        /// wildcard: PDFs matched by it reserve placeholder pages filled by MergeDocuments, and
        /// other files are laid out as images. File paths return 0.
        /// </summary>
        private float CalcImage(XmlElement elt, UnitReport pr, float x, float y, float w, float h, int plan, byte[]? b = null, float rotation = 0)
        {
            try
            {
                var fix = General.GetBoolAtt(elt, "fixedsize");
                if (b != null)
                    return CalcImageAdd(elt, b, x, y, w, h, fix, plan, rotation);
                var field = XmlUtilities.GetValidXml(elt.InnerText) ?? "";
                string? fname = "";
                if (field == "")
                    return 0;
                // Text starting with two digits is read by General.GetBytesFromString as
                // space-separated byte values.
                if (General.IsNumeric(field[..2]))
                {
                    b = General.GetBytesFromString(field, " ");
                    if (b != null)
                        return CalcImageAdd(elt, b, x, y, w, h, fix, plan, rotation);
                }
                if (General.IsFieldName(field))
                    field = field.Replace("{", "").Replace("}", "");
                if (pr.DrPrint.Table.Columns.Contains(field))
                {
                    if (pr.DrPrint.Table.Columns[field]?.DataType == typeof(byte[]))
                    {
                        // Null or empty binary values give no image and no height.
                        if (pr.DrPrint[field] == DBNull.Value)
                            return 0;
                        if (pr.DrPrint[field] is byte[] byt)
                        {
                            if (byt.Length == 0)
                                return 0;
                            b ??= byt;
                            return CalcImageAdd(elt, b, x, y, w, h, fix, plan, rotation);
                        }
                    }
                    else
                        fname = $"{pr.DrPrint[field]}";
                }
                else
                    fname = field;
                if (fname != "")
                {
                    bool first = true;
                    int numberPage;
                    // Directory.GetFiles with the file part as pattern expands wildcards, so one
                    // element can bring several files.
                    if (fname.Contains(Path.DirectorySeparatorChar))
                    {
                        var f = Path.GetDirectoryName(fname) ?? "";
                        var infileexist = File.Exists(fname);
                        if (Directory.Exists(f))
                        {
                            foreach (var fic in Directory.GetFiles(f, Path.GetFileName(fname)))
                            {
                                if (fic.EndsWith("pdf", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    try
                                    {
                                        var pdfin = new PdfDocument(new PdfReader(fic));
                                        // Every page of a matched PDF reserves a page here with
                                        // Scp = 1 (no header or footer). The first PageInfo holds
                                        // the file name and every one holds the page count, which
                                        // MergeDocuments uses to swap the placeholders.
                                        numberPage = pdfin.GetNumberOfPages();
                                        for (int i = 0; i < numberPage; i++)
                                        {
                                            // Inside a full-page section the first page of the
                                            // first PDF reuses the current page instead of adding
                                            // one.
                                            if (OnePageSection == 0 || i > 0 || !first)
                                            {
                                                // The current page is also reused for the first PDF
                                                // page when it is page 1 and no Info has a positive
                                                // bottom yet.
                                                if (i != 0 || PageNumber != 1 || Infos.Any(o => o.YH > 0))
                                                {
                                                    PDF.AddNewPage();
                                                    Pinf.Add(new PageInfo(PageNumber, 0));
                                                }
                                                PageNumber++;
                                                Pinf[^1].Scp = 1;
                                            }
                                            Pinf[^1].IsEmpty = false;
                                            Pinf[^1].pdfTotalPageCount = numberPage;
                                            if (i == 0)
                                                Pinf[^1].PdfName = fic;
                                        }
                                    }
                                    catch (Exception)
                                    {}
                                    first = false;
                                    continue;
                                }
                                b = File.ReadAllBytes(fic);
                                if (b != null)
                                {
                                    // When the path itself does not exist (a pattern), each
                                    // matched image is preceded by a new page, and one more page
                                    // follows the last.
                                    if (OnePageSection == 0 && !infileexist)
                                        NewPage(pr, elt);
                                    CalcImageAdd(elt, b, x, y, w, h, fix, plan, rotation);
                                }
                                first = false;
                            }
                            if (OnePageSection == 0 && !infileexist)
                                NewPage(pr, elt);
                        }
                        return 0;
                    }
                    else
                    {
                        if (General.IsNumeric(field[..2]))
                        {
                            var arr = field.Split(" ");
                            byte[] image = new byte[arr.Length];
                            for (int i = 0; i < arr.Length; i++)
                                image[i] = Convert.ToByte(arr[i]);
                            b ??= image;
                        }
                    }
                }
                return 0;
            }
            catch (Exception)
            {}
            return 0;
        }

        /// <summary>
        /// Adds an image Info and returns its height. A backcolor attribute makes the pixels
        /// matching the top-left corner partly transparent. Identical bytes reuse a cached XObject.
        /// With adaptation_img="zoom" the picture is scaled to fit the box and centred without
        /// distortion.
        /// </summary>
        private float CalcImageAdd(XmlElement elt, byte[]? b, float x, float y, float w, float h, bool fix, int plan, float rotation)
        {
            if (b != null)
            {
                if (elt.GetAttribute("backcolor") != "")
                    b = SetTransparentImage(b);
                PdfImageXObject? img = null;
                foreach (PolyReportImage r1 in ImgDatas)
                {
                    if (ImagesIsEquals(r1.B, b))
                    {
                        img = r1.PDFImage;
                        break;
                    }
                }
                if (img == null)
                {
                    ImgDatas.Add(new PolyReportImage(b));
                    img = ImgDatas[^1].PDFImage;
                }
                if (elt.GetAttribute("adaptation_img") == "zoom")
                {
                    // The larger ratio wins, e.g. a 400×200 image in a 100×100 box gives ratios 4
                    // and 2, so it becomes 100×50 moved down 25.
                    float rw = img.GetWidth() / w;
                    float rh = img.GetHeight() / h;
                    var r = rw > rh ? rw : rh;
                    float iw = img.GetWidth() / r;
                    float ih = img.GetHeight() / r;
                    x += (w - iw) / 2f;
                    y += (h - ih) / 2f;
                    w = iw;
                    h = ih;
                }
                // Non-fixed images use their own pixel size as points; fixed ones take the box.
                AddInfo("i", elt, img, x, y, fix ? w : img.GetWidth(), fix ? h : img.GetHeight(), plan, rotation);
                if (elt.GetAttribute("border-left") != "" || elt.GetAttribute("border-top") != "" || elt.GetAttribute("border-right") != "" || elt.GetAttribute("border-bottom") != "")
                    AddInfo("r", elt, img, x, y, w, h, plan, rotation);
                return h;
            }
            return 0;
        }

        private static bool ImagesIsEquals(byte[] b, byte[] b1)
        {
            // Two images are equal only when they have the same length and every byte matches.
            if (b.Length != b1.Length)
                return false;
            for (int i = 0; i < b.Length; i++)
            {
                if (b[i] != b1[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Runs a child report inside the parent layout, offset by x, and returns the height it
        /// took. A placeholder rectangle (plan 999) is recorded first, with height -1 unless fixed,
        /// and resized once the child is done. Rows are selected by linking linkchild to the parent
        /// row's linkparent value plus an optional substituted filter; without rows the placeholder
        /// is removed and 0 is returned.
        /// </summary>
        private float CalcSubReport(XmlElement elt, UnitReport prParent, float x, float y, float w, float h, bool fix)
        {
            if (EltIsHidden(elt, prParent))
                return 0;
            var savepage = PageNumber;
            var savey = yp;
            xp += x;
            yp = y;
            CalcRectangle(elt, xp, y, w, (fix) ? h : -1, 999, 0, GetColor(elt, "backcolor", "transparent", prParent, ""));
            var keepinfossr = Infos[^1];
            // E.g. linkchild CLIENT_ID and a parent ID of 42 give "CLIENT_ID = '42'", with single
            // quotes in the value doubled.
            var filter = $"{elt.GetAttribute("linkchild")} = '{$"{prParent.DrPrint[elt.GetAttribute("linkparent")]}".Replace("'", "''")}'";
            if (elt.GetAttribute("filter") != "")
                filter += (filter == "" ? "" : " AND ") + ReplaceAccReport(elt.GetAttribute("filter"), "", elt, prParent, false, true, true);
            UnitReport pr = new();
            pr.Init(this, Pold, elt.GetAttribute("reportname"), filter, prParent, elt);
            pr.Width = w;
            // The child runs the full Calc loop, so its groups, breaks and sections share the page
            // cursor with the parent.
            if (pr.Datas?.Rows.Count > 0)
                Calc(pr);
            else
            {
                xp -= x;
                Infos.Remove(keepinfossr);
                return 0;
            }
            xp -= x;
            // When the child spilled over, the frame moves to the last page, starting just under
            // that page's start unless CutEndPage already moved it, and reaching the lowest object
            // there; the page's Yp is set to its bottom for CalcSection to continue from.
            if (PageNumber > savepage)
            {
                keepinfossr.Page = PageNumber;
                if (!keepinfossr.MoveToNextPage)
                    keepinfossr.Y = Pinf[PageNumber - 1].Yp + 1;
                var mmay = Infos.Where(o => o.Page == PageNumber).ToList().Max(l => l.YH);
                keepinfossr.H = mmay - keepinfossr.Y;
                Pinf[PageNumber - 1].Yp = keepinfossr.YH;
            }
            else if (keepinfossr.H == -1)
                keepinfossr.H = yp - keepinfossr.Y;
            if (savepage == PageNumber)
                return yp - savey;
            // After a page change the frame height plus 10 pt is returned.
            return keepinfossr.H + 10;
        }

        /// <summary>
        /// Runs the element's SQL after field substitution and turns each returned row into a
        /// shape. X, Y, X1 and Y1 are millimetres scaled by ECHELLE. Optional columns become
        /// attributes of a small synthetic element, so the usual Calc methods can parse borders,
        /// colours, font, rotation and alignment. A frame rectangle for the drawing area is
        /// recorded first and hd is returned.
        /// </summary>
        private float CalcDrawing(XmlElement elt, UnitReport pr, float xd, float yd, float wd, float hd)
        {
            var sqlCmd = ReplaceAccReport(elt.InnerXml, "", elt, pr, true, true, true);
            if (sqlCmd == null)
                return 0;
            var dt = Pold.GetDataQuery(sqlCmd);
            if (dt == null)
                return 0;
            // The two flags are raised only while the rows become Infos and are lowered at the
            // end.
            PolyReportVar.BottomOrigin = true;
            CalcDrawingObjects = true;
            bool hasPlan = dt.Columns.Contains("PLAN");
            bool hasBG = dt.Columns.Contains("BORDURE_GAUCHE");
            bool hasBH = dt.Columns.Contains("BORDURE_HAUTE");
            bool hasBD = dt.Columns.Contains("BORDURE_DROITE");
            bool hasBB = dt.Columns.Contains("BORDURE_BASSE");
            bool hasCF = dt.Columns.Contains("COULEUR_FOND");
            bool hasCP = dt.Columns.Contains("COULEUR_POLICE");
            bool hasPol = dt.Columns.Contains("POLICE");
            bool hasRot = dt.Columns.Contains("ROTATION");
            bool hasATXT = dt.Columns.Contains("ALIGNEMENT_TEXTE");
            bool hasIMG = dt.Columns.Contains("IMAGE");
            bool hasECHELLE = dt.Columns.Contains("ECHELLE");
            bool hasPOINTS = dt.Columns.Contains("POINTS");
            AddInfo("r", elt, "r", xd, yd, wd, hd, 0, 0);
            foreach (DataRow r in dt.Rows)
            {
                // Scale is MmPt divided by ECHELLE, or MmPt when the column is missing or null;
                // e.g. ECHELLE 2 and X 100 give 100 × 1.417 ≈ 141.7 pt.
                var echelle = hasECHELLE ? Convert.IsDBNull(r["ECHELLE"]) ? MmPt : MmPt / Convert.ToSingle(r["ECHELLE"]) : MmPt;
                var dx = Convert.IsDBNull(r["X"]) ? 0 : Convert.ToSingle(r["X"]) * echelle;
                var dy = Convert.IsDBNull(r["Y"]) ? 0 : Convert.ToSingle(r["Y"]) * echelle;
                var dx1 = Convert.IsDBNull(r["X1"]) ? 0 : Convert.ToSingle(r["X1"]) * echelle;
                var dy1 = Convert.IsDBNull(r["Y1"]) ? 0 : Convert.ToSingle(r["Y1"]) * echelle;
                int plan = hasPlan ? Convert.ToInt32(General.Isnull(r["PLAN"], 0)) : 0;
                // The TYPE value becomes the element name, and each optional column becomes an
                // attribute.
                var sx = $"<{r["TYPE"]} ";
                if (hasBG)
                    sx += $"border-left = \"{r["BORDURE_GAUCHE"]}\" ";
                if (hasBH)
                    sx += $"border-top = \"{r["BORDURE_HAUTE"]}\" ";
                if (hasBD)
                    sx += $"border-right = \"{r["BORDURE_DROITE"]}\" ";
                if (hasBB)
                    sx += $"border-bottom = \"{r["BORDURE_BASSE"]}\" ";
                if (hasCF)
                    sx += $"backcolor = \"{r["COULEUR_FOND"]}\" ";
                if (hasCP)
                    sx += $"forecolor = \"{r["COULEUR_POLICE"]}\" ";
                if (hasPol)
                    sx += $"font = \"{r["POLICE"]}\" ";
                if (hasRot)
                    sx += $"rotation = \"{r["ROTATION"]}\" ";
                if (hasATXT)
                {
                    // ALIGNEMENT_TEXTE reads as "horizontal;vertical"; appending ";;" guarantees
                    // two parts.
                    var ar = (r["ALIGNEMENT_TEXTE"]?.ToString() + ";;").Split(";");
                    if (ar != null)
                        sx += $"text-align=\"{ar[0] ?? "left"}\" vertical-align=\"{ar[1] ?? "middle"}\" ";
                }
                if (hasPOINTS)
                    sx += $"points = \"{r["POINTS"]}\" scale=\"{echelle}\" ";
                sx += "/>";
                var elt2 = General.GetXmlElementFromString(sx);
                if (elt2 != null)
                {
                    elt2.InnerText = r["CONTENU"].ToString() ?? "";
                    var rot = General.GetFloatAtt(elt2, "rotation");
                    if (rot != 0)
                        rot = (float)(Math.PI / (-180 / rot));
                    switch ($"{r["TYPE"]}".ToLower())
                    {
                        case "r":
                            // Rectangles, circles and images use X1 and Y1 as the opposite corner;
                            // text passes X1 and Y1 directly as width and height.
                            CalcRectangle(elt2, dx, dy, dx1 - dx, dy1 - dy, plan, 0);
                            break;
                        case "l":
                            CalcLine(elt2, dx, dy, dx1, dy1, plan);
                            break;
                        case "t":
                            CalcParagraph(elt2, pr, dx, dy, dx1, dy1, false, plan, rot);
                            break;
                        case "c":
                            AddInfo("c", elt2, 0, dx, dy, dx1 - dx, dy1 - dy, plan, rot);
                            break;
                        case "i":
                            if (hasIMG)
                            {
                                try
                                {
                                    byte[]? img = r.Field<byte[]>("IMAGE");
                                    if (img != null)
                                        CalcImage(elt2, pr, dx, dy, dx1 - dx, dy1 - dy, plan, img, rot);
                                }
                                catch
                                { }
                            }
                            break;
                        case "p":
                            // Polygon points stay in the POINTS attribute with the scale beside
                            // them; DrawPolygon reads both when drawing.
                            AddInfo("x", elt2, 0, 0, 0, 0, 0, plan, rot);
                            break;
                    }
                }
            }
            PolyReportVar.BottomOrigin = false;
            CalcDrawingObjects = false;
            return hd;
        }

        /// <summary>
        /// Lays out page headers and footers on every page that is not an odd-page padding page:
        /// headers from the top margin when Scp is 0, 2 or 4, footers above the bottom margin when
        /// Scp is 0 or 3. CalcHFPage makes their text auto-fit and keeps their declared heights.
        /// </summary>
        private void CalcHeaderFooterPage()
        {
            BottomPage = false;
            CalcHFPage = true;
            foreach (var ar in Pinf)
            {
                if (!ar.oddPage)
                {
                    PageNumber = ar.Page;
                    yp = Doc.GetTopMargin();
                    var ph = PrMain.Elt?.OwnerDocument.SelectNodes("descendant::pageheader");
                    if (ph != null && (ar.Scp == 0 || ar.Scp == 2 || ar.Scp == 4))
                        foreach (XmlElement e in ph)
                            CalcSection(e, PrMain);
                    yp = Height - Doc.GetBottomMargin() - PageFooterHeight;
                    ph = PrMain.Elt?.OwnerDocument.SelectNodes("descendant::pagefooter");
                    if (ph != null && (ar.Scp == 0 || ar.Scp == 3))
                        foreach (XmlElement n in ph)
                            CalcSection(n, PrMain);
                }
            }
            CalcHFPage = false;
            // Shapes left open (non-positive height) are then closed at LimitY: a rectangle at y
            // 700 with LimitY 749 gets height 49, and a line's end y becomes 749.
            foreach (Info jk in Infos.Where(o => o.H <= 0))
                jk.H = LimitY - (jk.Type == "r" ? jk.Y : 0);
        }

        /// <summary>
        /// Creates and stores an Info at the current PageNumber, copying BottomPage into both its
        /// bottom-page flags along with the repeat-header and drawing flags. The Info is returned
        /// so callers can link or adjust it.
        /// </summary>
        private Info AddInfo(string type, XmlElement elt, object obj, float x, float y, float w = 0, float h = 0, int plan = 0, float rotation = 0, string endsection = "",
                             bool hasPageInfo = false, DeviceRgb? BackGroundColor = null)
        {
            Info info = new(type, elt, obj, PageNumber, x, y, w, h, BottomPage, BottomPage, false, plan, rotation, endsection, hasPageInfo, BackGroundColor, OnRepeatGroupOnEachPage, CalcDrawingObjects);
            Infos.Add(info);
            try
            {
                if (!Pinf[PageNumber - 1].IsEmpty && !type.StartsWith('z'))
                    Pinf[PageNumber - 1].IsEmpty = false;
            }
            catch
            { }
            return info;
        }

        /// <summary>
        /// Handles a section that overflowed LimitY. When it belongs to a keep unit that fits whole
        /// on a fresh page, every object of that unit moves up onto the new page. Otherwise the
        /// fresh page is dropped and rebuilt, and CutMoveObjects splits or moves what crosses the
        /// limit. yp ends below the lowest object on the new page plus addheightsection.
        /// </summary>
        private void CutEndPage(UnitReport pr, float addheightsection, XmlElement section, float hs)
        {
            var KeepUnitStart = GetKeepUnitStart(pr, section);
            // Space the unit needs: the section height plus what was laid out since the unit
            // started; without a unit (-1) the whole yp is counted, so n cannot fit.
            float n = hs + (yp - (KeepUnitStart == -1 ? 0 : KeepUnitStart));
            // NewPage can lay out repeated headers through CalcSection, which resets BottomPage,
            // so the flag is restored after each call.
            var b = BottomPage;
            NewPage(pr, section);
            BottomPage = b;
            if (n <= LimitY - yp && KeepUnitStart != -1)
            {
                // E.g. a unit starting at 600 on a page whose content now starts at 80 gives diffY
                // 520, so an object at 650 lands at 130; a line's end y moves by the same amount.
                var diffY = KeepUnitStart - yp;
                var listinfo = Infos.Where(o => o.Page == PageNumber - 1 && o.Y >= KeepUnitStart).ToList();
                foreach (Info info in listinfo)
                {
                    info.Page = PageNumber;
                    info.Y -= diffY;
                    if (info.Type == "l" && info.H > 0)
                        info.H -= diffY;
                    // MoveToNextPage tells CalcSubReport not to reset this frame's top.
                    info.MoveToNextPage = true;
                }
            }
            else
            {
                // The page just created is discarded with its Infos and PageInfo, and NewPage
                // builds it again before the split.
                Infos.RemoveAll(o => o.Page == PageNumber);
                Pinf.RemoveAt(PDF.GetNumberOfPages() - 1);
                PDF.RemovePage(PDF.GetNumberOfPages());
                PageNumber--;
                NewPage(pr, section);
                BottomPage = b;
                CutMoveObjects(pr, section, false);
            }
            try
            {
                // Max throws when the page holds no Info; yp then keeps its value.
                yp = Infos.Where(o => o.Page == PageNumber).ToList().Max(o => o.YH) + addheightsection;
            }
            catch
            { }
            Pinf[PageNumber - 1].IsEmpty = false;
        }

        /// <summary>
        /// Moves or splits every Info whose bottom crosses LimitY onto the current page, then calls
        /// itself with CreateNewPage true until nothing crosses. Frames of paragraphs ('rp') are
        /// not picked directly; they follow their paragraph. Offsets are measured from the highest
        /// picked Info, so relative spacing is kept.
        /// </summary>
        private void CutMoveObjects(UnitReport pr, XmlElement section, bool CreateNewPage)
        {
            float startY;
            float diffy;
            float wtotalheight, stotalheight;
            bool cut, precut;
            if (!Infos.Any(o => o.YH > LimitY))
                return;
            if (CreateNewPage)
                NewPage(pr, section);
            Pinf[PageNumber - 1].IsEmpty = false;
            var lh = Infos.Where(o => ((o.YH >= LimitY))).ToList();
            lh = lh.Where(o =>o.Type != "rp").ToList(); //pas de rectangles paragraphes seuls
            if (!lh.Any())
                return;
            float newypage = 0;
            foreach (Info keepInfo in lh.OrderBy(o => o.Y))
            {
                newypage = newypage == 0 ? keepInfo.Y : newypage;
                diffy = keepInfo.Y - newypage;
                if (keepInfo.Type == "p")
                {
                    // Room left above the limit for this paragraph, less 0.5 pt.
                    startY = LimitY - keepInfo.Y - 0.5f;
                    cut = false;
                    precut = false;
                    // re compose le paragraphe en fonction de ce qui rentre dans le bas de page
                    var pd = General.GetStringAtt(keepInfo.Elt, "padding");
                    var pdf = (Paragraph)keepInfo.Obj;
                    Paragraph p = GetNewParagraph(null, keepInfo.W, pd);
                    Paragraph c = GetNewParagraph(null, keepInfo.W, pd);
                    TextAlignment? ta = pdf.GetProperty<TextAlignment?>(Property.TEXT_ALIGNMENT);
                    p.SetTextAlignment(ta);
                    c.SetTextAlignment(ta);
                    // Leaf elements go into p until its height exceeds the room. Everything before
                    // that point is copied into c and becomes a new Info left on the previous
                    // page; the element that overflowed and all later ones go to a fresh c for the
                    // new page.
                    foreach (IElement ie in pdf.GetChildren())
                    {
                        if (!cut)
                        {
                            p.Add((ILeafElement)ie);
                            if (GetHeight(p, keepInfo.W) > startY)
                            {
                                if (c.GetChildren().Count > 0)
                                {
                                    var ch = GetHeight(c, keepInfo.W);
                                    // The frame of the original paragraph shrinks to the part left
                                    // behind.
                                    if (keepInfo.RectangleParagraph != null)
                                        keepInfo.RectangleParagraph.H = ch;
                                    // PageNumber is lowered for one AddInfo call so the kept part
                                    // is recorded on the previous page.
                                    PageNumber--;
                                    AddInfo("p", keepInfo.Elt, c, keepInfo.X, keepInfo.Y + diffy, keepInfo.W, ch, keepInfo.Plan, keepInfo.Rotation, "", keepInfo.HasPageInfo);
                                    PageNumber++;
                                    precut = true;
                                }
                                cut = true;
                                c = GetNewParagraph(null, keepInfo.W, pd);
                                c.SetTextAlignment(ta);
                            }
                        }
                        c.Add((ILeafElement)ie);
                    }
                    // A split part is measured again; a paragraph moved whole keeps its height.
                    wtotalheight = precut ? GetHeight(c, keepInfo.W) : keepInfo.H;
                    Info info2 = AddInfo("p", keepInfo.Elt, c, keepInfo.X, yp + diffy, keepInfo.W, wtotalheight, keepInfo.Plan, keepInfo.Rotation, "", keepInfo.HasPageInfo);
                    if (keepInfo.RectangleParagraph != null)
                    {
                        // After a split the continuation gets its own frame with the same colour
                        // and plan + 1; otherwise the existing frame moves with the paragraph.
                        if (precut)
                        {
                            CalcRectangle(keepInfo.Elt, info2.X, info2.Y, info2.W, info2.H, info2.Plan + 1, keepInfo.Rotation, keepInfo.RectangleParagraph.BackGroundColor);
                            info2.RectangleParagraph = Infos[^1];
                        }
                        else
                        {
                            keepInfo.RectangleParagraph.Y = yp + diffy;
                            keepInfo.RectangleParagraph.H = wtotalheight;
                            keepInfo.RectangleParagraph.Page = PageNumber;
                        }
                    }
                    // The original paragraph Info is replaced by the parts created above.
                    Infos.Remove(keepInfo);
                }
                else
                {
                    keepInfo.Page = PageNumber;
                    // Other objects keep their offset from the highest picked object; e.g. anchor
                    // at 740 and object at 760 on a new page with yp 80 gives 100.
                    keepInfo.Y = keepInfo.Y - newypage + yp;
                    if (keepInfo.Type == "l")
                        keepInfo.H = keepInfo.H - newypage + yp;
                    // Objects still taller than the page are clipped at LimitY; the recursive call
                    // only runs again if something crosses.
                    if (keepInfo.YH > LimitY)
                        keepInfo.H = LimitY - keepInfo.Y;
                }
            }
            CutMoveObjects(pr, section, true);
        }

        /// <summary>
        /// Pushes bottom-page content against the body limit. Per page, the lowest bottom-page Info
        /// sets the gap, which is stored in PageInfo.DiffBottomPage. Infos that started in
        /// bottom-page mode are shifted down by it, and lines have both ends shifted; other flagged
        /// Infos are stretched instead. E.g. lowest bottom 600 with LimitY 749 shifts by 149.
        /// </summary>
        private void AdjustBottomPage()
        {
            float bottompage = 0;
            int lastbottompage = 0;
            var lb = Infos.Where(o => o.BottomPage).OrderBy(o => o.Page).ThenByDescending(o => o.YH).ToList();
            foreach (Info el in lb)
            {
                if (lastbottompage != el.Page)
                {
                    bottompage = LimitY - el.YH;
                    lastbottompage = el.Page;
                    Pinf[lastbottompage - 1].DiffBottomPage = bottompage;
                }
                if (el.Type == "s")
                    el.Y += bottompage; 
                else if (el.StartInBottomPage)
                {
                    if (el.Type == "l")
                    {
                        el.Y += bottompage;
                        el.H += bottompage;
                    }
                    else
                        el.Y += bottompage;
                }
                else
                    el.H += bottompage;
            }
        }

        /// <summary>
        /// Gives end-section rectangles and lines their real size. For each one it looks for the
        /// first Info on the same page, at or below it, whose Id is the target; the shape then
        /// reaches that Info's top, plus the topendsection offset held in a negative H. E.g. a
        /// rectangle at 100 with H -14.17 and a target at 300 gets 214.17. Without a target, pages
        /// that hold a detail Info extend the shape to LimitY.
        /// </summary>
        private void FinishRectangleAndLineEndSection()
        {
            Info? fininf;
            foreach (Info? inf in Infos.Where(o => o.EndSection != ""))
            {
                fininf = Infos.OrderBy(o => o.Y).FirstOrDefault(o => o.Page == inf.Page && o.Y >= inf.Y &&  o.Id == inf.EndSection);
                if (fininf != null)
                    inf.H = (inf.Type == "l" ? Math.Abs(inf.Y) : 0) + fininf.Y - inf.Y - (inf.H < 0 ? inf.H : 0);  //rajout de inf.H car dans le cas d'une ligne, le Y peut être negatif
                else
                {
                    if (Infos.Any(o => o.Page == inf.Page && o.Elt.Name == "detail"))
                        inf.H = (inf.Type == "l" ? Math.Abs(inf.Y) : 0) + LimitY - inf.Y;
                }
            }
        }

        /// <summary>
        /// True when the element or an ancestor has printbottompage="true"; at a subreport's root
        /// it continues from the subreport element in the parent report, and the main report's root
        /// gives false.
        /// </summary>
        private static bool IsBottomPage(UnitReport pr, XmlElement elt)
        {
            if (elt.Name == "polyreport")
            {
                if (pr.Parent == null || pr.EltParent == null)
                    return false;
                return IsBottomPage(pr.Parent, pr.EltParent);
            }
            if (General.GetBoolAtt(elt, "printbottompage"))
                return true;
            if (elt.ParentNode == null)
                return false;
            return IsBottomPage(pr, (XmlElement)elt.ParentNode);
        }

        /// <summary>
        /// Replaces {field} tokens in a template with values of the current rows and returns the
        /// result. Formats come from group or field columns or the format attribute. The text can
        /// be blanked through emptyaccodances, and SELECT, IIF, CASE and EXEC expressions are
        /// compiled unless withoutCompile is set. Built-in tokens such as {getdate}, {p} and
        /// {lastrecordofgroup} are replaced last, followed by the zero-value check.
        /// </summary>
        private string ReplaceAccReport(string value, string field, XmlElement elt, UnitReport pr, bool withoutCompile = false, bool doublecot = false, bool notNullValue = true, bool stopcontrolEmpty = false)
        {
            if (pr == null || value == "")
                return value;
            var rtf = value.StartsWith("{\\rtf1");
            string ct1 = "{";
            string ct2 = "}";
            // Text with no braces and no RTF header is returned untouched.
            if (!value.Contains(ct1) && !value.Contains(ct2) && !rtf)
                return value;
            if (rtf)
            {
                // In RTF, literal braces are syntax, so field tokens are written as escaped
                // braces; these become ¥ and Ð delimiters (with a space before the opening one)
                // during substitution and are restored afterwards.
                ct1 = "¥";
                ct2 = "Ð";
                value = value.Replace("\\{", " " + ct1).Replace("\\}", ct2);
            }
            if (field != "")
            {
                var forma = "";
                var gr = General.GetStringAtt(elt, "group");
                if (pr.DrPrint != null)
                {
                    // A group-wide __format__group__ column is read first, and a __format__<field>
                    // column overrides it; e.g. field PRIX with format N2 turns the token into
                    // {PRIX;N2}.
                    if (gr != "" && pr.DrPrint.Table.Columns.Contains("__format__group__" + gr))
                        forma = (string?)General.Isnull(pr.DrPrint["__format__group__" + gr], "");
                    if (pr.DrPrint.Table.Columns.Contains("__format__" + field))
                        forma = (string?)General.Isnull(pr.DrPrint["__format__" + field], forma);
                }
                if (forma == "")
                    forma = elt.GetAttribute("format");
                if (forma != "")
                    value = "{" + field + ";" + forma + "}";
            }
            bool emptyaccodance = false;
            value = value.Replace("{__param__}", Param);
            // ReplaceAcc fills the tokens from the rows returned by pr.GetDataRows and sets
            // emptyaccodance; the ȝNULLȝ token is stripped from its result.
            value = General.ReplaceAcc(pr.GetDataRows(new List<DataRow>()), value, ref emptyaccodance, doublecot, ct1, ct2, notNullValue).Replace("ȝNULLȝ", "");
            // An element with emptyaccodances="true" is blanked when ReplaceAcc left
            // emptyaccodance false; RTF text and stopcontrolEmpty skip this check.
            if (General.GetBoolAtt(elt, "emptyaccodances") && !emptyaccodance && !rtf && !stopcontrolEmpty)
                return "";
            if (!withoutCompile)
            {
                // The substituted expression is evaluated by Pold.CompileFunction, and a null
                // result gives an empty string.
                if (value.StartsWith("SELECT ", StringComparison.CurrentCultureIgnoreCase) || value.StartsWith("IIF", StringComparison.CurrentCultureIgnoreCase) ||
                value.StartsWith("CASE ", StringComparison.CurrentCultureIgnoreCase) || value.StartsWith("EXEC ", StringComparison.CurrentCultureIgnoreCase))
                    value = Pold.CompileFunction(value)?.ToString() ?? "";
            }
            if (rtf)
                value = value.Replace("¥", "\\{").Replace("Ð", "\\}");
            else if (value.Contains('{'))
            {
                var accs = General.GetAcc(value, ct1, ct2);
                string ws;
                string confws;
                string format;
                DataRow? currentdr = pr.DrPrint;
                //{GETDATE();yyyy-MM-dd} {P}/{TotalPageCount} {EntpAdres}
                foreach (string acc in accs)
                {
                    // Tokens read as "name;format"; the lower-cased name picks the case, and
                    // unknown names keep ws equal to confws, so the token stays in the text.
                    format = acc.Contains(';') ? acc.Split(";")[1] : "";
                    confws = acc.Split(";")[0].ToLower();
                    ws = confws;
                    switch (confws)
                    {
                        case "getdate()":
                        case "getdate":
                            var dt = Pold.GetDate();
                            // Without a format the server date is written as dd/MM/yy.
                            ws = dt.ToString(format == "" ? "dd/MM/yy" : format);
                            break;
                        case "user()":
                        case "user":
                        case "user_name()":
                            ws = Pold.Username ?? "";
                            break;
                        case "p":
                            // {p} gives the PDF page number at layout time, not the number within
                            // a segment that ReplacePageNumberAndTotalPageCount writes.
                            ws = PageNumber.ToString();
                            break;
                        case "firstrecord":
                            ws = currentdr == pr.Datas.Rows[0] ? "true" : "false";
                            break;
                        case "lastrecord":
                            ws = currentdr == pr.Datas.Rows[^1] ? "true" : "false";
                            break;
                        case "firstrecordofgroup":
                        case "lastrecordofgroup":
                            // The last row of the table is always the last of its group, and the
                            // first row the first of its group.
                            if ((confws == "lastrecordofgroup" && currentdr == pr.Datas.Rows[^1]) || (confws == "firstrecordofgroup" && currentdr == pr.Datas.Rows[0]))
                            {
                                ws = "true";
                                break;
                            }
                            // Otherwise the group field of the nearest group ancestor is compared
                            // with the following row (last) or the preceding row (first); e.g.
                            // CLIENT values A, A, B make row 2 the last of its group.
                            var colG = GetFieldNameGroup(elt);
                            if (colG == null || colG == "")
                                ws = "false";
                            else
                            {
                                DataRow? drsuiv;
                                try
                                {
                                    drsuiv = pr.Datas.Rows[pr.Datas.Rows.IndexOf(currentdr) + (confws == "lastrecordofgroup" ? 1 : -1)];
                                }
                                catch
                                {
                                    drsuiv = null;
                                }
                                if (currentdr != null && drsuiv != null)
                                    ws = !Equals(currentdr[colG], drsuiv[colG]) ? "true" : "false";
                                else
                                    ws = "false";
                            }
                            break;
                        case "numberofrecords":
                            ws = pr.Datas.Rows.Count.ToString();
                            break;
                        case "__param__":
                            ws = Param;
                            break;
                    }
                    if (confws != ws)
                        value = value.Replace("{" + acc + "}", ws);
                }
            }
            value = TestZeroValue(pr, elt, value);
            return value;
        }

        /// <summary>
        /// Blanks values that read as zero, such as "0", "000" or "0.00" (not "0,00"). This applies
        /// to every value when the report or the main report has ZeroNoVisible, otherwise only for
        /// elements with zeronovisible="true".
        /// </summary>
        private string TestZeroValue(UnitReport pr, XmlElement elt, string value)
        {
            if (pr.ZeroNoVisible || PrMain.ZeroNoVisible)
            {
                if (RgTestIsZero().IsMatch(value))
                    return "";
            }
            else if (General.GetBoolAtt(elt, "zeronovisible") && RgTestIsZero().IsMatch(value))
                return "";
            return value;
        }

        /// <summary>
        /// Numbers pages within segments and rewrites page tokens. A PageInfo with TotalPageCount
        /// &gt; 0 closes a segment: CloseGroup sets it for groups that restart numbering, and this
        /// method sets it for the last page. Walking backward, each segment is numbered 1..n with
        /// total n; e.g. five pages with markers on pages 2 and 5 read 1/2, 2/2, then 1/3, 2/3,
        /// 3/3. PageInfo.Page is overwritten with this number.
        /// </summary>
        private void ReplacePageNumberAndTotalPageCount()
        {
            if (Pinf.Count == 0)
                return;
            Pinf[^1].TotalPageCount = PageNumber;
            int numpage = 1;
            if (Pinf.Count == 1)
            {
                Pinf[0].Page = 1;
                Pinf[0].TotalPageCount = 1;
            }
            else
            {
                List<PageInfo> pinf2 = [];
                // pinf2 collects pages from the end backward, so its first entry is the segment's
                // last page and gets the highest number.
                for (int i = Pinf.Count - 1; i >= 0; i--)
                {
                    if (Pinf[i].TotalPageCount > 0)
                    {
                        numpage = pinf2.Count;
                        foreach (PageInfo p in pinf2)
                        {
                            p.Page = numpage;
                            p.TotalPageCount = pinf2.Count;
                            numpage--;
                        }
                        pinf2 = [Pinf[i]];
                    }
                    else
                        pinf2.Add(Pinf[i]);
                }
                numpage = pinf2.Count;
                foreach (PageInfo p in pinf2)
                {
                    p.Page = numpage;
                    p.TotalPageCount = pinf2.Count;
                    numpage--;
                }
            }
            // Info.Page still holds the PDF page, so it indexes Pinf to fetch the segment numbers
            // for each flagged paragraph's Text children.
            foreach (Info? r in Infos.Where(o => o.HasPageInfo == true))
            {
                foreach (iText.Layout.Element.Text tx in ((Paragraph)r.Obj).GetChildren().OfType<iText.Layout.Element.Text>())
                {
                    try
                    {
                        tx.SetText(tx.GetText().Replace("{pagenumber}", (Pinf[r.Page - 1].Page).ToString(), StringComparison.CurrentCultureIgnoreCase));
                    }
                    catch (Exception)
                    {}
                    try
                    {
                        tx.SetText(tx.GetText().Replace("{totalpagecount}", (Pinf[r.Page - 1].TotalPageCount).ToString(), StringComparison.CurrentCultureIgnoreCase));
                    }
                    catch (Exception)
                    { }
                }
            }
        }

        /// <summary>
        /// Computes an aggregate such as =sum{AMOUNT} over the rows sharing the current row's group
        /// values. The group is taken as the cell's great-grandparent (cell, section, headers or
        /// footers, group), and the filter is extended through every enclosing group. count works
        /// for any column; sum, min, max and avg only for decimal or int columns, and other types
        /// give 0.
        /// </summary>
        private string ReplaceCalcField(UnitReport pr, string calc, DataRow dr, XmlElement elt)
        {
            // A cell without three element ancestors gives "0".
            if (elt.ParentNode?.ParentNode?.ParentNode is not XmlElement group)
                return "0";
            var datatype = group.Name == "group" ? General.GetStringAtt(group, "fieldname") : "";
            var forma = General.GetStringAtt(elt, "format");
            string fieldName = General.GetAcc(calc, "{", "}")[0];
            decimal wresult = 0;
            string filter = "";
            if (datatype != "")
            {
                // Numeric group columns compare as numbers, others as quoted strings with quotes
                // doubled; e.g. groups REGION > CLIENT give "ISNULL([CLIENT], 0) = 12 AND
                // ISNULL([REGION], '') = 'Nord'".
                if (General.ColumnIsNumeric(dr.Table.Columns[datatype]))
                    filter = $"ISNULL([{datatype}], 0) = {General.Isnull(dr[datatype], 0)}";
                else
                    filter = $"ISNULL([{datatype}], '') = '{dr[datatype]?.ToString()?.Replace("'", "''")}'";
            }
            while (group.ParentNode?.Name == "group")
            {
                group = (XmlElement)group.ParentNode;
                datatype = group.Name == "group" ? General.GetStringAtt(group, "fieldname") : "";
                if (datatype != "")
                {
                    if (General.ColumnIsNumeric(dr.Table.Columns[datatype]))
                        filter += $" AND ISNULL([{datatype}], 0) = {General.Isnull(dr[datatype], 0)}";
                    else
                        filter += $" AND ISNULL([{datatype}], '') = '{dr[datatype]?.ToString()?.Replace("'", "''")}'";
                }
            }
            try
            {
                // An empty filter (no group around the cell) makes DataTable.Select return every
                // row, so the aggregate covers the whole report.
                DataRow[] drs = dr.Table.Select(filter);
                if (drs.Length == 0)
                    return "0";
                if (calc.StartsWith("=count", StringComparison.CurrentCultureIgnoreCase))
                    return drs.Length.ToString();
                if (dr.Table.Columns[fieldName]?.DataType == typeof(decimal))
                {
                    switch (calc.ToLower()[0..4])
                    {
                        case "=sum":
                            // Nulls count as 0 in sums and are left out of min, max and avg, which
                            // give 0 when nothing remains.
                            wresult = drs.Sum(row => row[fieldName] == DBNull.Value ? 0 : Convert.ToDecimal(row[fieldName]));
                            break;
                        case "=min":
                            wresult = drs.Where(row => row[fieldName] != DBNull.Value).Select(row => Convert.ToDecimal(row[fieldName])).DefaultIfEmpty(0).Min();
                            break;
                        case "=max":
                            wresult = drs.Where(row => row[fieldName] != DBNull.Value).Select(row => Convert.ToDecimal(row[fieldName])).DefaultIfEmpty(0).Max();
                            break;
                        case "=avg":
                            wresult = drs.Where(row => row[fieldName] != DBNull.Value).Select(row => Convert.ToDecimal(row[fieldName])).DefaultIfEmpty(0).Average();
                            break;
                    }
                }
                else if (dr.Table.Columns[fieldName]?.DataType == typeof(int))
                {
                    switch (calc.ToLower()[0..4])
                    {
                        case "=sum":
                            wresult = drs.Sum(row => row[fieldName] == DBNull.Value ? 0 : Convert.ToInt32(row[fieldName]));
                            break;
                        case "=min":
                            wresult = drs.Where(row => row[fieldName] != DBNull.Value).Select(row => Convert.ToInt32(row[fieldName])).DefaultIfEmpty(0).Min();
                            break;
                        case "=max":
                            wresult = drs.Where(row => row[fieldName] != DBNull.Value).Select(row => Convert.ToInt32(row[fieldName])).DefaultIfEmpty(0).Max();
                            break;
                        case "=avg":
                            wresult = (decimal)drs.Where(row => row[fieldName] != DBNull.Value).Select(row => Convert.ToInt32(row[fieldName])).DefaultIfEmpty(0).Average();
                            break;
                    }
                }
            }
            catch (Exception w)
            {
                wresult = 0;
                General.ShowMsg(w.Message, General.TypeMessage.Error);
            }
            // Format N* strips trailing zeros, e.g. 12.500 becomes 12.5.
            if (forma == "N*")
            {
                forma = "";
                wresult = decimal.Parse(General.NumberWithoutRightZero($"{wresult}"));
            }
            return TestZeroValue(pr, elt, wresult.ToString(forma));
        }

        /// <summary>
        /// Opens groups for the current row, outer to inner. A group whose field value differs
        /// (case-insensitively) from its remembered value gets a break-before, an optional blank
        /// page so it starts on an odd page, and its headers. All inner groups are reset so their
        /// headers print too, e.g. a new REGION reprints the CLIENT header even for the same
        /// client.
        /// </summary>
        private void OpenGroup(UnitReport pr)
        {
            if (pr.Datas == null || pr.DrPrint == null)
                return;
            for (int i = 0; i <= pr.Groups.Count - 1; i++)
            {
                var wg = pr.Groups[i];
                OpenGroups.Add(wg);
                AddInfo("zGroup", wg.Elt, wg.Elt, 0, yp);
                var ctemp = General.Isnull(pr.DrPrint[wg.FieldName], "").ToString() ?? "";
                if (!wg.CurrentValue.ToString().Equals(ctemp, StringComparison.CurrentCultureIgnoreCase))
                {
                    PageBreakInElt(wg.Elt, pr, PageBreakType.Before);
                    // On an even page the current last PageInfo is flagged oddPage, which exempts
                    // it from empty-page removal and header/footer layout, and one more page is
                    // added.
                    if (wg.Elt.GetAttribute("startoddpage") == "true" && PageNumber % 2 == 0)
                    {
                        Pinf[^1].oddPage = true;
                        PDF.AddNewPage();
                        PageNumber++;
                        Pinf.Add(new PageInfo(PageNumber, 0));
                    }
                    wg.CurrentValue = ctemp;
                    for (int j = i + 1; j < pr.Groups.Count; j++)
                        pr.Groups[j].CurrentValue = Guid.NewGuid().ToString();
                    CalcHeaderGroup(pr, wg, null);
                }
            }
        }

        /// <summary>
        /// Closes groups from innermost to outermost for row index i and returns whether any
        /// closed. A group closes when its own value or an outer group's value differs from the
        /// current row's, or when i equals the row count. Its footers are laid out with the
        /// previous row current, so they show the group's last row. A break-after is then applied
        /// unless this is the end of the data, and DontRepeatGroup keeps the closing group out of
        /// the repeated headers.
        /// </summary>
        private bool CloseGroup(UnitReport pr, int i)
        {
            if (pr.Datas == null)
                return false;
            bool wfoot = false;
            for (int jk = pr.Groups.Count - 1; jk >= 0; jk--)
            {
                var wg = pr.Groups[jk];
                if (GroupValueChanged(pr, jk) || i == pr.Datas.Rows.Count)
                {
                    pr.DrPrint = pr.Datas.Rows[i - 1];
                    var footerelt = (XmlElement?)wg.Elt.SelectSingleNode("footers");
                    if (footerelt != null)
                    {
                        AddInfo("footers", footerelt, footerelt, 0, yp);
                        foreach (XmlElement footersection in footerelt)
                            CalcSection(footersection, pr);
                        if (i < pr.Datas.Rows.Count && footerelt != null)
                        {
                            DontRepeatGroup = wg;
                            PageBreakInElt(footerelt, pr, PageBreakType.After);
                            DontRepeatGroup = null;
                        }
                    }
                    // A fresh GUID never equals a field value, so OpenGroup prints the header
                    // again for the next row.
                    wg.CurrentValue = $"{Guid.NewGuid()}";
                    if (wg.ReinitTotalPageCount)
                        Pinf[^1].TotalPageCount = PageNumber;
                    if (i < pr.Datas.Rows.Count && wg.Elt != null)
                    {
                        DontRepeatGroup = wg;
                        PageBreakInElt(wg.Elt, pr, PageBreakType.After);
                        DontRepeatGroup = null;
                    }
                    if (i <= pr.Datas.Rows.Count - 1)
                        pr.DrPrint = pr.Datas.Rows[i];
                    wfoot = true;
                }
                OpenGroups.Remove(wg);
            }
            return wfoot;
        }

        /// <summary>
        /// Applies the element's linefeed attribute; page headers and footers never break.
        /// </summary>
        private void PageBreakInElt(XmlElement elt, UnitReport pr, PageBreakType pb)
        {
            if (elt.Name == "pageheader" || elt.Name == "pagefooter")
                return;
            InsertPageBreak(elt, pr, pb, elt.GetAttribute("linefeed"));
        }

        /// <summary>
        /// Applies a break requested by the current row: a __linefeed column takes precedence over
        /// SAUT_PAGE, and a value of "true" means "after".
        /// </summary>
        private void PageBreakinQuery(XmlElement elt, UnitReport pr, PageBreakType pb)
        {
            if (pr.DrPrint == null)
                return;
            var saut = "";
            if (pr.DrPrint.Table.Columns.Contains("__linefeed"))
            {
                try
                {
                    saut = $"{pr.DrPrint["__linefeed"]}";
                }
                catch
                {}
            }
            else if (pr.DrPrint.Table.Columns.Contains("SAUT_PAGE"))
            {
                try
                {
                    saut = $"{pr.DrPrint["SAUT_PAGE"]}";
                }
                catch
                { }
            }
            if (saut.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                saut = "after";
            InsertPageBreak(elt, pr, pb, saut);
        }

        /// <summary>
        /// Opens a new page when value matches the side being processed. No break is inserted on
        /// the main report's last row when the element and its parent have no following sibling, so
        /// the report does not end on a blank page.
        /// </summary>
        private void InsertPageBreak(XmlElement elt, UnitReport pr, PageBreakType pb, string value)
        {
            if (value == "" || value == null)
                return;
            if (PrMain.DrPrint == PrMain.Datas.Rows[^1] && (elt.NextSibling == null && elt.ParentNode?.NextSibling == null))
                return;
            if ((pb == PageBreakType.Before && lineFeedBefore.Contains(value.ToLower())) || (pb == PageBreakType.After && lineFeedAfter.Contains(value.ToLower())))
                NewPage(pr,elt);
        }

        /// <summary>
        /// Renders all Infos, grouped by page and from the highest plan down, so lower plans paint
        /// on top. Layout y (from the top) is turned into PDF y (from the bottom) unless the Info
        /// has a bottom origin. Each page gets its own PdfCanvas, and the stroke is reset to 0.5 pt
        /// solid black before each object.
        /// </summary>
        private void Draw()
        {
            if (PDF.GetNumberOfPages() == 0)
                return;
            var pcv = new PdfCanvas(PDF.GetPage(1));
            Cv = new Canvas(pcv, new Rectangle(0, 0, 0, 0));
            var lastpage = 1;
            foreach (Info inf in Infos.OrderBy(o => o.Page).ThenByDescending(o => o.Plan))
            {
                if (lastpage != inf.Page)
                {
                    lastpage = inf.Page;
                    pcv = new PdfCanvas(PDF.GetPage(lastpage));
                    Cv = new Canvas(pcv, new Rectangle(0, 0, 0, 0));
                }
                var bLeft = (inf.Elt.GetAttribute("border-left") + ";;;").Split(";");
                DrawPreparePDFCanvas(pcv, "black", new string[] { "solid", "1", "black" });
                switch (inf.Type[0])
                {
                    case 'p': // p pour paragraph (texte)
                        var px = inf.X;
                        // A paragraph is placed by its lower-left corner, Height - Y - H; e.g. Y
                        // 100 and H 20 on an 842 pt page put it at 722.
                        var py = inf.BottomOrigin ? inf.Y : Height - inf.Y - inf.H;
                        // For rotated text the lower-left corner is turned around the box centre;
                        // drawing objects skip this.
                        if (inf.Rotation != 0 && !inf.IsDrawingObject)
                        {
                            var xy = RotatePoint(px, py, px + inf.W / 2, py + inf.H / 2, inf.Rotation);
                            px = xy[0];
                            py = xy[1];
                        }
                        Doc.Add(((Paragraph)inf.Obj).SetFixedPosition(lastpage, px, py, inf.W));
                        break;
                    case 'r': //r pour rectangle
                        DrawRectangle(inf, pcv, inf.X, inf.BottomOrigin ? inf.Y + inf.H : Height - inf.Y, inf.W, inf.H, inf.BackGroundColor);
                        break;
                    case 'l': //l pour line
                        if (!bLeft[0].StartsWith("none"))
                            DrawLine(bLeft, pcv, inf.X, inf.BottomOrigin ? inf.Y : Height - inf.Y, inf.W, inf.BottomOrigin ? inf.H : Height - inf.H);
                        break;
                    case 'c': //c pour circle
                        DrawCircle(bLeft, pcv, inf.Elt.GetAttribute("backcolor"), inf.X, inf.Y, inf.W, inf.H);
                        break;
                    case 'i': // i pour image
                        var im = (PdfImageXObject)inf.Obj;
                        if (im != null)
                        {
                            if (inf.Rotation != 0)
                            {
                                pcv.SaveState();
                                // The image is drawn centred on the origin of a matrix that
                                // rotates it and moves it to the box centre.
                                pcv.ConcatMatrix(new PdfArray(new float[] { (float)Math.Cos(inf.Rotation), -(float)Math.Sin(inf.Rotation), (float)Math.Sin(inf.Rotation), (float)Math.Cos(inf.Rotation), inf.X + inf.W / 2, inf.BottomOrigin ? inf.Y : Height - inf.Y - inf.H + inf.H / 2 }));
                                pcv.AddXObjectFittedIntoRectangle(im, new Rectangle(-inf.W / 2, -inf.H / 2, inf.W, inf.H));
                                pcv.RestoreState();
                            }
                            else
                                pcv.AddXObjectFittedIntoRectangle(im, new Rectangle(inf.X, inf.BottomOrigin ? inf.Y : Height - inf.Y - inf.H, inf.W, inf.H));
                            var hyper = inf.Elt.GetAttribute("hypertext");
                            if (hyper != "")
                            {
                                hyper = ReplaceAccReport(hyper, "", inf.Elt, PrMain, false, true, true);
                                // A hypertext on the image adds an invisible link annotation over
                                // its unrotated box.
                                var link = new PdfLinkAnnotation(new Rectangle(inf.X, Height - inf.Y - inf.H, inf.W, inf.H));
                                link.SetAction(PdfAction.CreateURI(hyper));
                                link.SetBorder(new PdfAnnotationBorder(0, 0, 0));
                                PDF.GetPage(lastpage).AddAnnotation(link);
                            }
                        }
                        break;
                    case 'x':
                        float.TryParse(inf.Elt.GetAttribute("scale"),out var scale);
                        DrawPolygon(inf.Elt.GetAttribute("points"), pcv, inf.Elt.GetAttribute("backcolor"), bLeft, scale);
                        break;
                }
            }
        }

        /// <summary>
        /// Draws a rectangle whose top-left corner is (x, y) in PDF coordinates, extending h
        /// downward. Each border reads "style;width;colour;radius", with the radius in mm clamped
        /// to 0–100. Sides are shortened by the radii and the corners joined with curves pulled
        /// toward the true corner. The fill follows that outline, then each side with a style is
        /// stroked, with its corner curve when its radius is positive.
        /// </summary>
        private static void DrawRectangle(Info inf, PdfCanvas pcv, float x, float y, float w, float h, DeviceRgb? backGroudColor)
        {
            var boLeft = (General.GetStringAtt(inf.Elt, "border-left") + ";;;").Replace("none", "").Split(";");
            var boTop = (General.GetStringAtt(inf.Elt, "border-top") + ";;;").Replace("none", "").Split(";");
            var boRight = (General.GetStringAtt(inf.Elt, "border-right") + ";;;").Replace("none", "").Split(";");
            var boBottom = (General.GetStringAtt(inf.Elt, "border-bottom") + ";;;").Replace("none", "").Split(";");
            float.TryParse(boLeft[3],out var bl);
            float.TryParse(boTop[3], out var bh);
            float.TryParse(boRight[3], out var br);
            float.TryParse(boBottom[3], out var bb);
            bl = Math.Clamp(bl, 0, 100) * MmPt;
            bh = Math.Clamp(bh, 0, 100) * MmPt;
            br = Math.Clamp(br, 0, 100) * MmPt;
            bb = Math.Clamp(bb, 0, 100) * MmPt;
            // All points are turned around the rectangle's centre when the Info has a rotation.
            var centerX = x + w / 2;
            var centerY = y - h / 2;
            var pG1 = RotatePoint(x + bl, y, centerX, centerY, inf.Rotation);
            var pG2 = RotatePoint(x + w - bh, y, centerX, centerY, inf.Rotation);
            var pH1 = RotatePoint(x + w, y - bh, centerX, centerY, inf.Rotation);
            var pH2 = RotatePoint(x + w, y - h + br, centerX, centerY, inf.Rotation);
            var pD1 = RotatePoint(x + w - br, y - h, centerX, centerY, inf.Rotation);
            var pD2 = RotatePoint(x + bb, y - h, centerX, centerY, inf.Rotation);
            var pB1 = RotatePoint(x, y - h + bb, centerX, centerY, inf.Rotation);
            var pB2 = RotatePoint(x, y - bl, centerX, centerY, inf.Rotation);
            var pS = RotatePoint(x, y, centerX, centerY, inf.Rotation);
            var pSE = RotatePoint(x + w, y, centerX, centerY, inf.Rotation);
            var pIE = RotatePoint(x + w, y - h, centerX, centerY, inf.Rotation);
            var pII = RotatePoint(x, y - h, centerX, centerY, inf.Rotation);
            if (backGroudColor != null)
            {
                pcv.SaveState();
                pcv.SetFillColor(backGroudColor);
                pcv.SetColor(backGroudColor, false);
                pcv.MoveTo(pG1[0], pG1[1])
                .LineTo(pG2[0], pG2[1])
                .CurveTo(pG2[0], pG2[1], pSE[0], pSE[1], pH1[0], pH1[1])
                .LineTo(pH2[0], pH2[1])
                .CurveTo(pH2[0], pH2[1], pIE[0], pIE[1], pD1[0], pD1[1])
                .LineTo(pD2[0], pD2[1])
                .CurveTo(pD2[0], pD2[1], pII[0], pII[1], pB1[0], pB1[1])
                .LineTo(pB2[0], pB2[1])
                .CurveTo(pB2[0], pB2[1], pS[0], pS[1], pG1[0], pG1[1])
                .ClosePathFillStroke();
                pcv.RestoreState();
            }
            if (boTop[0] != "")
            {
                DrawLine(boTop, pcv, pG1[0], pG1[1], pG2[0], pG2[1]);
                if (bh > 0)//pour le dessin de l'arrondit de la bordure
                    DrawLine(boTop, pcv, pG2[0], pG2[1], pH1[0], pH1[1], pSE[0], pSE[1]);
            }
            if (boRight[0] != "")
            {
                DrawLine(boRight, pcv, pH1[0], pH1[1], pH2[0], pH2[1]);
                if (br > 0)
                    DrawLine(boRight, pcv, pH2[0], pH2[1], pD1[0], pD1[1], pIE[0], pIE[1]);
            }
            if (boBottom[0] != "")
            {
                DrawLine(boBottom, pcv, pD1[0], pD1[1], pD2[0], pD2[1]);
                if (bb > 0)
                    DrawLine(boBottom, pcv, pD2[0], pD2[1], pB1[0], pB1[1], pII[0], pII[1]);
            }
            if (boLeft[0] != "")
            {
                DrawLine(boLeft, pcv, pB1[0], pB1[1], pB2[0], pB2[1]);
                if (bl > 0)
                    DrawLine(boLeft, pcv, pB2[0], pB2[1], pG1[0], pG1[1], pS[0], pS[1]);
            }
        }

        /// <summary>
        /// Rotates (x, y) around (cx, cy) by angle radians; e.g. (10, 0) around the origin by π/2
        /// gives (0, 10).
        /// </summary>
        private static float[] RotatePoint(double x, double y, double cx, double cy, float angle)
        {
            if (angle == 0)
                return [(float)x, (float)y];
            var cos = Math.Cos(angle);
            var sin = Math.Sin(angle);
            var xr = cx + (x - cx) * cos - (y - cy) * sin;
            var yr = cy + (x - cx) * sin + (y - cy) * cos;
            return [(float)xr, (float)yr];
        }

        /// <summary>
        /// Strokes from (x, y) to (x1, y1); when (x2, y2) is given the segment is a Bézier curve
        /// whose first control is the start point and whose second is (x2, y2). The -1 defaults
        /// mean a straight line.
        /// </summary>
        private static void DrawLine(string[] border, PdfCanvas pcv, float x, float y, float x1, float y1, float x2 = -1, float y2 = -1)
        {
            DrawPreparePDFCanvas(pcv, "", border);
            pcv.MoveTo(x, y);
            if (x2 == -1)
                pcv.LineTo(x1, y1);
            else
                pcv.CurveTo(x, y, x2, y2, x1, y1);
            pcv.Stroke();
        }

        private static void DrawCircle(string[] border, PdfCanvas pcv, string backColor, float x, float y, float w, float h)
        {
            DrawPreparePDFCanvas(pcv, backColor, border);
            // The arc's bounding box uses the Info's raw x and y, which Draw passes without
            // flipping.
            pcv.Arc(x, y, x + w, y + h, 0, 360).FillStroke();
            if (backColor != "" && backColor != "transparent")
                pcv.Arc(x, y, x + w, y + h, 0, 360).Fill();
        }

        /// <summary>
        /// Draws a path from "x,y;x,y;..." points multiplied by scale. Empty entries and pairs
        /// whose y does not parse are skipped, and an x that does not parse counts as 0. Any
        /// exception leaves the canvas as it is.
        /// </summary>
        private static void DrawPolygon(string points, PdfCanvas pcv, string backColor, string[] border, float scale)
        {
            try
            {
                DrawPreparePDFCanvas(pcv, backColor, border);
                var first = true;
                foreach (string s in points.Split(';'))
                {
                    if (s != "")
                    {
                        var v = s.Split(',');
                        if (v.Length == 2)
                        {
                            float.TryParse(v[0], out var vx);
                            if (float.TryParse(v[1], out var vy))
                            {
                                vx *= scale;
                                vy *= scale;
                                if (first)
                                {
                                    pcv.MoveTo(vx, vy);
                                    first = false;
                                }
                                else
                                    pcv.LineTo(vx, vy);
                            }
                        }
                    }
                }
                pcv.FillStroke();
            }
            catch
            { }
        }

        /// <summary>
        /// Sets stroke colour, width and dash from a "style;width;colour" border; the width is
        /// halved, so "solid;1;black" strokes 0.5 pt. A fill colour is set only when one is given.
        /// </summary>
        private static void DrawPreparePDFCanvas(PdfCanvas pcv, string backColor, string[] border)
        {
            pcv.SetStrokeColor(GetColor(border[2], "black"));
            float.TryParse(border[1],out var lw);
            pcv.SetLineWidth(lw / 2);
            ApplyLineDash(pcv, border[0]);
            if (backColor != "")
                pcv.SetFillColor(GetColor(backColor, "transparent"));
        }

        /// <summary>
        /// dash, dashdot and dashdotdot all use 3 on and 3 off, with phases 3, 20 and 40; dot uses
        /// 1 on, 1 off; other styles give a solid line.
        /// </summary>
        private static void ApplyLineDash(PdfCanvas pcv, string type)
        {
            switch (type)
            {
                case "dash":
                    pcv.SetLineDash(3, 3, 3);
                    break;
                case "dashdot":
                    pcv.SetLineDash(3, 3, 20);
                    break;
                case "dashdotdot":
                    pcv.SetLineDash(3, 3, 40);
                    break;
                case "dot":
                    pcv.SetLineDash(1, 1, 1);
                    break;
                default:
                    pcv.SetLineDash(0);
                    break;
            }
        }

        /// <summary>
        /// Builds a key from group z and every outer group, for both the remembered values and the
        /// current row, and reports a change when they differ case-insensitively; e.g. groups
        /// REGION and CLIENT with z = 1 compare "12ÐNordÐ" against the row's values.
        /// </summary>
        private static bool GroupValueChanged(UnitReport pr, int z)
        {
            if (pr.DrPrint == null)
                return false;
            var latest = "";
            var current = "";
            for (int g1 = z; g1 >= 0; g1--)
            {
                PolyReportGroup g = pr.Groups[g1];
                latest += g.CurrentValue + "Ð";
                current += $"{pr.DrPrint[g.FieldName] ?? "".ToString()}{"Ð"}";
            }
            return !latest.Equals(current, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Y where the current keep unit began on the page, or -1 when there is none. Full-page
        /// sections keep from the top: 0 for modes 1 and 3, below the page header for 2 and 4.
        /// Otherwise the most recently added Info for the keep-unit element gives the start.
        /// </summary>
        private float GetKeepUnitStart(UnitReport pr, XmlElement elt)
        {
            return this.OnePageSection switch
            {
                1 => 0,
                2 => this.PageHeaderHeight,
                3 => 0,
                4 => this.PageHeaderHeight,
                _ => FindKeepUnitStart(),
            };
            float FindKeepUnitStart()
            {
                LastKeepUnit = null;
                GetKeepUnitStartElt(pr, elt);
                if (LastKeepUnit != null)
                {
                    for (int i = Infos.Count - 1; i >= 0; i--)
                    {
                        if (Infos[i].Elt == LastKeepUnit)
                            return Infos[i].Y;
                    }
                }
                return -1;
            }
        }

        /// <summary>
        /// Walks from elt up through its ancestors, entering the parent report at a subreport's
        /// root before checking that root, and records each keepunit="true" element it meets; the
        /// last one met remains in LastKeepUnit.
        /// </summary>
        private void GetKeepUnitStartElt(UnitReport pr, XmlElement elt)
        {
            if (elt.Name == "polyreport" && pr.Parent != null && pr.EltParent != null)
                GetKeepUnitStartElt(pr.Parent, pr.EltParent);
            if (elt.GetAttribute("keepunit") == "true")
                LastKeepUnit = elt;
            if (elt.ParentNode is XmlElement x)
                GetKeepUnitStartElt(pr, x);
        }

        /// <summary>
        /// A null element or a report without a current row counts as hidden. Otherwise the hidden
        /// attribute is an expression: {pagenumber} becomes the current page, fields are
        /// substituted and the result is evaluated as a boolean, e.g. hidden="{MONTANT} = 0".
        /// </summary>
        private bool EltIsHidden(XmlElement elt, UnitReport Pr)
        {
            if (elt == null || Pr.DrPrint == null)
                return true;
            var hd = General.GetStringAtt(elt, "hidden");
            if (hd == "")
                return false;
            hd = hd.Replace("{pagenumber}", PageNumber.ToString(), StringComparison.InvariantCultureIgnoreCase);
            hd = ReplaceAccReport(hd, "", elt, Pr, false, true, true, true);
            return (bool)Pold.CompileFunction(hd, true);
        }

        /// <summary>
        /// Returns the fieldname of the nearest group ancestor, or "" when the walk reaches the
        /// report root or runs out of parents.
        /// </summary>
        private static string GetFieldNameGroup(XmlElement elt)
        {
            if (elt == null)
                return "";
            while (elt.Name != "group")
            {
                if (elt.ParentNode == null)
                    return "";
                else if (elt.ParentNode.Name == "polyreport")
                    return "";
                else
                    elt = (XmlElement)elt.ParentNode;
            }
            return General.GetStringAtt(elt, "fieldname");
        }

        /// <summary>
        /// Reads the leading digits of an RTF control parameter: "24" gives 24, and a missing
        /// number gives 0.
        /// </summary>
        private static int GetNumValue(string input)
        {
            int.TryParse(RgLeadingDigits().Match(input).Value, out var i);
            return i;
        }

        private static byte[] SetTransparentImage(byte[] bytes)
        {
            // Les octets sont ceux d'un fichier image : ses pixels sont lus, puis réécrits en PNG
            using var img = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(bytes);
            // Every pixel with the same RGB as the top-left corner gets alpha 100 out of 255, so
            // the background turns partly see-through.
            byte r = img[0, 0].R;
            byte g = img[0, 0].G;
            byte b = img[0, 0].B;
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    if (img[x, y].R == r && img[x, y].G == g && img[x, y].B == b)
                    {
                        img[x, y] = new(r, g, b, Convert.ToByte("100"));
                    }
                }
            using MemoryStream ms = new();
            SixLabors.ImageSharp.ImageExtensions.SaveAsPng(img, ms);
            return ms.ToArray();
        }

        /// <summary>
        /// Creates a paragraph with no margins and single leading. Padding reads
        /// "left,top,right,bottom" with commas or semicolons, missing parts being 0; e.g. "2;4"
        /// gives left 2 and top 4. The width is set only when positive.
        /// </summary>
        private static Paragraph GetNewParagraph(string? text, float width, string padding = "")
        {
            Paragraph p = text == null ? new Paragraph() : new Paragraph(text);
            if (string.IsNullOrEmpty(padding))
                p.SetPadding(0);
            else
            {
                var ar = padding.Replace(";", ",").Split(",");
                float paddingTop = 0;
                float paddingRight = 0;
                float paddingBottom = 0;
                float.TryParse(ar[0], out var paddingLeft);
                if (ar.Length > 1)
                    float.TryParse(ar[1], out paddingTop);
                if (ar.Length > 2)
                    float.TryParse(ar[2], out paddingRight);
                if (ar.Length > 3)
                    float.TryParse(ar[3], out paddingBottom);
                p.SetPaddingLeft(paddingLeft);
                p.SetPaddingTop(paddingTop);
                p.SetPaddingRight(paddingRight);
                p.SetPaddingBottom(paddingBottom);
            }
            p.SetMargin(0).SetMultipliedLeading(1f);
            if (width > 0)
                p.SetWidth(width);
            return p;
        }

        /// <summary>
        /// Returns "name,size,bold,italic,underline" with 1/0 flags. For detail cells bound to a
        /// field, a __font__&lt;field&gt; or __font__all column in the row comes first, with '*'
        /// removed. Otherwise the font attribute ("name,size,style,underline", commas or
        /// semicolons) is used, then the font-family, font-size and weight, style and decoration
        /// attributes. E.g. font="verdana;9;bold" gives "verdana,9,1,0,0".
        /// </summary>
        private string GetFontDescription(XmlElement elt, UnitReport pr, string field)
        {
            string fontName = "";
            string fontSize = "0";
            bool fontBold = false, fontItalic = false, fontUnderline = false;
            if (field != "")
            {
                if (elt.ParentNode?.Name == "detail")
                {
                    field = "__font__" + field.ToLower();
                    if (pr.Fonts.Contains(field))
                        fontName = (string?)General.Isnull(pr.DrPrint[field], "");
                    else if (pr.Fonts.Contains("__font__all"))
                        fontName = (string?)General.Isnull(pr.DrPrint["__font__all"], "");
                    if (fontName != "")
                    {
                        string[] ar = fontName.Replace("*", "").Split(',');
                        fontName = ar[0];
                        if (ar.Length > 1)
                            fontSize = ar[1];
                        if (ar.Length > 2)
                        {
                            fontBold = ar[2].Contains("bold", StringComparison.CurrentCultureIgnoreCase);
                            fontItalic = ar[2].Contains("italic", StringComparison.CurrentCultureIgnoreCase);
                            fontUnderline = ar[2].Contains("underline", StringComparison.CurrentCultureIgnoreCase);
                        }
                    }
                }
            }
            if (fontName == "")
            {
                fontName = General.GetStringAtt(elt, "font");
                if (fontName != "")
                {
                    string[] ar = (fontName + ",,,,").Replace(";", ",").Split(",");
                    fontName = ar[0];
                    fontSize = ar[1];
                    fontBold = ar[2].Equals("bold", StringComparison.CurrentCultureIgnoreCase);
                    fontItalic = ar[2].Equals("italic", StringComparison.CurrentCultureIgnoreCase);
                    fontUnderline = ar[3].Equals("underline", StringComparison.CurrentCultureIgnoreCase);
                }
                else
                {
                    fontName = General.GetStringAtt(elt, "font-family");
                    fontSize = General.GetStringAtt(elt, "font-size");
                    fontBold = elt.GetAttribute("font-weight") == "bold";
                    fontItalic = elt.GetAttribute("font-style") == "italic";
                    fontUnderline = elt.GetAttribute("text-decoration") == "underline";
                }
            }
            // A missing name takes DefaultFont, and a size of "0" takes DefaultFontSize; a '*' in
            // an attribute size is kept for CalcParagraph to detect.
            fontName = fontName == "" ? DefaultFont : fontName;
            return fontName + "," + (fontSize == "0" ? DefaultFontSize.ToString() : fontSize).ToString() + ","
                + (fontBold ? "1" : "0") + "," + (fontItalic ? "1" : "0") + "," + (fontUnderline ? "1" : "0");
        }

        /// <summary>
        /// Looks up the font for a description and, when a Text is given, applies it with simulated
        /// bold or italic for non-built-in fonts and underline when flagged. An empty description
        /// returns the default cache entry.
        /// </summary>
        private PdfFont ApplyFont(iText.Layout.Element.Text? t, string fontDescription)
        {
            if (fontDescription != "")
            {
                string[] ar = fontDescription.ToLower().Split(",");
                var f = GetFont(ar[0], ar[2] == "1", ar[3] == "1");
                if (t != null)
                {
                    t.SetFont(f);
                    switch (ar[0])
                    {
                        case "arial":
                        case "times new roman":
                        case "courier new":
                            break;
                        default:
                            if (ar[2] == "1")
                                t.SimulateBold();
                            if (ar[3] == "1")
                                t.SimulateItalic();
                            break;
                    }
                    if (ar[4] == "1")
                        t.SetUnderline();
                }
                return f;
            }
            return Fonts[DefaultFont.ToLower()];
        }

        /// <summary>
        /// Returns a cached or newly created font for the name and style. Arial, Times New Roman
        /// and Courier New map to the built-in Helvetica, Times and Courier variants. Other names
        /// are looked up in the installed-font map and embedded when possible. Unknown names and
        /// creation errors fall back to the DefaultFont entry, and that fallback is not cached
        /// under the requested key.
        /// </summary>
        private PdfFont GetFont(string fontName, bool bold, bool italic)
        {
            if (Fonts.Count == 0)
                Fonts.Add("arial", PdfFontFactory.CreateFont(StandardFonts.HELVETICA));
            PdfFont? res = null;
            fontName = fontName.ToLower();
            string k = fontName + (bold ? "B" : "") + (italic ? "I" : "");
            try
            {
                if (Fonts.TryGetValue(k, out var f))
                    return f;
                string stdFileFont;
                string ffont;
                switch (fontName)
                {
                    case "arial":
                        if (bold && italic)
                            stdFileFont = StandardFonts.HELVETICA_BOLDOBLIQUE;
                        else if (bold)
                            stdFileFont = StandardFonts.HELVETICA_BOLD;
                        else if (italic)
                            stdFileFont = StandardFonts.HELVETICA_OBLIQUE;
                        else
                            stdFileFont = StandardFonts.HELVETICA;
                        res = PdfFontFactory.CreateFont(stdFileFont);
                        Fonts.Add(k, res);
                        break;
                    case "times new roman":
                        if (bold && italic)
                            stdFileFont = StandardFonts.TIMES_BOLDITALIC;
                        else if (bold)
                            stdFileFont = StandardFonts.TIMES_BOLD;
                        else if (italic)
                            stdFileFont = StandardFonts.TIMES_ITALIC;
                        else
                            stdFileFont = StandardFonts.TIMES_ROMAN;
                        res = PdfFontFactory.CreateFont(stdFileFont);
                        Fonts.Add(k, res);
                        break;
                    case "courier new":
                        if (bold && italic)
                            stdFileFont = StandardFonts.COURIER_BOLDOBLIQUE;
                        else if (bold)
                            stdFileFont = StandardFonts.COURIER_BOLD;
                        else if (italic)
                            stdFileFont = StandardFonts.COURIER_OBLIQUE;
                        else
                            stdFileFont = StandardFonts.COURIER;
                        res = PdfFontFactory.CreateFont(stdFileFont);
                        Fonts.Add(k, res);
                        break;
                    default:
                        ffont = General.InstallFonts.TryGetValue(fontName, out var file) ? file : "";
                        if (File.Exists(ffont))
                        {
                            res = PdfFontFactory.CreateFont(ffont, PdfFontFactory.EmbeddingStrategy.PREFER_EMBEDDED);
                            Fonts.Add(k, res);
                        }
                        break;
                }
            }
            catch
            { }
            return res ?? Fonts[(DefaultFont ?? "").ToLower()];
        }

        /// <summary>
        /// Shrinks the font from maxFontSize in 0.2 pt steps until the paragraph's measured height
        /// fits the given height. The loop also stops at minFonSize once the measured height falls
        /// to that value or below. One more 0.2 step is then taken and the size is floored to two
        /// decimals, so a text that fits at 9.6 returns 9.4.
        /// </summary>
        private float GetMagicSizeFont(string text, float width, float height, float minFonSize, float maxFontSize,
                                                    PdfFont pdfFont, string padding)
        {
            text = text.Replace("\u202F", " ");
            Paragraph paragraph = GetNewParagraph(text, width, padding).SetFont(pdfFont).SetFontSize(maxFontSize);
            float wheight = GetHeight(paragraph, width);
            while (wheight > height)
            {
                if (wheight <= minFonSize)
                {
                    maxFontSize = minFonSize;
                    break;
                }
                maxFontSize = (float)Math.Round(maxFontSize - 0.2, 2);
                paragraph.SetFontSize(maxFontSize);
                wheight = GetHeight(paragraph, width);
            }
            maxFontSize = (float)Math.Round(maxFontSize - 0.2, 2);
            paragraph.SetFontSize(maxFontSize);
            return (float)Math.Floor(maxFontSize * 100) / 100;
        }

        /// <summary>
        /// Measures the paragraph's natural width by laying it out against the current canvas in a
        /// 10000 pt square, plus 2 pt; without a canvas or on a layout error it returns 0.
        /// </summary>
        private float GetWidth(Paragraph p)
        {
            try
            {
                if (Cv == null)
                    return 0;
                return p.CreateRendererSubTree().SetParent(Cv.GetRenderer()).Layout(new LayoutContext(new LayoutArea(1, new Rectangle(0, 0, 10000, 10000)))).GetOccupiedArea().GetBBox().GetWidth() + 2;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Measures the height the paragraph needs at the given width in a 100000 pt tall area, so
        /// it is never split; width 0 means unbounded (10000), and errors give 0.
        /// </summary>
        private float GetHeight(Paragraph p, float width)
        {
            try
            {
                if (Cv == null)
                    return 0;
                if (width == 0)
                    width = 10000;
                return p.CreateRendererSubTree().SetParent(Cv.GetRenderer()).Layout(new LayoutContext(new LayoutArea(1, new Rectangle(0, 0, width, 100000)))).GetOccupiedArea().GetBBox().GetHeight();
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Left alignment is the default, so only center, right and justify are applied.
        /// </summary>
        private static void SetHorizontalAlignment(Paragraph p, XmlElement elt)
        {
            string _al = elt.GetAttribute("text-align").ToLower();
            if (_al == "center")
                p.SetTextAlignment(TextAlignment.CENTER);
            else if (_al == "right")
                p.SetTextAlignment(TextAlignment.RIGHT);
            else if (_al == "justify")
                p.SetTextAlignment(TextAlignment.JUSTIFIED);
        }

        /// <summary>
        /// Resolves a colour through GetColorName, substitutes {field} tokens in it, then converts
        /// it to RGB; empty or "Transparent" gives null, which means no fill.
        /// </summary>
        private DeviceRgb? GetColor(XmlElement elt, string typecolor, string defaultcolor, UnitReport pr, string field)
        {
            string color = GetColorName(elt, typecolor, defaultcolor, pr, field) ?? "";
            if ((color ?? "") == "" || color == "Transparent") return null;
            if (color.StartsWith('{'))
                color = ReplaceAccReport(color, field, elt, pr,false,false);
            return GetColor(color, defaultcolor);
        }

        /// <summary>
        /// Picks a colour name from, in order: a __backcolor__&lt;field&gt; or
        /// __forecolor__&lt;field&gt; column, the matching __all column, the element attribute, and
        /// the default. A default of "transparent" with nothing set gives null.
        /// </summary>
        private static string? GetColorName(XmlElement elt, string typecolor, string defaultcolor, UnitReport pr, string field)
        {
            var couleur = elt.GetAttribute(typecolor);
            string fieldCol = "";
            if (field != "")
            {
                field = "__" + typecolor + "__" + field.ToLower();
                if (typecolor == "backcolor")
                {
                    if (pr.BackColors.Contains(field))
                    {
                        try
                        {
                            fieldCol = pr.DrPrint?[field]?.ToString() ?? "";
                        }
                        catch
                        { }
                    }
                    else if (pr.BackColors.Contains("__backcolor__all"))
                    {
                        try
                        {
                            fieldCol = pr.DrPrint?["__backcolor__all"]?.ToString() ?? "";
                        }
                        catch
                        { }
                    }
                }
                else
                {
                    if (pr.ForeColors.Contains(field))
                    {
                        try
                        {
                            fieldCol = pr.DrPrint?[field]?.ToString() ?? "";
                        }
                        catch
                        { }
                    }
                    else if (pr.ForeColors.Contains("__forecolor__all"))
                    {
                        try
                        {
                            fieldCol = pr.DrPrint?["__forecolor__all"]?.ToString() ?? couleur;
                        }
                        catch
                        { }
                    }
                }
            }
            if (fieldCol != "")
                couleur = fieldCol;
            if (couleur == "" && defaultcolor == "transparent")
                return null;
            return couleur == "" || couleur == null ? defaultcolor : couleur;
        }

        /// <summary>
        /// Converts a colour name or value through General.GetRgbColor; null there, or an empty
        /// colour with a transparent default, gives null.
        /// </summary>
        private static DeviceRgb? GetColor(string color, string defaultcolor)
        {
            if (color == "" && defaultcolor == "transparent")
                return null;
            int[] il = General.GetRgbColor(color, defaultcolor);
            if (il == null)
                return null;
            return new DeviceRgb(il[0], il[1], il[2]);
        }

        /// <summary>
        /// Lists the PdfPage objects of the current document in page order.
        /// </summary>
        public List<object> GetPages()
        {
            List<object> p = [];
            for (int i = 1; i <= PDF.GetNumberOfPages(); i++)
                p.Add(PDF.GetPage(i));
            return p;
        }

        /// <summary>
        /// Layout document loaded for the main report.
        /// </summary>
        public XmlDocument GetXmlDoc()
        {
            return PrMain.XmlDoc;
        }

        private class StartSection(XmlElement elt, float starty)
        {
            public readonly XmlElement Elt = elt;
            public readonly float Starty = starty;
        }

        /// <summary>
        /// One RTF character-formatting state. Clones share the colour arrays, which is harmless
        /// here because CalcRTF only replaces Color and BackColor, never edits them in place.
        /// </summary>
        private class RtfFont(string font, float fontSize, string[] color, string[] backcolor, bool bold, bool italic, bool underline, TextAlignment align, int indent) : ICloneable
        {
            public string Font = font;
            public float FontSize = fontSize;
            public string[] Color = color;
            public string[] BackColor = backcolor;
            public bool Bold = bold;
            public bool Italic = italic;
            public bool Underline = underline;
            public TextAlignment Align = align;
            public int Indent = indent;

            public object Clone()
            {
                return new RtfFont(Font, FontSize, Color, BackColor, Bold, Italic, Underline, Align, Indent);
            }
        }

        private enum PageBreakType
        {
            Before,
            After
        }

        /// <summary>
        /// The patterns expect a quote before the control word, which CalcRTF adds, so only words
        /// starting with fs, f or cf followed by a digit match.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("'fs\\d")]
        private static partial System.Text.RegularExpressions.Regex Rg_fs();
        [System.Text.RegularExpressions.GeneratedRegex("'f\\d")]
        private static partial System.Text.RegularExpressions.Regex Rg_f();
        [System.Text.RegularExpressions.GeneratedRegex("'cf\\d")]
        private static partial System.Text.RegularExpressions.Regex Rg_cf();
        /// <summary>
        /// Leading digits of an RTF control parameter, read by GetNumValue.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("^\\d+")]
        private static partial System.Text.RegularExpressions.Regex RgLeadingDigits();
        /// <summary>
        /// Zero written with optional decimal zeros after a dot, e.g. "0" or "00.000", used by
        /// TestZeroValue.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("^0+(\\.0+)?$")]
        private static partial System.Text.RegularExpressions.Regex RgTestIsZero();
    }
}
