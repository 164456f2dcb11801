/*
 * Builds and rewrites PDF files with iText. GetNewPDF opens a tagged document with French
 * language, title display and info fields, and on request a PDF/A-3 XMP packet with a Factur-X
 * extension schema. MergePDFsAndAttachFiles and the public MergePDFFiles build a new document in a
 * fixed temporary file, pull pages from the existing file and from other PDFs into it through
 * MergeOneFile, optionally embed attachments, then copy the result over the existing file.
 * ConvertPdfPageToImage walks one page's content and writes the images drawn on it as PNG.
 */
using DocumentFormat.OpenXml;
using iText.IO.Image;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Data;
using iText.Kernel.Pdf.Canvas.Parser.Listener;
using iText.Kernel.Pdf.Filespec;
using iText.Kernel.Utils;
using iText.Kernel.XMP;
using iText.Layout.Element;
using iText.Layout.Renderer;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Imaging;
using System.Reflection.Metadata;
using System.Xml;
using DrawingImage = System.Drawing.Image;

namespace PridaRen
{
    public static class PDF
    {
        #region Créer un fichiers PDF
        /// <summary>
        /// The temporary paths are relative, so they resolve against the process's current
        /// directory, where a Temp folder must exist. Every merge call writes to the same files, so
        /// one call must finish before another starts.
        /// </summary>
        private const string tmpfile = @".\Temp\Temp.pdf";
        private const string tmpfilebefore = @".\Temp\Tempbefore.pdf";
        private const string tmpfileafter = @".\Temp\Tempafter.pdf";
        /// <summary>
        /// Création d'un doc pdf
        /// </summary>
        /// <param name="filename">nom du fichier</param>
        /// <param name="title">titre</param>
        /// <param name="author">auteur</param>
        /// <param name="subject">sujet</param>
        /// <param name="keywords">mots clés</param>
        /// <param name="creator">createur</param>
        /// <returns></returns>
        public static PdfDocument GetNewPDF(string filename, bool pdfa = false, string title = "Nouveau Document", string author = "Velbetor Informatique", string subject = "",
            string keywords = "", string creator = "")
        {
            //création d'un doc pdf avec le titre indiqué
            var pdf = new PdfDocument(new PdfWriter(filename));
            // Tagging, the fr-FR catalog language and DisplayDocTitle apply to every document,
            // PDF/A or not. The returned document stays open, and the file at filename is not
            // complete until the caller closes it.
            pdf.SetTagged();
            pdf.GetCatalog().SetLang(new PdfString("fr-FR"));
            pdf.GetCatalog().SetViewerPreferences(new PdfViewerPreferences().SetDisplayDocTitle(true));
            //ajout des propriétés du document
            var pdfInfo = pdf.GetDocumentInfo();
            pdfInfo.SetTitle(title);
            pdfInfo.SetAuthor(author);
            pdfInfo.SetSubject(subject);
            pdfInfo.SetKeywords(keywords);
            pdfInfo.SetCreator(creator == "" ? "Velbetor Informatique" : creator);
            pdfInfo.SetProducer("Velbetor Informatique");

            // With pdfa set, the packet declares PDF/A-3 level B and describes the fx properties
            // of an embedded factur-x.xml invoice. Its title, author, subject, producer and date
            // entries are filled from the placeholders below.
            if (pdfa)
            {
                var xmpMetadata = @"<?xpacket begin=""\ufeff"" id=""W5M0MpCehiHzreSzNTczkc9d""?><x:xmpmeta xmlns:x=""adobe:ns:meta/"">
  <rdf:RDF xmlns:rdf=""http://www.w3.org/1999/02/22-rdf-syntax-ns#"">
    <rdf:Description xmlns:pdfaid=""http://www.aiim.org/pdfa/ns/id/"" rdf:about="""">
      <pdfaid:part>3</pdfaid:part>
      <pdfaid:conformance>B</pdfaid:conformance>
    </rdf:Description>
    <rdf:Description xmlns:dc=""http://purl.org/dc/elements/1.1/"" rdf:about="""">
      <dc:title>
        <rdf:Alt>
          <rdf:li xml:lang=""x-default"">{TITLE}</rdf:li>
        </rdf:Alt>
      </dc:title>
      <dc:creator>
        <rdf:Seq>
          <rdf:li>{AUTHOR}</rdf:li>
        </rdf:Seq>
      </dc:creator>
      <dc:description>
        <rdf:Alt>
          <rdf:li xml:lang=""x-default"">{SUBJECT}</rdf:li>
        </rdf:Alt>
      </dc:description>
    </rdf:Description>
    <rdf:Description xmlns:pdf=""http://ns.adobe.com/pdf/1.3/"" rdf:about="""">
      <pdf:Producer>{CREATOR}</pdf:Producer>
    </rdf:Description>
    <rdf:Description xmlns:xmp=""http://ns.adobe.com/xap/1.0/"" rdf:about="""">
      <xmp:CreatorTool>Sequoia by Velbetor Informatique</xmp:CreatorTool>
      <xmp:CreateDate>{CREATE_DATE}</xmp:CreateDate>
      <xmp:ModifyDate>{MODIFIED_DATE}</xmp:ModifyDate>
    </rdf:Description>
    <rdf:Description xmlns:pdfaExtension=""http://www.aiim.org/pdfa/ns/extension/"" xmlns:pdfaSchema=""http://www.aiim.org/pdfa/ns/schema#"" xmlns:pdfaProperty=""http://www.aiim.org/pdfa/ns/property#"" rdf:about="""">
      <pdfaExtension:schemas>
        <rdf:Bag>
          <rdf:li rdf:parseType=""Resource"">
            <pdfaSchema:schema>Factur-X PDFA Extension Schema</pdfaSchema:schema>
            <pdfaSchema:namespaceURI>urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#</pdfaSchema:namespaceURI>
            <pdfaSchema:prefix>fx</pdfaSchema:prefix>
            <pdfaSchema:property>
              <rdf:Seq>
                <rdf:li rdf:parseType=""Resource"">
                  <pdfaProperty:name>DocumentFileName</pdfaProperty:name>
                  <pdfaProperty:valueType>Text</pdfaProperty:valueType>
                  <pdfaProperty:category>external</pdfaProperty:category>
                  <pdfaProperty:description>factur-x.xml</pdfaProperty:description>
                </rdf:li>
                <rdf:li rdf:parseType=""Resource"">
                  <pdfaProperty:name>DocumentType</pdfaProperty:name>
                  <pdfaProperty:valueType>Text</pdfaProperty:valueType>
                  <pdfaProperty:category>external</pdfaProperty:category>
                  <pdfaProperty:description>INVOICE</pdfaProperty:description>
                </rdf:li>
                <rdf:li rdf:parseType=""Resource"">
                  <pdfaProperty:name>Version</pdfaProperty:name>
                  <pdfaProperty:valueType>Text</pdfaProperty:valueType>
                  <pdfaProperty:category>external</pdfaProperty:category>
                  <pdfaProperty:description>The actual version of the Factur-X XML schema</pdfaProperty:description>
                </rdf:li>
                <rdf:li rdf:parseType=""Resource"">
                  <pdfaProperty:name>ConformanceLevel</pdfaProperty:name>
                  <pdfaProperty:valueType>Text</pdfaProperty:valueType>
                  <pdfaProperty:category>external</pdfaProperty:category>
                  <pdfaProperty:description>The conformance level of the embedded Factur-X data</pdfaProperty:description>
                </rdf:li>
              </rdf:Seq>
            </pdfaSchema:property>
          </rdf:li>
        </rdf:Bag>
      </pdfaExtension:schemas>
    </rdf:Description>
    <rdf:Description xmlns:fx=""urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#"" rdf:about="""">
      <fx:DocumentType>INVOICE</fx:DocumentType>
      <fx:DocumentFileName>factur-x.xml</fx:DocumentFileName>
      <fx:Version>1.0</fx:Version>
      <fx:ConformanceLevel>EXTENDED</fx:ConformanceLevel>
    </rdf:Description>
  </rdf:RDF>
</x:xmpmeta>
<?xpacket end=""w""?>";

                // Les textes sont échappés pour rester du XML valide (&, <, >)
                xmpMetadata = xmpMetadata.Replace("{TITLE}", System.Security.SecurityElement.Escape(title));
                xmpMetadata = xmpMetadata.Replace("{SUBJECT}", System.Security.SecurityElement.Escape(subject));
                xmpMetadata = xmpMetadata.Replace("{AUTHOR}", System.Security.SecurityElement.Escape(author));
                xmpMetadata = xmpMetadata.Replace("{CREATOR}", System.Security.SecurityElement.Escape(creator));
                // Both dates are the local time with its UTC offset. The invariant culture keeps
                // the separators in HH:mm:ss as plain colons whatever the current culture.
                xmpMetadata = xmpMetadata.Replace("{CREATE_DATE}", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture));
                xmpMetadata = xmpMetadata.Replace("{MODIFIED_DATE}", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture));
                byte[] xmpBytes = System.Text.Encoding.UTF8.GetBytes(xmpMetadata);

                XMPMeta xmpMeta = XMPMetaFactory.ParseFromBuffer(xmpBytes);
                pdf.SetXmpMetadata(xmpMeta);
            }

            return pdf;
        }

        /// <summary>
        /// Création d'un PDF à partir d'un un ou plusieurs fichier(s) PDF existant(s)
        /// </summary>
        /// <param name="filename">nom du fichier</param>
        /// <param name="pdfa">true si pdfa</param>
        /// <param name="title">titre</param>
        /// <param name="author">auteur</param>
        /// <param name="subject">sujet</param>
        /// <param name="keywords">mots clés</param>
        /// <param name="creator">createur</param>
        /// <param name="mergeDocuments">fichiers PDF à ajouter au PDF</param>
        /// <param name="attachFiles">fichiers à joindre</param>
        /// <param name="insertAt">position d'insertion 
        /// 0 = avant, -1 = après, n = page avant laquelle il faut insérer</param>
        /// <returns></returns>
        public static bool MergePDFsAndAttachFiles(string filename, bool pdfa, string title, string author, string subject,
            string keywords, string creator, string? [] mergeDocuments, string? [] attachFiles, int insertAt)
        {
            PdfDocument? dest = null;
            try
            {
                // The result is built in tmpfile rather than in filename because filename is read
                // as a page source throughout. It replaces filename only after dest is closed at
                // the end.
                dest = GetNewPDF(tmpfile, pdfa, title, author, subject, keywords, creator);
                var merge = new PdfMerger(dest);

                // Page order depends on insertAt. With -1 the existing file comes first and the
                // documents after it. With 0 the documents come first and the whole existing file
                // after them. With n above 0, a 5-page file and n = 2 give pages 1 to 2, then the
                // documents, then pages 3 to 5.
                if (mergeDocuments is not null)
                {
                    PdfDocument pdfbefore = null;
                    PdfDocument pdfafter;
                    var isempty = false;
                    if (insertAt == -1) //   'apres
                        MergePDFFiles(dest, new string? [] { filename });
                    else
                    {
                        if (insertAt == 0) //   'avant
                        {
                            foreach (var mergeDoc in mergeDocuments)
                                MergeOneFile(mergeDoc, merge);
                            mergeDocuments = null;
                        }
                        else
                        {
                            // The leading part is made by reading filename and writing to
                            // tmpfilebefore, then dropping pages from the end until insertAt
                            // remain. A file with no more than insertAt pages is kept whole.
                            File.Copy(filename, tmpfilebefore, true);
                            pdfbefore = new PdfDocument(new PdfReader(filename), new PdfWriter(tmpfilebefore));
                            while (pdfbefore.GetNumberOfPages() > insertAt)
                                pdfbefore.RemovePage(pdfbefore.GetNumberOfPages());
                            pdfbefore.Close();

                            MergeOneFile(tmpfilebefore, merge);
                        }

                        File.Copy(filename, tmpfileafter, true);
                        pdfafter = new PdfDocument(new PdfReader(filename), new PdfWriter(tmpfileafter));
                        // Removing page 1 insertAt times keeps only the trailing part. The
                        // page-count check stops the loop once the copy is empty.
                        for (var n = 1; n <= insertAt && pdfafter.GetNumberOfPages() > 0; n++) pdfafter.RemovePage(1);
                        // When n is at least the page count nothing remains after the insertion
                        // point, and the empty file is neither written nor merged back.
                        isempty = pdfafter.GetNumberOfPages() == 0;
                        if (!isempty) pdfafter.Close();
                    }
                    // This shared step places the documents after the existing file for -1 and
                    // between the two parts for n above 0. For 0 the list was cleared above, so
                    // they are not added twice.
                    if (mergeDocuments is not null)
                        MergePDFFiles(dest, mergeDocuments);
                    if (insertAt != -1 && !isempty) MergeOneFile(tmpfileafter, merge);
                }
                else
                    MergePDFFiles(dest, new string? [] { filename });

                // A missing or unreadable attachment throws from File.ReadAllBytes, which sends
                // control to the catch. The method then returns false before filename is replaced.
                if (attachFiles is not null)
                    AttachFilesToPDF(dest, attachFiles);

                dest.Close();
                File.Copy(tmpfile, filename, true);

                return true;
            }
            catch (Exception e)
            {
                // Any failure is logged and reported as false; the destination is then left as it
                // was, although the temporary files may stay behind. dest is closed so that the
                // temporary file is no longer held open for the next call.
                General.LogError(e, "Complete PDF");
                try { dest?.Close(); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Ajoute plusieurs documents PDF au  PDF actuel
        /// </summary>
        /// <param name="filename">PDF actuel</param>
        /// <param name="documents">documents PDF à intégrer</param>
        public static void MergePDFFiles(string filename, string? [] documents)
        {
            // Unlike MergePDFsAndAttachFiles, the rebuilt file gets the default metadata and no
            // PDF/A packet, whatever filename held before.
            var pdf = GetNewPDF(tmpfile);
            var merge = new PdfMerger(pdf);

            // filename is read first, so its pages stay at the front and the documents follow. A
            // read error is logged by MergeOneFile instead of being thrown.
            MergeOneFile(filename, merge);
            MergePDFFiles(pdf, documents);

            pdf.Close();
            File.Copy(tmpfile, filename, true);
        }
        /// <summary>
        /// Appends each document in list order, and a null list does nothing. Any exception is
        /// swallowed, so the caller goes on with whatever pages were already added.
        /// </summary>
        private static void MergePDFFiles(PdfDocument pdf, string? [] documents)
        {
            if (documents is not null)
            {
                try
                {
                    PdfMerger merge = new PdfMerger(pdf);
                    foreach (string? document in documents)
                        MergeOneFile(document, merge);
                }
                catch { }
            }
        }

        /// <summary>
        /// Ajoute un document PDF au  PDF actuel
        /// </summary>
        /// <param name="filename">fichier PDF à intégrer</param>
        /// <param name="merge">objet PdfMerger du PDF actuel</param>
        private static void MergeOneFile(string? filename, PdfMerger merge)
        {
            // File.Exists returns false for a null, empty or missing path, so such entries are
            // skipped without a log entry.
            if (File.Exists(filename))
            {
                try
                {
                    PdfDocument mPDF = new PdfDocument(new PdfReader(filename));

                    if (mPDF.GetNumberOfPages() > 0) merge.Merge(mPDF, 1, mPDF.GetNumberOfPages());
                    mPDF.Close();
                }
                catch (Exception ex)
                {
                    General.LogError(ex, "MergeOneFile");
                }
            }
        }

        /// <summary>
        /// Ajoute des fichiers joints au PDF actuel
        /// </summary>
        /// <param name="pdf">PDF actuel</param>
        /// <param name="attachFiles">fichiers à joindre</param>
        private static void AttachFilesToPDF(PdfDocument pdf, string? [] attachFiles)
        {
            if (attachFiles is not null)
            {
                string filename;
                foreach (var attachFile in attachFiles)
                {
                    // The bare file name serves as the embedded name, the description and the key
                    // in the document's file list. Two attachments with the same name therefore
                    // share that key.
                    filename = Path.GetFileName(attachFile);
                    //création du fichier embarqué
                    var fdict = new PdfDictionary();
                    fdict.Put(PdfName.ModDate, new PdfDate().GetPdfObject());
                    // Every attachment is typed text/xml with the Data relationship and stamped
                    // with the current time as its modification date, whatever its actual content.
                    var fs = PdfFileSpec.CreateEmbeddedFileSpec(pdf, File.ReadAllBytes(attachFile), filename, filename, new PdfName("text/xml"), fdict, PdfName.Data);
                    pdf.AddFileAttachment(filename, fs);
                     
                    PdfArray fileArray = new PdfArray();
                    fileArray.Add(fs.GetPdfObject().GetIndirectReference());
                    var xx = fileArray;
                    // The catalog's AF entry is put anew on each pass with a one-element array.
                    // After the loop it refers to the last attachment only.
                    pdf.GetCatalog().Put(new PdfName("AF"), xx);
                }
            }
        }

    #endregion Créer un fichiers PDF
        /// <summary>
        /// Only images drawn on the page are written, not a rendering of the page. Each image event
        /// saves to outputPath, so with several images the file ends up holding the last one. A
        /// page with no images writes no file.
        /// </summary>
        public static void ConvertPdfPageToImage(string pdfPath, int pageNumber, string outputPath)
        {
            using (var reader = new PdfReader(pdfPath))
            using (var pdfDoc = new PdfDocument(reader))
            {
                if (pageNumber < 1 || pageNumber > pdfDoc.GetNumberOfPages())
                {
                    throw new ArgumentOutOfRangeException(nameof(pageNumber), "Le numéro de page est hors limites.");
                }

                var page = pdfDoc.GetPage(pageNumber);

                // Utilisez PdfCanvasProcessor pour traiter le contenu de la page
                var processor = new PdfCanvasProcessor(new ImageRenderListener(outputPath));
                // ProcessPageContent parses the page's content stream and calls the listener for
                // each image drawn. The using blocks then close the document and the reader.
                processor.ProcessPageContent(page);
            }
        }

        private class ImageRenderListener : IEventListener
        {
            private readonly string _outputPath;

            public ImageRenderListener(string outputPath)
            {
                _outputPath = outputPath;
            }

            public void EventOccurred(IEventData data, EventType type)
            {
               
                if (type == EventType.RENDER_IMAGE)
                {
                    ImageRenderInfo renderInfo = (ImageRenderInfo)data;
                    // FromStream must be able to decode these bytes. If it cannot, the exception
                    // is not caught here and it ends the page's processing.
                    var imageBytes = renderInfo.GetImage().GetImageBytes();

                    using (var ms = new MemoryStream(imageBytes))
                    {
                        // The save stays inside the using block because a System.Drawing image
                        // keeps reading from its source stream while it is in use.
                        var image = DrawingImage.FromStream(ms);
                        image.Save(_outputPath, ImageFormat.Png);
                    }
                }
            }

            public ICollection<EventType> GetSupportedEvents()
            {
                return new List<EventType>
                {
                    EventType.RENDER_IMAGE
                };
            }
        }
    }
}
