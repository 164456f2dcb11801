// Stands in for iText 7's colours, geometry and PDF object types (iText.Kernel.Colors,
// iText.Kernel.Geom, iText.Kernel.Pdf objects), written from this project's calls
// (src/PolyReport), on PDFsharp 6.2.4 (MIT).
using System.Collections;
using System.Globalization;
using PdfSharp.Drawing;
using Sharp = PdfSharp.Pdf;

namespace iText.Kernel.Colors
{
    /// <summary>
    /// Colours and geometry only hold values. The PDF object types keep their contents on the iText
    /// side and become PDFsharp items through ToSharp only when a document is passed in. The
    /// exception is a PdfDictionary bound to an existing PDFsharp dictionary, whose Put also writes
    /// each entry through at once.
    /// </summary>
    public abstract class Color
    {
        internal abstract XColor ToXColor();
    }

    public class DeviceRgb : Color
    {
        private readonly int _r, _g, _b;
        public DeviceRgb(int r, int g, int b)
        {
            _r = Math.Clamp(r, 0, 255); _g = Math.Clamp(g, 0, 255); _b = Math.Clamp(b, 0, 255);
        }
        public DeviceRgb(float r, float g, float b) : this((int)Math.Round(r * 255), (int)Math.Round(g * 255), (int)Math.Round(b * 255)) { }
        internal override XColor ToXColor() => XColor.FromArgb(_r, _g, _b);
    }
}

namespace iText.Kernel.Geom
{
    /// <summary>A rectangle in PDF user space: (x, y) is the lower-left corner.</summary>
    public class Rectangle
    {
        protected float x, y, width, height;
        public Rectangle(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }
        public Rectangle(float width, float height) : this(0, 0, width, height) { }
        public float GetX() => x;
        public float GetY() => y;
        public float GetWidth() => width;
        public float GetHeight() => height;
        public float GetTop() => y + height;
        public float GetRight() => x + width;
    }

    public class PageSize : Rectangle
    {
        /// <summary>
        /// A4 here is exactly 210 x 297 mm in points, whereas iText's PageSize.A4 is rounded to 595
        /// x 842.
        /// </summary>
        public static readonly PageSize A4 = new(595.27563f, 841.8898f);
        public PageSize(float width, float height) : base(0, 0, width, height) { }
    }
}

namespace iText.Kernel.Pdf
{
    /// <summary>PDF objects built by callers, turned into PDFsharp items when they reach a document.</summary>
    public abstract class PdfObject
    {
        internal abstract Sharp.PdfItem ToSharp(Sharp.PdfDocument doc);
        /// <summary>The indirect reference of an object that lives in a document (else null).</summary>
        public virtual PdfIndirectReference? GetIndirectReference() => null;
    }

    public class PdfName : PdfObject
    {
        public static readonly PdfName ModDate = new("ModDate");
        public static readonly PdfName Data = new("Data");
        internal readonly string Value;
        public PdfName(string value) => Value = value;
        // PDFsharp writes delimiters and non-regular characters of a name as #xx itself.
        internal string Escaped() => "/" + Value;
        internal override Sharp.PdfItem ToSharp(Sharp.PdfDocument doc) => new Sharp.PdfName(Escaped());
        public override string ToString() => Value;
    }

    public class PdfString : PdfObject
    {
        internal readonly string Value;
        public PdfString(string value) => Value = value;
        internal override Sharp.PdfItem ToSharp(Sharp.PdfDocument doc) => Stub.Sharps.Str(Value);
        public override string ToString() => Value;
    }

    public class PdfNumber : PdfObject
    {
        internal readonly double Value;
        public PdfNumber(double value) => Value = value;
        internal override Sharp.PdfItem ToSharp(Sharp.PdfDocument doc) =>
            Value == Math.Floor(Value) && Math.Abs(Value) < int.MaxValue ? new Sharp.PdfInteger((int)Value) : new Sharp.PdfReal(Value);
    }

    public class PdfBoolean : PdfObject
    {
        internal readonly bool Value;
        public PdfBoolean(bool value) => Value = value;
        internal override Sharp.PdfItem ToSharp(Sharp.PdfDocument doc) => new Sharp.PdfBoolean(Value);
    }

    public class PdfArray : PdfObject, IEnumerable<PdfObject>
    {
        private readonly List<PdfObject> _items = [];
        public PdfArray() { }
        public PdfArray(float[] values) { foreach (var v in values) _items.Add(new PdfNumber(v)); }
        public void Add(PdfObject? item) { if (item != null) _items.Add(item); }
        internal float[] ToFloats() => _items.OfType<PdfNumber>().Select(n => (float)n.Value).ToArray();
        public IEnumerator<PdfObject> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        internal override Sharp.PdfItem ToSharp(Sharp.PdfDocument doc)
        {
            var a = new Sharp.PdfArray(doc);
            foreach (var i in _items) a.Elements.Add(i.ToSharp(doc));
            return a;
        }
    }

    public class PdfDictionary : PdfObject
    {
        private readonly List<(PdfName key, PdfObject value)> _entries = [];
        // Set when the dictionary already lives in a PDFsharp document as an indirect object.
        internal Sharp.PdfDictionary? Bound;
        public PdfDictionary() { }
        internal PdfDictionary(Sharp.PdfDictionary bound) => Bound = bound;

        /// <summary>
        /// Returns the value just put, whereas iText's Put returns the value the key held before,
        /// or null if it held none.
        /// </summary>
        public PdfObject? Put(PdfName key, PdfObject value)
        {
            _entries.RemoveAll(e => e.key.Value == key.Value);
            _entries.Add((key, value));
            if (Bound != null && Bound.Owner != null) Bound.Elements[key.Escaped()] = value.ToSharp(Bound.Owner);
            return value;
        }
        internal void CopyTo(Sharp.PdfDictionary target)
        {
            foreach (var (k, v) in _entries) target.Elements[k.Escaped()] = v.ToSharp(target.Owner);
        }
        public override PdfIndirectReference? GetIndirectReference() =>
            Bound?.Reference != null ? new PdfIndirectReference(Bound) : null;
        internal override Sharp.PdfItem ToSharp(Sharp.PdfDocument doc)
        {
            if (Bound != null) return Bound.Reference != null ? Bound.Reference : Bound;
            var d = new Sharp.PdfDictionary(doc);
            CopyTo(d);
            return d;
        }
    }

    public class PdfIndirectReference : PdfObject
    {
        private readonly Sharp.PdfObject _target;
        internal PdfIndirectReference(Sharp.PdfObject target) => _target = target;
        internal override Sharp.PdfItem ToSharp(Sharp.PdfDocument doc) => (Sharp.PdfItem?)_target.Reference ?? _target;
    }

    /// <summary>The current date as a PDF date string.</summary>
    public class PdfDate
    {
        private readonly DateTimeOffset _date;
        public PdfDate() => _date = DateTimeOffset.Now;
        public PdfString GetPdfObject() => new(Stub.Sharps.PdfDateText(_date));
    }
}

namespace iText.Stub
{
    internal static class Sharps
    {
        internal static Sharp.PdfString Str(string s) =>
            s.All(c => c < 128) ? new Sharp.PdfString(s) : new Sharp.PdfString(s, Sharp.PdfStringEncoding.Unicode);

        internal static string PdfDateText(DateTimeOffset d)
        {
            var off = d.Offset;
            var sign = off < TimeSpan.Zero ? "-" : "+";
            off = off.Duration();
            return "D:" + d.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + sign + off.Hours.ToString("00") + "'" + off.Minutes.ToString("00") + "'";
        }
    }
}
