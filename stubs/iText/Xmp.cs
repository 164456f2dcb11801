// Stands in for iText 7's XMP types (iText.Kernel.XMP, iText.Kernel.XMP.Options), written from
// this project's calls (src/PolyReport/PDF.cs), on PDFsharp 6.2.4 (MIT): properties are kept
// and serialised to an RDF/XML packet that the document writes as its /Metadata stream.
using System.Globalization;
using System.Security;
using System.Text;

namespace iText.Kernel.XMP.Options
{
    public class PropertyOptions
    {
        public const int ARRAY_ORDERED = 0x400;
        internal readonly int Options;
        public PropertyOptions(int options) => Options = options;
    }
}

namespace iText.Kernel.XMP
{
    using iText.Kernel.XMP.Options;

    public class XMPSchemaRegistry
    {
        /// <summary>
        /// Only these five namespaces are known from the start; iText's XMP registry also registers
        /// many other standard ones (exif, tiff and photoshop among them), so for those
        /// RegisterNamespace returns the suggested prefix here, not the standard one.
        /// </summary>
        internal static readonly Dictionary<string, string> Prefixes = new()
        {
            ["http://purl.org/dc/elements/1.1/"] = "dc",
            ["http://ns.adobe.com/pdf/1.3/"] = "pdf",
            ["http://ns.adobe.com/xap/1.0/"] = "xmp",
            ["http://ns.adobe.com/xap/1.0/mm/"] = "xmpMM",
            ["http://www.aiim.org/pdfa/ns/id/"] = "pdfaid",
        };
        internal static readonly HashSet<string> Predefined = [.. Prefixes.Keys];

        public string RegisterNamespace(string namespaceUri, string suggestedPrefix)
        {
            lock (Prefixes)
            {
                if (Prefixes.TryGetValue(namespaceUri, out var p)) return p + ":";
                var prefix = suggestedPrefix.TrimEnd(':');
                // A prefix already held by another namespace is given out again here, so two
                // namespaces can end up sharing it; iText's registry instead builds a unique
                // prefix from the suggested one and returns that.
                Prefixes[namespaceUri] = prefix;
                return prefix + ":";
            }
        }

        internal static string PrefixOf(string ns)
        {
            lock (Prefixes)
            {
                if (!Prefixes.TryGetValue(ns, out var p)) { p = "ns" + Prefixes.Count; Prefixes[ns] = p; }
                return p;
            }
        }
    }

    public static class XMPMetaFactory
    {
        private static readonly XMPSchemaRegistry Registry = new();
        public static XMPMeta Create() => new();
        public static XMPSchemaRegistry GetSchemaRegistry() => Registry;
    }

    public class XMPDateTime
    {
        private readonly DateTimeOffset _value;
        internal XMPDateTime(DateTimeOffset value) => _value = value;
        public string GetIso8601String() => _value.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture);
    }

    public static class XMPDateTimeFactory
    {
        public static XMPDateTime GetCurrentDateTime() => new(DateTimeOffset.Now);
    }

    /// <summary>XMP properties: simple values, language alternatives and arrays.</summary>
    public class XMPMeta
    {
        private abstract record Value;
        private sealed record Simple(string Text) : Value;
        private sealed record LangAlt(List<(string lang, string text)> Items) : Value;
        private sealed record ArrayValue(string Kind, List<string> Items) : Value;

        private readonly List<(string ns, string name, Value value)> _props = [];

        // "fx:DocumentType" names a property by prefix; the namespace is given apart.
        private static string Local(string name) => name.Contains(':') ? name[(name.IndexOf(':') + 1)..] : name;

        private int IndexOf(string ns, string name) => _props.FindIndex(p => p.ns == ns && p.name == Local(name));

        private void Set(string ns, string name, Value v)
        {
            var i = IndexOf(ns, name);
            if (i >= 0) _props[i] = (ns, Local(name), v); else _props.Add((ns, Local(name), v));
        }

        public void SetProperty(string schemaNS, string propName, object propValue) =>
            Set(schemaNS, propName, new Simple(Convert.ToString(propValue, CultureInfo.InvariantCulture) ?? ""));

        public void SetLocalizedText(string schemaNS, string altTextName, string genericLang, string specificLang, string itemValue)
        {
            var i = IndexOf(schemaNS, altTextName);
            var items = i >= 0 && _props[i].value is LangAlt la ? la.Items : [];
            items.RemoveAll(x => x.lang == "x-default" || x.lang == specificLang);
            items.Insert(0, ("x-default", itemValue ?? ""));
            if (!string.IsNullOrEmpty(specificLang) && specificLang != "x-default") items.Add((specificLang, itemValue ?? ""));
            Set(schemaNS, altTextName, new LangAlt(items));
        }

        public void AppendArrayItem(string schemaNS, string arrayName, PropertyOptions arrayOptions, string itemValue, PropertyOptions? itemOptions)
        {
            var i = IndexOf(schemaNS, arrayName);
            // A property of that name that is not an array is replaced by a new array here;
            // iText's XMPMeta throws an XMPException instead.
            if (i >= 0 && _props[i].value is ArrayValue a) { a.Items.Add(itemValue ?? ""); return; }
            // Options without the ordered flag give a Bag here, even for alternate arrays or for
            // options naming no array form; iText creates an Alt for alternate arrays and throws
            // an XMPException when no array form is given.
            var kind = (arrayOptions.Options & PropertyOptions.ARRAY_ORDERED) != 0 ? "Seq" : "Bag";
            Set(schemaNS, arrayName, new ArrayValue(kind, [itemValue ?? ""]));
        }

        private bool Has(string ns, string name) => IndexOf(ns, name) >= 0;

        /// <summary>PDF/A identification, and document info the XMP lacks (PDF/A wants them to agree).</summary>
        internal void SetPdfAIdentity(string part, string level, iText.Kernel.Pdf.PdfDocumentInfo info)
        {
            const string id = "http://www.aiim.org/pdfa/ns/id/", dc = "http://purl.org/dc/elements/1.1/",
                pdf = "http://ns.adobe.com/pdf/1.3/", xmp = "http://ns.adobe.com/xap/1.0/";
            if (!Has(id, "part")) SetProperty(id, "part", part);
            if (!Has(id, "conformance")) SetProperty(id, "conformance", level);
            if (!Has(dc, "title") && !string.IsNullOrEmpty(info.Title)) SetLocalizedText(dc, "title", "x-default", "x-default", info.Title);
            if (!Has(dc, "creator") && !string.IsNullOrEmpty(info.Author))
                AppendArrayItem(dc, "creator", new PropertyOptions(PropertyOptions.ARRAY_ORDERED), info.Author, null);
            if (!Has(dc, "description") && !string.IsNullOrEmpty(info.Subject)) SetLocalizedText(dc, "description", "x-default", "x-default", info.Subject);
            if (!Has(pdf, "Keywords") && !string.IsNullOrEmpty(info.Keywords)) SetProperty(pdf, "Keywords", info.Keywords);
            if (!Has(xmp, "CreatorTool") && !string.IsNullOrEmpty(info.Creator)) SetProperty(xmp, "CreatorTool", info.Creator);
        }

        /// <summary>PDF/A wants XMP and the Info dictionary to agree: take the producer and
        /// dates that PDFsharp wrote into Info.</summary>
        internal void SyncWithInfo(PdfSharp.Pdf.PdfDocumentInformation info)
        {
            static string Iso(DateTime d) => new DateTimeOffset(d.Kind == DateTimeKind.Utc ? d.ToLocalTime() : DateTime.SpecifyKind(d, DateTimeKind.Local))
                .ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(info.Producer)) SetProperty("http://ns.adobe.com/pdf/1.3/", "Producer", info.Producer);
            if (info.CreationDate != DateTime.MinValue) SetProperty("http://ns.adobe.com/xap/1.0/", "CreateDate", Iso(info.CreationDate));
            if (info.ModificationDate != DateTime.MinValue) SetProperty("http://ns.adobe.com/xap/1.0/", "ModifyDate", Iso(info.ModificationDate));
        }

        private static string E(string s) => SecurityElement.Escape(s) ?? "";

        /// <summary>The RDF/XML packet. Namespaces outside PDF/A's predefined schemas get a
        /// pdfaExtension description so that PDF/A readers accept them.</summary>
        internal byte[] Serialize()
        {
            var sb = new StringBuilder();
            sb.Append("<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n");
            sb.Append("<x:xmpmeta xmlns:x=\"adobe:ns:meta/\">\n<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">\n");
            foreach (var group in _props.GroupBy(p => p.ns))
            {
                var px = XMPSchemaRegistry.PrefixOf(group.Key);
                sb.Append($" <rdf:Description rdf:about=\"\" xmlns:{px}=\"{E(group.Key)}\">\n");
                foreach (var (_, name, value) in group)
                {
                    sb.Append($"  <{px}:{name}>");
                    switch (value)
                    {
                        case Simple s: sb.Append(E(s.Text)); break;
                        case LangAlt la:
                            sb.Append("<rdf:Alt>");
                            foreach (var (lang, text) in la.Items) sb.Append($"<rdf:li xml:lang=\"{E(lang)}\">{E(text)}</rdf:li>");
                            sb.Append("</rdf:Alt>");
                            break;
                        case ArrayValue a:
                            sb.Append($"<rdf:{a.Kind}>");
                            foreach (var it in a.Items) sb.Append($"<rdf:li>{E(it)}</rdf:li>");
                            sb.Append($"</rdf:{a.Kind}>");
                            break;
                    }
                    sb.Append($"</{px}:{name}>\n");
                }
                sb.Append(" </rdf:Description>\n");
            }
            var custom = _props.GroupBy(p => p.ns).Where(g => !XMPSchemaRegistry.Predefined.Contains(g.Key)).ToList();
            if (custom.Count > 0)
            {
                sb.Append(" <rdf:Description rdf:about=\"\" xmlns:pdfaExtension=\"http://www.aiim.org/pdfa/ns/extension/\"" +
                          " xmlns:pdfaSchema=\"http://www.aiim.org/pdfa/ns/schema#\" xmlns:pdfaProperty=\"http://www.aiim.org/pdfa/ns/property#\">\n");
                sb.Append("  <pdfaExtension:schemas><rdf:Bag>\n");
                foreach (var g in custom)
                {
                    sb.Append($"   <rdf:li rdf:parseType=\"Resource\"><pdfaSchema:schema>{E(g.Key)}</pdfaSchema:schema>" +
                              $"<pdfaSchema:namespaceURI>{E(g.Key)}</pdfaSchema:namespaceURI>" +
                              $"<pdfaSchema:prefix>{XMPSchemaRegistry.PrefixOf(g.Key)}</pdfaSchema:prefix><pdfaSchema:property><rdf:Seq>\n");
                    foreach (var (_, name, _) in g)
                        sb.Append($"    <rdf:li rdf:parseType=\"Resource\"><pdfaProperty:name>{name}</pdfaProperty:name>" +
                                  "<pdfaProperty:valueType>Text</pdfaProperty:valueType><pdfaProperty:category>external</pdfaProperty:category>" +
                                  $"<pdfaProperty:description>{name}</pdfaProperty:description></rdf:li>\n");
                    sb.Append("   </rdf:Seq></pdfaSchema:property></rdf:li>\n");
                }
                sb.Append("  </rdf:Bag></pdfaExtension:schemas>\n </rdf:Description>\n");
            }
            sb.Append("</rdf:RDF>\n</x:xmpmeta>\n<?xpacket end=\"w\"?>");
            return new UTF8Encoding(false).GetBytes(sb.ToString());
        }
    }
}
