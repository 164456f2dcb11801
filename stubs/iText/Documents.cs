// Stands in for iText 7's document types (iText.Kernel.Pdf, iText.Kernel.Pdf.Filespec,
// iText.Kernel.Utils, iText.Pdfa), written from this project's calls (src/PolyReport), on
// PDFsharp 6.2.4 (MIT): new files, stamping an existing file, page removal, merging, document
// info, catalog entries, XMP metadata, PDF/A-3 output intent and embedded files.
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using iText.Kernel.Geom;
using iText.Kernel.XMP;
using Sharp = PdfSharp.Pdf;

namespace iText.Kernel.Pdf
{
    public class PdfWriter
    {
        internal readonly string Path;
        public PdfWriter(string filename) => Path = filename;
    }

    public class PdfReader
    {
        internal readonly byte[] Bytes;
        /// <summary>The file is read at once, so the same path may be written afterwards.</summary>
        public PdfReader(string filename) => Bytes = File.ReadAllBytes(filename);
    }

    public class PdfDocument
    {
        internal Sharp.PdfDocument Sharp;
        private readonly List<PdfPage> _pages = [];
        private readonly string? _outPath;
        private bool _importMode, _closed;
        private PageSize _defaultSize = PageSize.A4;
        private readonly PdfCatalog _catalog;
        private readonly PdfDocumentInfo _info = new();
        private XMPMeta? _xmp;
        private readonly List<(string name, Sharp.PdfDictionary spec)> _attachments = [];
        internal PdfOutputIntent? OutputIntent;
        internal PdfAConformance? Conformance;

        public PdfDocument(PdfWriter writer)
        {
            Sharp = new Sharp.PdfDocument();
            _outPath = writer.Path;
            _catalog = new PdfCatalog(this);
        }

        public PdfDocument(PdfReader reader)
        {
            Sharp = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(reader.Bytes), PdfDocumentOpenMode.Import);
            _importMode = true;
            foreach (var p in Sharp.Pages) _pages.Add(new PdfPage(this, p));
            _catalog = new PdfCatalog(this);
        }

        /// <summary>Stamping: the read file, changed, is written to the writer's path on Close.</summary>
        public PdfDocument(PdfReader reader, PdfWriter writer)
        {
            Sharp = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(reader.Bytes), PdfDocumentOpenMode.Modify);
            _outPath = writer.Path;
            foreach (var p in Sharp.Pages) _pages.Add(new PdfPage(this, p));
            _catalog = new PdfCatalog(this);
        }

        public void SetDefaultPageSize(PageSize pageSize) => _defaultSize = pageSize;

        public PdfPage AddNewPage()
        {
            var p = Sharp.AddPage();
            p.Width = XUnit.FromPoint(_defaultSize.GetWidth());
            p.Height = XUnit.FromPoint(_defaultSize.GetHeight());
            var page = new PdfPage(this, p);
            _pages.Add(page);
            return page;
        }

        public int GetNumberOfPages() => _pages.Count;
        public PdfPage GetPage(int pageNum) => _pages[pageNum - 1];
        public PdfPage GetFirstPage() => GetPage(1);

        public void RemovePage(int pageNum)
        {
            var page = _pages[pageNum - 1];
            page.EndGraphics();
            Sharp.Pages.Remove(page.Sharp);
            _pages.RemoveAt(pageNum - 1);
        }

        /// <summary>Structure tagging is not produced by this stand-in; the call is accepted.</summary>
        public PdfDocument SetTagged() => this;
        public PdfCatalog GetCatalog() => _catalog;
        public PdfDocumentInfo GetDocumentInfo() => _info;
        /// <summary>
        /// The packet is only held here and is written on Close only when the saved file has a
        /// /Metadata entry to replace (see Close), so otherwise it is dropped, whereas iText writes
        /// metadata given to SetXmpMetadata into the catalog in any case.
        /// </summary>
        public void SetXmpMetadata(XMPMeta xmpMeta) => _xmp = xmpMeta;

        public void AddFileAttachment(string key, iText.Kernel.Pdf.Filespec.PdfFileSpec fs) =>
            _attachments.Add((key, fs.Dict));

        /// <summary>A document that can give pages to another (PDFsharp imports only from import mode).</summary>
        internal Sharp.PdfDocument ImportSource()
        {
            if (_importMode) return Sharp;
            foreach (var p in _pages) p.EndGraphics();
            var ms = new MemoryStream();
            Sharp.Save(ms, false);
            ms.Position = 0;
            return PdfSharp.Pdf.IO.PdfReader.Open(ms, PdfDocumentOpenMode.Import);
        }

        internal void AddImportedPage(Sharp.PdfPage page) => _pages.Add(new PdfPage(this, Sharp.AddPage(page)));

        public void Close()
        {
            if (_closed) return;
            _closed = true;
            foreach (var p in _pages) p.EndGraphics();
            if (_outPath == null) return;
            _info.ApplyTo(Sharp);
            WriteAttachments();
            if (Conformance != null)
            {
                Sharp.Version = Math.Max(Sharp.Version, 17);
                _xmp ??= XMPMetaFactory.Create();
                _xmp.SetPdfAIdentity(Conformance.Part, Conformance.Level, _info);
                if (OutputIntent != null) Sharp.Internals.Catalog.Elements["/OutputIntents"] = OutputIntent.Build(Sharp);
            }
            var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(_outPath));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var ms = new MemoryStream();
            Sharp.Save(ms, false);
            var bytes = ms.ToArray();
            // PDFsharp writes an XMP packet of its own on save; ours replaces it by an
            // incremental update that redefines that metadata object.
            var metaRef = Sharp.Internals.Catalog.Elements.GetReference("/Metadata");
            if (_xmp != null && metaRef != null)
            {
                if (Conformance != null) _xmp.SyncWithInfo(Sharp.Info);
                bytes = ReplaceObject(bytes, metaRef.ObjectNumber, "<</Type/Metadata/Subtype/XML", _xmp.Serialize());
            }
            File.WriteAllBytes(_outPath, bytes);
        }

        /// <summary>Appends an incremental update that redefines object num as a stream.</summary>
        private static byte[] ReplaceObject(byte[] pdf, int num, string dictStart, byte[] stream)
        {
            var latin = System.Text.Encoding.Latin1;
            var text = latin.GetString(pdf);
            int sx = text.LastIndexOf("startxref", StringComparison.Ordinal);
            int tr = text.LastIndexOf("trailer", sx, StringComparison.Ordinal);
            if (sx < 0 || tr < 0) return pdf;
            var prev = text[(sx + 9)..].Trim().Split('\n', '\r')[0].Trim();
            var dict = text.Substring(tr + 7, sx - tr - 7);
            dict = dict[dict.IndexOf("<<", StringComparison.Ordinal)..(dict.LastIndexOf(">>", StringComparison.Ordinal))];
            dict = System.Text.RegularExpressions.Regex.Replace(dict, @"/Prev\s+\d+", "");
            var outp = new MemoryStream();
            outp.Write(pdf);
            void W(string s) => outp.Write(latin.GetBytes(s));
            W("\n");
            long objAt = outp.Position;
            W($"{num} 0 obj\n{dictStart}/Length {stream.Length}>>\nstream\n");
            outp.Write(stream);
            W("\nendstream\nendobj\n");
            long xrefAt = outp.Position;
            W($"xref\n{num} 1\n{objAt:D10} 00000 n \ntrailer\n{dict}/Prev {prev}>>\nstartxref\n{xrefAt}\n%%EOF\n");
            return outp.ToArray();
        }

        private void WriteAttachments()
        {
            if (_attachments.Count == 0) return;
            var cat = Sharp.Internals.Catalog;
            var names = cat.Elements.GetDictionary("/Names");
            if (names == null) { names = new Sharp.PdfDictionary(Sharp); cat.Elements["/Names"] = names; }
            var ef = names.Elements.GetDictionary("/EmbeddedFiles");
            if (ef == null) { ef = new Sharp.PdfDictionary(Sharp); names.Elements["/EmbeddedFiles"] = ef; }
            var arr = ef.Elements.GetArray("/Names");
            var all = new List<(string, Sharp.PdfItem)>();
            if (arr != null)
                for (int i = 0; i + 1 < arr.Elements.Count; i += 2)
                    all.Add((arr.Elements.GetString(i), arr.Elements[i + 1]));
            foreach (var (n, d) in _attachments) { all.RemoveAll(a => a.Item1 == n); all.Add((n, d.Reference!)); }
            var na = new Sharp.PdfArray(Sharp);
            foreach (var (n, d) in all.OrderBy(a => a.Item1, StringComparer.Ordinal))
            {
                na.Elements.Add(iText.Stub.Sharps.Str(n));
                na.Elements.Add(d);
            }
            ef.Elements["/Names"] = na;
        }
    }

    public class PdfPage
    {
        internal readonly Sharp.PdfPage Sharp;
        internal readonly PdfDocument Document;
        private XGraphics? _gfx;
        internal readonly iText.Stub.CanvasState State = new();

        internal PdfPage(PdfDocument doc, Sharp.PdfPage page) { Document = doc; Sharp = page; }

        public Rectangle GetPageSize()
        {
            var mb = Sharp.MediaBox;
            return new Rectangle((float)mb.X1, (float)mb.Y1, (float)mb.Width, (float)mb.Height);
        }

        public Rectangle GetPageSizeWithRotation()
        {
            var r = GetPageSize();
            return (Sharp.Rotate % 180 + 180) % 180 == 90 ? new Rectangle(r.GetY(), r.GetX(), r.GetHeight(), r.GetWidth()) : r;
        }

        public PdfPage AddAnnotation(iText.Kernel.Pdf.Annot.PdfAnnotation annotation)
        {
            annotation.AddTo(this);
            return this;
        }

        /// <summary>
        /// PDFsharp's graphics for this page, turned to iText's space: origin bottom-left, y up.
        /// One is kept per page so paragraphs and canvas paths keep their drawing order.
        /// </summary>
        internal XGraphics Gfx
        {
            get
            {
                if (_gfx == null)
                {
                    _gfx = XGraphics.FromPdfPage(Sharp, XGraphicsPdfPageOptions.Append);
                    var mb = Sharp.MediaBox;
                    _gfx.TranslateTransform(-mb.X1, mb.Height + mb.Y1);
                    _gfx.ScaleTransform(1, -1);
                }
                return _gfx;
            }
        }

        internal void EndGraphics()
        {
            _gfx?.Dispose();
            _gfx = null;
        }
    }

    public class PdfCatalog
    {
        private readonly PdfDocument _doc;
        internal PdfCatalog(PdfDocument doc) => _doc = doc;
        private Sharp.PdfDictionary Dict => _doc.Sharp.Internals.Catalog;

        public PdfCatalog Put(PdfName key, PdfObject value)
        {
            Dict.Elements[key.Escaped()] = value.ToSharp(_doc.Sharp);
            return this;
        }
        public PdfCatalog SetLang(PdfString lang) => Put(new PdfName("Lang"), lang);
        public PdfCatalog SetViewerPreferences(PdfViewerPreferences preferences) =>
            Put(new PdfName("ViewerPreferences"), preferences.Dict);
    }

    public class PdfViewerPreferences
    {
        internal readonly PdfDictionary Dict = new();
        public PdfViewerPreferences SetDisplayDocTitle(bool displayDocTitle)
        {
            Dict.Put(new PdfName("DisplayDocTitle"), new PdfBoolean(displayDocTitle));
            return this;
        }
    }

    public class PdfDocumentInfo
    {
        internal string? Title, Author, Subject, Keywords, Creator, Producer;
        public PdfDocumentInfo SetTitle(string title) { Title = title; return this; }
        public PdfDocumentInfo SetAuthor(string author) { Author = author; return this; }
        public PdfDocumentInfo SetSubject(string subject) { Subject = subject; return this; }
        public PdfDocumentInfo SetKeywords(string keywords) { Keywords = keywords; return this; }
        public PdfDocumentInfo SetCreator(string creator) { Creator = creator; return this; }
        public PdfDocumentInfo SetProducer(string producer) { Producer = producer; return this; }

        internal void ApplyTo(Sharp.PdfDocument doc)
        {
            if (Title != null) doc.Info.Title = Title;
            if (Author != null) doc.Info.Author = Author;
            if (Subject != null) doc.Info.Subject = Subject;
            if (Keywords != null) doc.Info.Keywords = Keywords;
            if (Creator != null) doc.Info.Creator = Creator;
            if (Producer != null) doc.Info.Elements["/Producer"] = iText.Stub.Sharps.Str(Producer);
        }
    }

    public class PdfAConformance
    {
        public static readonly PdfAConformance PDF_A_3B = new("3", "B");
        internal readonly string Part, Level;
        private PdfAConformance(string part, string level) { Part = part; Level = level; }
    }

    /// <summary>An output intent with its ICC profile (the caller hands in the profile bytes).</summary>
    public class PdfOutputIntent
    {
        private readonly string _identifier, _condition, _registry, _info;
        private readonly byte[] _icc;

        public PdfOutputIntent(string outputConditionIdentifier, string outputCondition, string registryName, string info, Stream iccStream)
        {
            _identifier = outputConditionIdentifier; _condition = outputCondition; _registry = registryName; _info = info;
            using var ms = new MemoryStream();
            iccStream.CopyTo(ms);
            _icc = ms.ToArray();
            if (_icc.Length < 128) throw new ArgumentException("Not an ICC profile");
        }

        internal Sharp.PdfArray Build(Sharp.PdfDocument doc)
        {
            var space = System.Text.Encoding.ASCII.GetString(_icc, 16, 4);
            var profile = new Sharp.PdfDictionary(doc);
            profile.Elements["/N"] = new Sharp.PdfInteger(space == "CMYK" ? 4 : space == "GRAY" ? 1 : 3);
            profile.CreateStream(_icc);
            doc.Internals.AddObject(profile);
            var oi = new Sharp.PdfDictionary(doc);
            oi.Elements["/Type"] = new Sharp.PdfName("/OutputIntent");
            oi.Elements["/S"] = new Sharp.PdfName("/GTS_PDFA1");
            oi.Elements["/OutputConditionIdentifier"] = iText.Stub.Sharps.Str(_identifier);
            oi.Elements["/OutputCondition"] = iText.Stub.Sharps.Str(_condition);
            oi.Elements["/RegistryName"] = iText.Stub.Sharps.Str(_registry);
            oi.Elements["/Info"] = iText.Stub.Sharps.Str(_info);
            oi.Elements["/DestOutputProfile"] = profile.Reference;
            var a = new Sharp.PdfArray(doc);
            a.Elements.Add(oi);
            return a;
        }
    }
}

namespace iText.Pdfa
{
    using iText.Kernel.Pdf;

    /// <summary>A document written with PDF/A identification (XMP pdfaid) and an output intent.</summary>
    public class PdfADocument : PdfDocument
    {
        /// <summary>
        /// No conformance checking is done: the content is written as given, and Close only adds
        /// the XMP pdfaid identity and the output intent, whereas iText's PdfADocument checks the
        /// content against the chosen conformance and throws on violations such as unembedded
        /// fonts.
        /// </summary>
        public PdfADocument(PdfWriter writer, PdfAConformance conformance, PdfOutputIntent outputIntent) : base(writer)
        {
            Conformance = conformance;
            OutputIntent = outputIntent;
        }
    }
}

namespace iText.Kernel.Pdf.Filespec
{
    using iText.Kernel.Pdf;

    public class PdfFileSpec
    {
        internal readonly Sharp.PdfDictionary Dict;
        private PdfFileSpec(Sharp.PdfDictionary dict) => Dict = dict;

        public PdfObject GetPdfObject() => new PdfDictionary(Dict);

        public static PdfFileSpec CreateEmbeddedFileSpec(PdfDocument doc, byte[] fileStore, string? description,
            string fileDisplay, PdfName? mimeType, PdfDictionary? fileParameter, PdfName? afRelationship)
        {
            var d = doc.Sharp;
            var ef = new Sharp.PdfDictionary(d);
            ef.Elements["/Type"] = new Sharp.PdfName("/EmbeddedFile");
            if (mimeType != null) ef.Elements["/Subtype"] = mimeType.ToSharp(d);
            var pars = new Sharp.PdfDictionary(d);
            fileParameter?.CopyTo(pars);
            pars.Elements["/Size"] = new Sharp.PdfInteger(fileStore.Length);
            ef.Elements["/Params"] = pars;
            ef.CreateStream(fileStore);
            d.Internals.AddObject(ef);

            var fs = new Sharp.PdfDictionary(d);
            fs.Elements["/Type"] = new Sharp.PdfName("/Filespec");
            fs.Elements["/F"] = iText.Stub.Sharps.Str(fileDisplay);
            fs.Elements["/UF"] = new Sharp.PdfString(fileDisplay, Sharp.PdfStringEncoding.Unicode);
            if (description != null) fs.Elements["/Desc"] = iText.Stub.Sharps.Str(description);
            var efd = new Sharp.PdfDictionary(d);
            efd.Elements["/F"] = ef.Reference;
            efd.Elements["/UF"] = ef.Reference;
            fs.Elements["/EF"] = efd;
            if (afRelationship != null) fs.Elements["/AFRelationship"] = afRelationship.ToSharp(d);
            d.Internals.AddObject(fs);
            return new PdfFileSpec(fs);
        }
    }
}

namespace iText.Kernel.Utils
{
    using iText.Kernel.Pdf;

    /// <summary>
    /// Only the pages are copied, through PDFsharp's page import, whereas iText's PdfMerger built
    /// with this one-argument constructor also merges the source's outlines and structure tags by
    /// default.
    /// </summary>
    public class PdfMerger
    {
        private readonly PdfDocument _dest;
        public PdfMerger(PdfDocument pdfDocument) => _dest = pdfDocument;

        /// <summary>Appends pages fromPage..toPage (1-based, inclusive) of from to the destination.</summary>
        public PdfMerger Merge(PdfDocument from, int fromPage, int toPage)
        {
            var src = from.ImportSource();
            for (int i = fromPage; i <= toPage; i++) _dest.AddImportedPage(src.Pages[i - 1]);
            return this;
        }
    }
}
