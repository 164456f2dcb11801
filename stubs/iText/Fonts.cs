// Stands in for iText 7's font types (iText.IO.Font*, iText.Kernel.Font), written from this
// project's calls (src/PolyReport), on PDFsharp 6.2.4 (MIT). Standard-14 names map to the
// metric-compatible Liberation fonts (Debian fonts-liberation), falling back to DejaVu
// (fonts-dejavu-core); TTF paths are read through a PDFsharp IFontResolver.
using PdfSharp.Drawing;
using PdfSharp.Fonts;

namespace iText.IO.Font.Constants
{
    public static class StandardFonts
    {
        public const string COURIER = "Courier", COURIER_BOLD = "Courier-Bold",
            COURIER_OBLIQUE = "Courier-Oblique", COURIER_BOLDOBLIQUE = "Courier-BoldOblique",
            HELVETICA = "Helvetica", HELVETICA_BOLD = "Helvetica-Bold",
            HELVETICA_OBLIQUE = "Helvetica-Oblique", HELVETICA_BOLDOBLIQUE = "Helvetica-BoldOblique",
            TIMES_ROMAN = "Times-Roman", TIMES_BOLD = "Times-Bold",
            TIMES_ITALIC = "Times-Italic", TIMES_BOLDITALIC = "Times-BoldItalic";
    }
}

namespace iText.IO.Font
{
    /// <summary>The font program behind a PdfFont; ToString gives its name.</summary>
    public class FontProgram
    {
        private readonly string _name;
        internal FontProgram(string name) => _name = name;
        public override string ToString() => _name;
    }
}

namespace iText.Kernel.Font
{
    using iText.IO.Font;
    using iText.Stub;

    public class PdfFont
    {
        internal readonly string FaceKey;      // file path handed to the resolver
        private readonly FontProgram _program;
        private readonly Dictionary<(double, bool, bool), XFont> _xfonts = new();

        internal PdfFont(string faceKey, string name)
        {
            FaceKey = faceKey;
            _program = new FontProgram(name);
        }

        public FontProgram GetFontProgram() => _program;

        /// <summary>The PDFsharp font at a size, with simulated bold/italic when asked.</summary>
        internal XFont GetXFont(double size, bool simBold, bool simItalic)
        {
            if (size <= 0) size = 0.01;
            var key = (size, simBold, simItalic);
            if (!_xfonts.TryGetValue(key, out var f))
            {
                StubFontResolver.EnsureInstalled();
                var style = (simBold ? XFontStyleEx.Bold : 0) | (simItalic ? XFontStyleEx.Italic : 0);
                f = new XFont(FaceKey, size, style, new XPdfFontOptions(PdfSharp.Pdf.PdfFontEncoding.Unicode));
                _xfonts[key] = f;
            }
            return f;
        }
    }

    public static class PdfFontFactory
    {
        public enum EmbeddingStrategy { FORCE_EMBEDDED, FORCE_NOT_EMBEDDED, PREFER_EMBEDDED, PREFER_NOT_EMBEDDED }

        private static readonly Dictionary<string, PdfFont> Cache = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>A Standard-14 name (StandardFonts) or a TrueType file path.</summary>
        public static PdfFont CreateFont(string fontProgram) => CreateFont(fontProgram, EmbeddingStrategy.PREFER_EMBEDDED);

        /// <summary>
        /// The embeddingStrategy argument is ignored. Every font, Standard-14 names included,
        /// becomes a TrueType font read from a file, whereas iText uses built-in metrics for
        /// Standard-14 fonts and does not embed them.
        /// </summary>
        public static PdfFont CreateFont(string fontProgram, EmbeddingStrategy embeddingStrategy)
        {
            lock (Cache)
            {
                // One PdfFont per name or path, matched case-insensitively, is kept for the whole
                // process and handed to every caller and document. iText's factory instead creates
                // a new PdfFont on each call, which belongs to the document it is used in.
                if (Cache.TryGetValue(fontProgram, out var f)) return f;
                string file, name;
                var std = StubFontResolver.StandardFile(fontProgram);
                if (std != null) { file = std; name = fontProgram; }
                else
                {
                    if (!File.Exists(fontProgram)) throw new IOException("Font file not found: " + fontProgram);
                    file = Path.GetFullPath(fontProgram);
                    name = TrueTypeNames.PostScriptName(File.ReadAllBytes(file)) ?? Path.GetFileNameWithoutExtension(file);
                }
                f = new PdfFont(file, name);
                Cache[fontProgram] = f;
                return f;
            }
        }
    }
}

namespace iText.Stub
{
    /// <summary>Maps faces (file paths) to font bytes for PDFsharp; installed once per process.</summary>
    internal sealed class StubFontResolver : IFontResolver
    {
        private static readonly object Gate = new();
        private static bool _installed;
        private static readonly Dictionary<string, byte[]> Bytes = new();

        private static readonly string[] Dirs =
        [
            "/usr/share/fonts/truetype/liberation", "/usr/share/fonts/truetype/liberation2",
            "/usr/share/fonts/truetype/dejavu", "C:\\Windows\\Fonts",
        ];

        // Standard-14 name -> Liberation file, then DejaVu file.
        private static readonly Dictionary<string, (string lib, string dejavu)> Std = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Helvetica"] = ("LiberationSans-Regular.ttf", "DejaVuSans.ttf"),
            ["Helvetica-Bold"] = ("LiberationSans-Bold.ttf", "DejaVuSans-Bold.ttf"),
            ["Helvetica-Oblique"] = ("LiberationSans-Italic.ttf", "DejaVuSans-Oblique.ttf"),
            ["Helvetica-BoldOblique"] = ("LiberationSans-BoldItalic.ttf", "DejaVuSans-BoldOblique.ttf"),
            ["Times-Roman"] = ("LiberationSerif-Regular.ttf", "DejaVuSerif.ttf"),
            ["Times-Bold"] = ("LiberationSerif-Bold.ttf", "DejaVuSerif-Bold.ttf"),
            ["Times-Italic"] = ("LiberationSerif-Italic.ttf", "DejaVuSerif-Italic.ttf"),
            ["Times-BoldItalic"] = ("LiberationSerif-BoldItalic.ttf", "DejaVuSerif-BoldItalic.ttf"),
            ["Courier"] = ("LiberationMono-Regular.ttf", "DejaVuSansMono.ttf"),
            ["Courier-Bold"] = ("LiberationMono-Bold.ttf", "DejaVuSansMono-Bold.ttf"),
            ["Courier-Oblique"] = ("LiberationMono-Italic.ttf", "DejaVuSansMono-Oblique.ttf"),
            ["Courier-BoldOblique"] = ("LiberationMono-BoldItalic.ttf", "DejaVuSansMono-BoldOblique.ttf"),
        };

        private static string? Find(string file) =>
            Dirs.Select(d => Path.Combine(d, file)).FirstOrDefault(File.Exists);

        /// <summary>The installed file for a Standard-14 name, null for other names.</summary>
        internal static string? StandardFile(string name)
        {
            if (!Std.TryGetValue(name, out var f)) return null;
            return Find(f.lib) ?? Find(f.dejavu)
                ?? throw new IOException($"No font for {name}: install fonts-liberation or fonts-dejavu-core");
        }

        /// <summary>PDFsharp takes its resolver once per process: set ours unless one is already there.</summary>
        internal static void EnsureInstalled()
        {
            lock (Gate)
            {
                if (_installed) return;
                if (GlobalFontSettings.FontResolver == null)
                    GlobalFontSettings.FontResolver = new StubFontResolver();
                else if (GlobalFontSettings.FontResolver is not StubFontResolver)
                    throw new InvalidOperationException("PDFsharp's FontResolver is already set to another resolver.");
                _installed = true;
            }
        }

        public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic) =>
            new(familyName, isBold, isItalic);

        public byte[]? GetFont(string faceName)
        {
            lock (Bytes)
            {
                if (!Bytes.TryGetValue(faceName, out var b))
                {
                    var file = File.Exists(faceName) ? faceName : StandardFile("Helvetica")!;
                    b = File.ReadAllBytes(file);
                    Bytes[faceName] = b;
                }
                return b;
            }
        }
    }

    /// <summary>Reads the PostScript (else full) name from a TrueType/OpenType 'name' table.</summary>
    internal static class TrueTypeNames
    {
        private static int U16(byte[] b, int o) => (b[o] << 8) | b[o + 1];
        private static int U32(byte[] b, int o) => (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];

        internal static string? PostScriptName(byte[] b)
        {
            try
            {
                int font = 0;
                if (b.Length > 16 && b[0] == 't' && b[1] == 't' && b[2] == 'c' && b[3] == 'f') font = U32(b, 12);
                int n = U16(b, font + 4), name = -1;
                for (int i = 0; i < n; i++)
                {
                    int r = font + 12 + 16 * i;
                    if (b[r] == 'n' && b[r + 1] == 'a' && b[r + 2] == 'm' && b[r + 3] == 'e') { name = U32(b, r + 8); break; }
                }
                if (name < 0) return null;
                int count = U16(b, name + 2), strings = name + U16(b, name + 4);
                string? best = null;
                foreach (var wanted in new[] { 6, 4, 1 })
                {
                    for (int i = 0; i < count && best == null; i++)
                    {
                        int r = name + 6 + 12 * i;
                        int platform = U16(b, r), id = U16(b, r + 6), len = U16(b, r + 8), off = strings + U16(b, r + 10);
                        if (id != wanted) continue;
                        if (platform == 3 || platform == 0) best = System.Text.Encoding.BigEndianUnicode.GetString(b, off, len);
                        else if (platform == 1) best = System.Text.Encoding.Latin1.GetString(b, off, len);
                    }
                    if (!string.IsNullOrEmpty(best)) return best.Trim('\0', ' ');
                }
                return null;
            }
            catch { return null; }
        }
    }
}
