/*
 * Builds, merges, attaches files to and prints PDF documents with iText, and renders pages to
 * images with Docnet and ImageSharp for printing. GetNewPDF creates a tagged document, either
 * plain or PDF/A-3B with an sRGB output intent and Factur-X XMP metadata. The merge methods build
 * their result in one temporary file, read the source files through MergeOneFile, then copy the
 * result over the target file, so the target can still be read while the merge runs. The three
 * temporary paths are static, so every call shares them. PrintPdf turns a page list into printer
 * pages and renders each one through GetPDFTOImage while the print job runs.
 */
using iText.Kernel.XMP.Options;
using SixLabors.ImageSharp;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;

namespace PridaRen.PolyReport;

public static class PDF
{
    /// <summary>
    /// The output of every merged document is written here first and copied over the caller's file
    /// only after the document is closed.
    /// </summary>
    private static readonly string tmpfile = General.GetTmpFile("Temp.pdf");
    /// <summary>
    /// Holds the pages before the insertion point in MergePDFsAndAttachFiles, written as a separate
    /// file so it can be merged.
    /// </summary>
    private static readonly string tmpfilebefore = General.GetTmpFile("Tempbefore.pdf");
    /// <summary>
    /// Holds the pages from the insertion point onward, merged after the inserted documents.
    /// </summary>
    private static readonly string tmpfileafter = General.GetTmpFile("Tempafter.pdf");

    /// <summary>
    /// The writer opens filename at once, and the caller owns the returned document: nothing
    /// reaches the file until it calls Close. With an empty creator, the Creator entry falls back
    /// to a fixed name. Tagging, language and viewer preferences are applied on both the plain and
    /// the PDF/A path.
    /// </summary>
    public static iText.Kernel.Pdf.PdfDocument GetNewPDF(string filename, bool pdfa = false,
        string title = "Nouveau Document", string author = "Velbetor Informatique", string subject = "",
        string keywords = "", string creator = "")
    {

        iText.Kernel.Pdf.PdfWriter pdfWriter = new(filename);
        iText.Kernel.Pdf.PdfDocument pdf;
        if (pdfa)
        {
            // PDF/A needs an output intent with an embedded ICC profile, read here from an
            // embedded resource stream.
            Stream icc = General.GetStreamOfResource("sRGB_IEC61966-2-1.icc");
            iText.Kernel.Pdf.PdfOutputIntent outputIntent = new("Custom", "", "http://www.color.org", "sRGB IEC61966-2.1", icc);

            // Level 3B allows embedded files, which is what lets AttachFilesToPDF add the XML
            // attachments to an archival document.
            pdf = new iText.Pdfa.PdfADocument(pdfWriter, iText.Kernel.Pdf.PdfAConformance.PDF_A_3B, outputIntent);
            
            // Sets the XMP metadata right after creation, before any page exists; the document
            // info dictionary below is set as well.
            SetFacturXMetadata(pdf, title, author, subject, creator);
        }
        else
        {
            pdf = new iText.Kernel.Pdf.PdfDocument(pdfWriter);
        }

        pdf.SetTagged();

        pdf.GetCatalog().SetLang(new iText.Kernel.Pdf.PdfString("fr-FR"));
        pdf.GetCatalog().SetViewerPreferences(new iText.Kernel.Pdf.PdfViewerPreferences().SetDisplayDocTitle(true));
        iText.Kernel.Pdf.PdfDocumentInfo pdfInfo = pdf.GetDocumentInfo();
        pdfInfo.SetTitle(title);
        pdfInfo.SetAuthor(author);
        pdfInfo.SetSubject(subject);
        pdfInfo.SetKeywords(keywords);
        pdfInfo.SetCreator(string.IsNullOrEmpty(creator) ? "Velbetor Informatique" : creator);
        pdfInfo.SetProducer("Velbetor Informatique - Sequoia ERP");
        return pdf;
    }
    /// <summary>
    /// Any exception while building the packet is logged and swallowed, so the document is still
    /// produced, only without this metadata.
    /// </summary>
    private static void SetFacturXMetadata(iText.Kernel.Pdf.PdfDocument pdf, string title, string author, string subject, string creator)
    {
        try
        {
            // Starts an empty packet, so every property the document carries is one set below.
            iText.Kernel.XMP.XMPMeta xmp = iText.Kernel.XMP.XMPMetaFactory.Create();

            // Identification PDF/A-3
            xmp.SetProperty("http://www.aiim.org/pdfa/ns/id/", "part", "3");
            xmp.SetProperty("http://www.aiim.org/pdfa/ns/id/", "conformance", "B");

            // Métadonnées standard
            xmp.SetLocalizedText("http://purl.org/dc/elements/1.1/", "title", "x-default", "fr-FR", title);
            // Dublin Core creator is an ordered array, so the author is appended as its single
            // item rather than set as a plain property.
            xmp.AppendArrayItem("http://purl.org/dc/elements/1.1/", "creator", new PropertyOptions(PropertyOptions.ARRAY_ORDERED), author, null);
            xmp.SetLocalizedText("http://purl.org/dc/elements/1.1/", "description", "x-default", "fr-FR", subject);
            xmp.SetProperty("http://purl.org/dc/elements/1.1/", "format", "application/pdf");
            xmp.SetProperty("http://ns.adobe.com/pdf/1.3/", "Producer", string.IsNullOrEmpty(creator) ? "Velbetor Informatique" : creator);
            xmp.SetProperty("http://ns.adobe.com/pdf/1.3/", "Keywords", subject);
            xmp.SetProperty("http://ns.adobe.com/xap/1.0/", "CreatorTool", "Sequoia ERP by Velbetor Informatique");
            // One timestamp serves the create, modify and metadata dates so all three match.
            string now = iText.Kernel.XMP.XMPDateTimeFactory.GetCurrentDateTime().GetIso8601String();
            xmp.SetProperty("http://ns.adobe.com/xap/1.0/", "CreateDate", now);
            xmp.SetProperty("http://ns.adobe.com/xap/1.0/", "ModifyDate", now);
            xmp.SetProperty("http://ns.adobe.com/xap/1.0/", "MetadataDate", now);

            // Indication Factur-X / ZUGFeRD (ISO extension ID)
            iText.Kernel.XMP.XMPMetaFactory.GetSchemaRegistry().RegisterNamespace("urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#", "fx");

            xmp.SetProperty("urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#", "fx:DocumentType", "INVOICE");
            xmp.SetProperty("urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#", "fx:DocumentFileName", "factur-x.xml");
            xmp.SetProperty("urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#", "fx:Version", "1.0");
            xmp.SetProperty("urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#", "fx:ConformanceLevel", "EN 16931");

            // Replaces the document's XMP metadata with this packet.
            pdf.SetXmpMetadata(xmp);
        }
        catch (Exception ex)
        {
            General.WriteErrorToFile("Erreur définition métadonnées XMP: " + ex.Message, "SetFacturXMetadata");
        }
    }

    /// <summary>
    /// Rebuilds filename in tmpfile. insertAt -1 puts the existing pages first and mergeDocuments
    /// after; 0 puts mergeDocuments first; any other value splits the existing file. Example: a
    /// 5-page file, insertAt 2 and one 3-page document give pages 1-2, the 3 inserted pages, then
    /// pages 3-5, 8 pages in all. Attachments come last. On any exception the message is shown,
    /// tmpfile is deleted, the original file is left as it was and false is returned.
    /// </summary>
    public static bool MergePDFsAndAttachFiles(string filename, bool pdfa,
        string title, string author, string subject,
        string keywords, string creator, string[]? mergeDocuments, string[]? attachFiles, int insertAt)
    {

        // mergeDocuments === null on traite les document de base
        iText.Kernel.Pdf.PdfDocument? pdf = null;
        try
        {
            // Writes into tmpfile, not filename, because filename itself is read as a source
            // during the merge.
            pdf = GetNewPDF(tmpfile, pdfa, title, author, subject, keywords, creator);
            // This merger serves the insertAt path; MergePDFFiles creates its own merger on the
            // same document, and pages are appended in call order.
            iText.Kernel.Utils.PdfMerger merge = new(pdf);
            if (mergeDocuments != null)
            {
                iText.Kernel.Pdf.PdfDocument? lastdoc = null;
                bool afterempty = false;
                if (insertAt != -1)
                {
                    // on traite les document jusqu'a un certain nombre de page
                    if (insertAt == 0)
                    {
                        // With insertAt 0 the documents go in before any existing page, and
                        // mergeDocuments is cleared so the generic merge below does not add them a
                        // second time.
                        foreach (string doc in mergeDocuments)
                        {
                            MergeOneFile(doc, merge);
                        }
                        mergeDocuments = null;
                    }
                    else
                    {
                        // A reader on filename and a writer on tmpfilebefore produce a trimmed
                        // copy that holds only the leading pages.
                        File.Copy(filename, tmpfilebefore, true);
                        lastdoc = new iText.Kernel.Pdf.PdfDocument(new iText.Kernel.Pdf.PdfReader(filename), new iText.Kernel.Pdf.PdfWriter(tmpfilebefore));
                        // page supperieur a insertAt
                        while (lastdoc.GetNumberOfPages() > insertAt)
                        {
                            lastdoc.RemovePage(lastdoc.GetNumberOfPages());
                        }
                        // Closing writes tmpfilebefore to disk, which has to happen before
                        // MergeOneFile can open it for reading.
                        lastdoc.Close();
                        // attention pour fusionner on peut pas avoir de fichier ouvert (le cas du this pdf) donc on a copier le pdf avant dans tmpfilebefore
                        MergeOneFile(tmpfilebefore, merge);
                    }
                    // page a partir de insertAt
                    File.Copy(filename, tmpfileafter, true);
                    // Same reader and writer pattern, this time keeping the pages after the
                    // insertion point.
                    lastdoc = new iText.Kernel.Pdf.PdfDocument(new iText.Kernel.Pdf.PdfReader(filename), new iText.Kernel.Pdf.PdfWriter(tmpfileafter));
                    // Removing page 1 insertAt times keeps pages insertAt+1 onward: 5 pages with
                    // insertAt 2 leave pages 3 to 5. The page-count test stops the loop once the
                    // document is empty.
                    for (int i = 1; i <= insertAt && lastdoc.GetNumberOfPages() > 0; i++)
                    {
                        lastdoc.RemovePage(1);
                    }
                    // When insertAt reaches the page count, nothing is left after the insertion
                    // point, and that empty copy is neither written nor merged.
                    afterempty = lastdoc.GetNumberOfPages() == 0;
                    if (!afterempty)
                        lastdoc.Close();
                    // pareil attention pour fusionner on peut pas avoir de fichier ouvert (le cas du this pdf) donc on a copier le pdf avant dans tmpfileafter
                }
                else
                {
                    // The current file is merged first; the documents that follow are appended
                    // after its pages.
                    MergePDFFiles(pdf, new string[] { filename }); // on force le fichier courant en premier document 
                }
                // on traite les document a fusionné (pas d'erreur en cas de pdf non compatible)
                if (mergeDocuments != null)
                    MergePDFFiles(pdf, mergeDocuments!);
                // The trailing part goes in after mergeDocuments, which completes the before,
                // inserted, after order.
                if (insertAt != -1 && !afterempty)
                    MergeOneFile(tmpfileafter, merge);
            }
            else
            {
                MergePDFFiles(pdf, new string[] { filename }); // on force le fichier courant en premier document 
            }
                // on traite les fichier a attaché (en cas d'erreur on plante)
                if (attachFiles!=null)
                AttachFilesToPDF(pdf, attachFiles);
            // Closing flushes tmpfile. Only then is it copied over filename, so the original is
            // overwritten only when the whole build succeeded.
            pdf.Close();
            File.Copy(tmpfile, filename, true);
            return true;
        }
        catch (Exception ex)
        {
            General.ShowMsg(ex.Message);
            // le document est fermé pour libérer le fichier temporaire avant de l'effacer
            try { pdf?.Close(); } catch { }
            // Deleting the partial output leaves filename untouched, since the copy back never
            // ran.
            if (File.Exists(tmpfile))
                File.Delete(tmpfile);
            return false;
        }
    }
    /// <summary>
    /// Prepends the existing pages of filename, appends documents, and replaces filename with the
    /// result. The result is a plain document with default metadata. Errors from creating or
    /// copying the output propagate, while unreadable sources are skipped.
    /// </summary>
    public static void MergePDFFiles(string filename, string[] documents)
    {
        // merg de plusieurs documents en un, juste avant l'édition d'un nouveau pdf au premier emplacement du document
        // on copie le fichier existant
        iText.Kernel.Pdf.PdfDocument pdf = GetNewPDF(tmpfile);
        iText.Kernel.Utils.PdfMerger merge = new(pdf);
        MergeOneFile(filename, merge);
        MergePDFFiles(pdf, documents);
        pdf.Close();
        File.Copy(tmpfile, filename, true);
    }
    /// <summary>
    /// Does nothing for a null array. MergeOneFile already logs and skips each unreadable file, so
    /// this catch only sees what escapes it, and that ends the loop quietly with the remaining
    /// documents left out.
    /// </summary>
    private static void MergePDFFiles(iText.Kernel.Pdf.PdfDocument pdf, string[] documents)
    {
        if (documents != null)
        {
            try
            {
                iText.Kernel.Utils.PdfMerger merge = new(pdf);
                foreach (string doc in documents)
                {
                    MergeOneFile(doc, merge);
                }
            }
            catch
            {
                // rien on passe
            }
        }
    }
    /// <summary>
    /// A missing file is skipped silently, and a file that cannot be read or merged is logged and
    /// skipped. Otherwise all of its pages are appended in order and the source is closed.
    /// </summary>
    private static void MergeOneFile(string filename, iText.Kernel.Utils.PdfMerger merge)
    {
        if (File.Exists(filename))
        {
            try
            {
                iText.Kernel.Pdf.PdfDocument pdf1 = new(new iText.Kernel.Pdf.PdfReader(filename));
                // A document with zero pages contributes nothing, so the merge call is skipped for
                // it.
                if (pdf1.GetNumberOfPages() > 0)
                    merge.Merge(pdf1, 1, pdf1.GetNumberOfPages());
                pdf1.Close();
            }
            catch (Exception ex)
            {
                General.WriteErrorToFile(ex.Message, "MergeOneFile");
                // on passe on ne fusionne pas le fichier il est pas valide !!!
            }
        }
    }
    /// <summary>
    /// Embeds each file under its file name, with a text/xml MIME type, the Data relationship and
    /// the current time as modification date. Errors when reading a file are not caught here, so
    /// they fail the whole MergePDFsAndAttachFiles call.
    /// </summary>
    private static void AttachFilesToPDF(iText.Kernel.Pdf.PdfDocument pdf, string[] attachFiles)
    {
        if (attachFiles != null)
        {
            // création des fichiers à attaché à la note en utilisant le fichier fournie en paramétre
            foreach (string file in attachFiles)
            {
                string name = Path.GetFileName(file);
                iText.Kernel.Pdf.PdfDictionary xmlParams = new();
                xmlParams.Put(iText.Kernel.Pdf.PdfName.ModDate, new iText.Kernel.Pdf.PdfDate().GetPdfObject());
                iText.Kernel.Pdf.Filespec.PdfFileSpec pdfspec = iText.Kernel.Pdf.Filespec.PdfFileSpec.CreateEmbeddedFileSpec(pdf, File.ReadAllBytes(file),
                    name, name, new iText.Kernel.Pdf.PdfName("text/xml"), xmlParams, iText.Kernel.Pdf.PdfName.Data);
                // Registers the file spec in the document's embedded files under its name.
                pdf.AddFileAttachment(name, pdfspec);
                iText.Kernel.Pdf.PdfArray attachmentArray = [pdfspec.GetPdfObject().GetIndirectReference()];
                // The catalog AF entry is replaced on every iteration with an array holding only
                // the current file, so after the loop it references the last file in attachFiles.
                pdf.GetCatalog().Put(new iText.Kernel.Pdf.PdfName("AF"), attachmentArray);
            }
        }
    }
    /// <summary>
    /// Reads the page count and the first page's size, builds the list of pages to print and picks
    /// a paper size, then prints by rendering each page to a bitmap. Returns false when the user
    /// enters no range or when printing throws. Errors while opening the file happen before the try
    /// and propagate.
    /// </summary>
    public static bool PrintPdf(string filename, string printSettingId, string printerName, bool range)
    {
        // factur-x => PDF convertit en image
        float dpiCorrection = 1.3892622F; // 100 DPI = 500 pixels sur 360 DPI
        // Only the first page's size and the page count are read; every printed page uses this
        // size. The document is closed before printing because pages are rendered later from the
        // file name.
        iText.Kernel.Pdf.PdfDocument pdfDoc = new(new iText.Kernel.Pdf.PdfReader(filename));
        iText.Kernel.Geom.Rectangle pageSize = pdfDoc.GetFirstPage().GetPageSize();
        PrinterSettings printerSettings = PrinterSettingsSerializer.GetMyPrinterSettings(printSettingId);
        // A printer name is applied only when no saved settings id is given; saved settings keep
        // their own printer.
        if (printSettingId == "" && printerName != "")
        {
            printerSettings.PrinterName = printerName;
        }


        string pageRanges = "";
        if (range)
        {
            // The answer uses parts separated by semicolons, each one a single page or a from-to
            // range, as in 1-2;5-6.
            pageRanges = General.ShowMsg("Plage de page à impirmer (Ex 1-2;5-6)", General.TypeMessage.Question).Result;
            if (pageRanges == "") { pdfDoc.Close(); return false; }
        }
        else
        {
            // Without a range prompt, every page is printed.
            pageRanges = $"1-{pdfDoc.GetNumberOfPages()}";
        }
        pdfDoc.Close();
        try
        {
            List<int> lp = new();
            // Example: "1-3;5" gives 1, 2, 3, 5. Malformed parts are skipped, a reversed range
            // such as 5-3 adds nothing, duplicates are printed twice, and numbers are not checked
            // against the page count. If nothing parses, the first PrintPage call fails on the
            // empty list and the catch returns false.
            string[] spt = pageRanges.Split(';');
            foreach (string p in spt)
            {
                if (p.Contains('-'))
                {
                    string[] sp = p.Split('-');
                    if (sp.Length == 2 && int.TryParse(sp[0], out int b) && int.TryParse(sp[1], out int e))
                    {
                        for (int i = b; i <= e; i++) lp.Add(i);
                    }
                }
                else if (int.TryParse(p, out int pi))
                {
                    lp.Add(pi);
                }
            }
            // Example: a 600 by 800 page gives 834 by 1111, since 600 × 1.3892622 = 833.56 and 800
            // × 1.3892622 = 1111.41.
            int pageWidth = (int)Math.Round(pageSize.GetWidth() * dpiCorrection);
            int pageHeight = (int)Math.Round(pageSize.GetHeight() * dpiCorrection);
            bool customPaper = false;
            // A wider-than-tall page is swapped to portrait dimensions because the printer's paper
            // sizes are compared in portrait.
            bool landscape = pageWidth > pageHeight;
            if (landscape)
            {
                (pageHeight, pageWidth) = (pageWidth, pageHeight);
            }
            // customPaper stays true only when no paper size is within 1 unit. In that case the
            // swap is undone and landscape cleared, so the custom size keeps the page's own width
            // and height.
            customPaper = true;
            foreach (PaperSize ps in printerSettings.PaperSizes)
            {
                // tolérance de 1 px
                if (Math.Abs(ps.Width - pageWidth) <= 1 && Math.Abs(ps.Height - pageHeight) <= 1)
                {
                    customPaper = false;
                    pageWidth = ps.Width;
                    pageHeight = ps.Height;
                    break;
                }
            }
            if (customPaper)
            {
                if (landscape)
                {
                    (pageHeight, pageWidth) = (pageWidth, pageHeight);
                }
                landscape = false;
            }
            PrintDocument pDoc = new()
            {
                PrinterSettings = printerSettings
            };
            int currentPage = 0;
            int totpages = lp.Count;
            // Runs before each page and applies the same paper size, orientation and zero margins
            // to every page.
            pDoc.QueryPageSettings += (s, e) =>
            {
                pDoc.DefaultPageSettings.PaperSize = new PaperSize
                {
                    Width = pageWidth,
                    Height = pageHeight
                };
                pDoc.DefaultPageSettings.Landscape = landscape;
                pDoc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                pDoc.DefaultPageSettings.PrinterSettings = pDoc.PrinterSettings;
                e.PageSettings = pDoc.DefaultPageSettings;
            };
            // L'image d'une page est libérée ici une fois la page sortie, et non par le finaliseur pendant l'impression
            Bitmap? pageImage = null;
            // Renders the page at the head of the list, converting its 1-based number to Docnet's
            // 0-based index, and reopens the file for each page. The consumed entry is then
            // removed, and the job continues while entries remain.
            pDoc.PrintPage += (s, e) =>
            {
                General.ShowMsg($"Impression page {currentPage + 1}/{totpages}");
                MemoryStream img = GetPDFTOImage(filename, lp[0] - 1);
                pageImage?.Dispose();
                // Shifting by the hard margins places the image at the physical page edge; it is
                // stretched to the full page bounds.
                e.Graphics?.DrawImage(pageImage = new Bitmap(img),
                    new System.Drawing.Rectangle(-(int)e.PageSettings.HardMarginX, -(int)e.PageSettings.HardMarginY, e.PageBounds.Width, e.PageBounds.Height));
                lp.RemoveAt(0);
                currentPage++;
                e.HasMorePages = lp.Count > 0;
            };
            pDoc.EndPrint += (s, e) =>
            {
                pageImage?.Dispose();
                General.ShowMsg("Impression terminée.");
            };
            // Print runs the whole job, including the page event handlers above, before returning.
            pDoc.Print();
            return true;
        }
        catch (Exception ex)
        {
            General.ShowMsg("Erreur d'impression : " + ex.Message, General.TypeMessage.Error);
            return false;
        }
    }
    /// <summary>
    /// Renders the 0-based page with Docnet at the scaling factor given to the reader and wraps its
    /// BGRA bytes as an ImageSharp image. The image is encoded as PNG into a stream that the caller
    /// owns.
    /// </summary>
    public static MemoryStream GetPDFTOImage(string filename, int page = 0)
    {
        MemoryStream image = new();
        using Docnet.Core.Readers.IDocReader docReader = Docnet.Core.DocLib.Instance.GetDocReader(filename, new Docnet.Core.Models.PageDimensions(4.0));
        using Docnet.Core.Readers.IPageReader pageReader = docReader.GetPageReader(page);
        using SixLabors.ImageSharp.Image bitmapimage = SixLabors.ImageSharp.Image.LoadPixelData<SixLabors.ImageSharp.PixelFormats.Bgra32>(
            pageReader.GetImage(), pageReader.GetPageWidth(), pageReader.GetPageHeight());
        bitmapimage.SaveAsPng(image);
        // Rewinds the stream so a reader such as the Bitmap constructor starts at the PNG header.
        image.Position = 0;
        return image;
    }
    public static string GetStringIdPrint(string id)
    {
        return "print_px_net_" + id;
    }
}
