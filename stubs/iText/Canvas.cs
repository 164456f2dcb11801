// Stands in for iText 7's canvas, actions and annotations (iText.Kernel.Pdf.Canvas,
// iText.Kernel.Pdf.Action, iText.Kernel.Pdf.Annot), written from this project's calls
// (src/PolyReport), on PDFsharp 6.2.4 (MIT). Coordinates are iText's (origin bottom-left,
// y up); the page's XGraphics is turned to that space once (see PdfPage.Gfx).
using PdfSharp.Drawing;
using iText.Kernel.Colors;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Xobject;
using Sharp = PdfSharp.Pdf;

namespace iText.Stub
{
    /// <summary>Paint state shared by every canvas of a page, with its save/restore stack.</summary>
    internal sealed class CanvasState
    {
        /// <summary>
        /// PdfCanvas itself keeps only the open path and the current point, and paints on the
        /// page's one XGraphics. Colours, line width, dash and the save/restore stack live in this
        /// CanvasState, which is shared by every canvas of the page, whereas in iText each
        /// PdfCanvas keeps its own graphics-state stack.
        /// </summary>
        internal XColor Stroke = XColors.Black;
        internal XColor? Fill = XColors.Black;
        internal double LineWidth = 1, DashPhase;
        internal double[]? Dash;
        private readonly Stack<(XGraphicsState g, XColor s, XColor? f, double w, double[]? d, double p)> _stack = new();

        internal void Push(XGraphicsState g) => _stack.Push((g, Stroke, Fill, LineWidth, Dash, DashPhase));

        internal XGraphicsState? Pop()
        {
            // An unmatched restore does nothing here, whereas iText's RestoreState throws a
            // PdfException for unbalanced save and restore operators.
            if (_stack.Count == 0) return null;
            var t = _stack.Pop();
            (Stroke, Fill, LineWidth, Dash, DashPhase) = (t.s, t.f, t.w, t.d, t.p);
            return t.g;
        }

        internal XPen Pen()
        {
            var pen = new XPen(Stroke, LineWidth);
            if (Dash != null && Dash.Length > 0 && Dash.Any(d => d > 0))
            {
                // PDFsharp scales dash lengths by the pen width; iText's are in user units.
                var w = LineWidth > 0 ? LineWidth : 1;
                pen.DashStyle = XDashStyle.Custom;
                pen.DashPattern = Dash.Select(d => d / w).ToArray();
                pen.DashOffset = DashPhase / w;
            }
            return pen;
        }
    }

    internal static class Links
    {
        /// <summary>A URI link annotation over a rectangle given in PDF space.</summary>
        internal static void AddUri(PdfPage page, double x1, double y1, double x2, double y2, string uri, float[]? border = null)
        {
            var rect = new Sharp.PdfRectangle(new XPoint(Math.Min(x1, x2), Math.Min(y1, y2)), new XPoint(Math.Max(x1, x2), Math.Max(y1, y2)));
            var link = Sharp.Annotations.PdfLinkAnnotation.CreateWebLink(rect, uri);
            var b = new Sharp.PdfArray(page.Document.Sharp);
            foreach (var v in border ?? [0, 0, 0]) b.Elements.Add(new Sharp.PdfReal(v));
            link.Elements["/Border"] = b;
            page.Sharp.Annotations.Add(link);
            link.Elements["/Rect"] = rect;   // as given: PDF space
        }
    }
}

namespace iText.Kernel.Pdf.Canvas
{
    using iText.Stub;

    public class PdfCanvas
    {
        private readonly PdfPage _page;
        private XGraphicsPath? _path;
        private XPoint _cur;

        public PdfCanvas(PdfPage page) => _page = page;

        private XGraphics G => _page.Gfx;
        private CanvasState S => _page.State;

        public PdfCanvas SaveState() { S.Push(G.Save()); return this; }
        public PdfCanvas RestoreState()
        {
            var g = S.Pop();
            if (g != null) G.Restore(g);
            return this;
        }

        /// <summary>Concatenates [a b c d e f] to the current transformation (as PDF's cm).</summary>
        public PdfCanvas ConcatMatrix(PdfArray array)
        {
            var f = array.ToFloats();
            if (f.Length >= 6) G.MultiplyTransform(new XMatrix(f[0], f[1], f[2], f[3], f[4], f[5]), XMatrixOrder.Prepend);
            return this;
        }

        /// <summary>Draws the XObject stretched over the rectangle.</summary>
        public PdfCanvas AddXObjectFittedIntoRectangle(PdfXObject xObject, Rectangle rect)
        {
            // Only image XObjects are drawn; any other XObject is skipped, whereas iText also
            // draws form XObjects fitted into the rectangle.
            if (xObject is PdfImageXObject img)
            {
                var st = G.Save();
                G.TranslateTransform(rect.GetX(), rect.GetY() + rect.GetHeight());
                G.ScaleTransform(1, -1);
                G.DrawImage(img.Image.GetXImage(), 0, 0, rect.GetWidth(), rect.GetHeight());
                G.Restore(st);
            }
            return this;
        }

        /// <summary>A null colour leaves the fill transparent.</summary>
        public PdfCanvas SetFillColor(Color? color) { S.Fill = color?.ToXColor(); return this; }
        public PdfCanvas SetStrokeColor(Color? color) { if (color != null) S.Stroke = color.ToXColor(); return this; }
        public PdfCanvas SetColor(Color color, bool fill) => fill ? SetFillColor(color) : SetStrokeColor(color);
        public PdfCanvas SetLineWidth(float lineWidth) { S.LineWidth = lineWidth; return this; }

        /// <summary>Solid line.</summary>
        public PdfCanvas SetLineDash(float phase) { S.Dash = null; S.DashPhase = 0; return this; }

        public PdfCanvas SetLineDash(float unitsOn, float unitsOff, float phase)
        {
            S.Dash = [unitsOn, unitsOff];
            S.DashPhase = phase;
            return this;
        }

        private XGraphicsPath Path => _path ??= new XGraphicsPath { FillMode = XFillMode.Winding };

        public PdfCanvas MoveTo(double x, double y)
        {
            Path.StartFigure();
            _cur = new XPoint(x, y);
            return this;
        }

        public PdfCanvas LineTo(double x, double y)
        {
            var p = new XPoint(x, y);
            Path.AddLine(_cur, p);
            _cur = p;
            return this;
        }

        public PdfCanvas CurveTo(double x1, double y1, double x2, double y2, double x3, double y3)
        {
            var p = new XPoint(x3, y3);
            Path.AddBezier(_cur, new XPoint(x1, y1), new XPoint(x2, y2), p);
            _cur = p;
            return this;
        }

        /// <summary>An elliptic arc inside (x1,y1)-(x2,y2), from startAng through extent degrees
        /// counter-clockwise, as a new subpath.</summary>
        public PdfCanvas Arc(double x1, double y1, double x2, double y2, double startAng, double extent)
        {
            var r = new XRect(Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1));
            Path.StartFigure();
            Path.AddArc(r, startAng, extent);
            var a = (startAng + extent) * Math.PI / 180;
            _cur = new XPoint(r.X + r.Width / 2 * (1 + Math.Cos(a)), r.Y + r.Height / 2 * (1 + Math.Sin(a)));
            return this;
        }

        public PdfCanvas ClosePath() { _path?.CloseFigure(); return this; }

        private PdfCanvas Paint(bool stroke, bool fill)
        {
            if (_path != null)
            {
                var brush = fill && S.Fill is { } c ? new XSolidBrush(c) : null;
                var pen = stroke ? S.Pen() : null;
                if (pen != null && brush != null) G.DrawPath(pen, brush, _path);
                else if (pen != null) G.DrawPath(pen, _path);
                else if (brush != null) G.DrawPath(brush, _path);
            }
            _path = null;
            return this;
        }

        public PdfCanvas Stroke() => Paint(true, false);
        public PdfCanvas Fill() => Paint(false, true);
        public PdfCanvas FillStroke() => Paint(true, true);
        public PdfCanvas ClosePathFillStroke() { ClosePath(); return Paint(true, true); }
    }
}

namespace iText.Kernel.Pdf.Action
{
    public class PdfAction
    {
        internal readonly string Uri;
        private PdfAction(string uri) => Uri = uri;
        public static PdfAction CreateURI(string uri) => new(uri);
    }
}

namespace iText.Kernel.Pdf.Annot
{
    using iText.Kernel.Pdf.Action;

    public class PdfAnnotationBorder
    {
        internal readonly float[] Values;
        public PdfAnnotationBorder(float hRadius, float vRadius, float width) => Values = [hRadius, vRadius, width];
    }

    public abstract class PdfAnnotation
    {
        protected readonly Rectangle Rect;
        protected PdfAnnotationBorder? Border;
        protected PdfAnnotation(Rectangle rect) => Rect = rect;
        public PdfAnnotation SetBorder(PdfAnnotationBorder border) { Border = border; return this; }
        internal abstract void AddTo(PdfPage page);
    }

    public class PdfLinkAnnotation : PdfAnnotation
    {
        private PdfAction? _action;
        public PdfLinkAnnotation(Rectangle rect) : base(rect) { }
        public PdfLinkAnnotation SetAction(PdfAction action) { _action = action; return this; }

        internal override void AddTo(PdfPage page)
        {
            if (_action == null) return;
            iText.Stub.Links.AddUri(page, Rect.GetX(), Rect.GetY(), Rect.GetRight(), Rect.GetTop(), _action.Uri, Border?.Values);
        }
    }
}
