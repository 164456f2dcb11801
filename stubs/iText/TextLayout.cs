// Stands in for iText 7's paragraph layout, written from this project's calls (src/PolyReport),
// on PDFsharp 6.2.4 (MIT): runs are cut into words, wrapped greedily inside the width (explicit
// breaks at \n and \r), aligned LEFT/CENTER/RIGHT/JUSTIFIED, and drawn with PDFsharp. Measuring
// (Measure) and drawing (Draw) share one layout, so what is measured is what is drawn.
using PdfSharp.Drawing;
using iText.Kernel.Font;
using iText.Kernel.Pdf;
using iText.Layout.Element;
using iText.Layout.Properties;

namespace iText.Stub
{
    internal static class TextLayout
    {
        private sealed class Style
        {
            internal XFont Font = null!;
            internal XColor Color;
            internal XColor? Back;
            internal bool Underline;
            internal string? Uri;
            internal double Ascent, Descent, Size;
        }

        private enum Kind { Word, Space, Break, Opportunity, Image }

        private sealed class Piece
        {
            internal Kind Kind;
            internal string Text = "";
            internal double Width, Height;   // Height: images only
            internal Style Style = null!;
            internal iText.Layout.Element.Image? Image;
            internal double X;               // set by Place
        }

        private sealed class Line
        {
            internal readonly List<Piece> Pieces = [];
            internal bool EndsParagraphOrBreak;
            internal double Width, Height, Baseline;
            internal Style? BreakStyle;
        }

        private static XGraphics? _measure;
        private static readonly Dictionary<(XFont, string), double> Widths = new();

        private static double TextWidth(XFont font, string s)
        {
            if (s.Length == 0) return 0;
            lock (Widths)
            {
                if (Widths.TryGetValue((font, s), out var w)) return w;
                _measure ??= XGraphics.CreateMeasureContext(new XSize(10000, 10000), XGraphicsUnit.Point, XPageDirection.Downwards);
                w = _measure.MeasureString(s, font).Width;
                if (Widths.Count > 200_000) Widths.Clear();
                Widths[(font, s)] = w;
                return w;
            }
        }

        private static PdfFont? _defaultFont;

        private static Style StyleOf(ElementPropertyContainer<Text> t, Paragraph p)
        {
            _defaultFont ??= PdfFontFactory.CreateFont(iText.IO.Font.Constants.StandardFonts.HELVETICA);
            var font = t.Font ?? p.Font ?? _defaultFont;
            var size = (double)(t.FontSize ?? p.FontSize ?? 12f);
            var xf = font.GetXFont(size, t.SimBold || p.SimBold, t.SimItalic || p.SimItalic);
            var m = xf.Metrics;
            return new Style
            {
                Font = xf,
                Size = size,
                Color = (t.FontColor ?? p.FontColor)?.ToXColor() ?? XColors.Black,
                Back = (t.Background ?? p.Background)?.ToXColor(),
                Underline = t.Underline || p.Underline,
                Uri = t.Action?.Uri,
                Ascent = Math.Abs(m.Ascent) * size / m.UnitsPerEm,
                Descent = Math.Abs(m.Descent) * size / m.UnitsPerEm,
            };
        }

        // U+200B is a break opportunity; it, U+202B and U+202F take no width and are not drawn.
        private static IEnumerable<Piece> Tokenize(Text t, Style st)
        {
            var s = t.GetText();
            var word = new System.Text.StringBuilder();
            Piece Flush() { var w = new Piece { Kind = Kind.Word, Text = word.ToString(), Style = st }; word.Clear(); w.Width = TextWidth(st.Font, w.Text); return w; }
            for (int i = 0; i < s.Length; i++)
            {
                var c = s[i];
                if (c == '\u202B' || c == '\u202F') continue;
                if (c is '\n' or '\r' or ' ' or '\t' or '\u200B')
                {
                    if (word.Length > 0) yield return Flush();
                    if (c == '\r' && i + 1 < s.Length && s[i + 1] == '\n') i++;
                    yield return c switch
                    {
                        '\n' or '\r' => new Piece { Kind = Kind.Break, Style = st },
                        '\u200B' => new Piece { Kind = Kind.Opportunity, Style = st },
                        _ => new Piece { Kind = Kind.Space, Text = " ", Style = st, Width = TextWidth(st.Font, " ") * (c == '\t' ? 4 : 1) },
                    };
                }
                else word.Append(c);
            }
            if (word.Length > 0) yield return Flush();
        }

        private static List<Piece> Pieces(Paragraph p)
        {
            var list = new List<Piece>();
            foreach (var child in p.GetChildren())
            {
                if (child is Text t) list.AddRange(Tokenize(t, StyleOf(t, p)));
                else if (child is iText.Layout.Element.Image im)
                    list.Add(new Piece { Kind = Kind.Image, Image = im, Width = im.W, Height = im.H, Style = StyleOf(new Text(""), p) });
            }
            return list;
        }

        /// <summary>Wraps the pieces into lines no wider than width (content width, without padding).</summary>
        private static List<Line> Wrap(List<Piece> pieces, double width, float leading)
        {
            var lines = new List<Line>();
            var cur = new Line();
            bool wrapped = false;          // the current line began by wrapping: drop leading spaces
            double ContentWidth(Line l) { var ps = l.Pieces; int n = ps.Count; while (n > 0 && ps[n - 1].Kind == Kind.Space) n--; return ps.Take(n).Sum(x => x.Width); }
            bool HasContent(Line l) => l.Pieces.Any(x => x.Kind is Kind.Word or Kind.Image);
            void Finish(bool hard) { cur.EndsParagraphOrBreak = hard; lines.Add(cur); cur = new Line(); wrapped = !hard; }

            for (int i = 0; i < pieces.Count; i++)
            {
                var pc = pieces[i];
                switch (pc.Kind)
                {
                    case Kind.Break:
                        cur.BreakStyle = pc.Style;
                        Finish(true);
                        continue;
                    case Kind.Opportunity:
                        continue;
                    case Kind.Space:
                        if (wrapped && !HasContent(cur)) continue;
                        cur.Pieces.Add(pc);
                        continue;
                }
                // A unit: words/images with nothing between them may not be split across lines.
                int j = i;
                while (j + 1 < pieces.Count && pieces[j + 1].Kind is Kind.Word or Kind.Image) j++;
                var unit = pieces.GetRange(i, j - i + 1);
                var uw = unit.Sum(x => x.Width);
                if (HasContent(cur) && ContentWidth(cur) + cur.Pieces.AsEnumerable().Reverse().TakeWhile(x => x.Kind == Kind.Space).Sum(x => x.Width) + uw > width + 1e-3)
                {
                    Finish(false);
                    while (cur.Pieces.Count > 0 && cur.Pieces[^1].Kind == Kind.Space) cur.Pieces.RemoveAt(cur.Pieces.Count - 1);
                }
                if (uw > width + 1e-3 && !HasContent(cur))
                {
                    // Longer than the line: cut words character by character.
                    foreach (var u in unit)
                    {
                        if (u.Kind != Kind.Word || ContentWidth(cur) + u.Width <= width + 1e-3) { AddOrWrap(u); continue; }
                        int start = 0;
                        while (start < u.Text.Length)
                        {
                            int len = 1;
                            while (start + len < u.Text.Length && ContentWidth(cur) + TextWidth(u.Style.Font, u.Text.Substring(start, len + 1)) <= width + 1e-3) len++;
                            var part = u.Text.Substring(start, len);
                            if (HasContent(cur) && ContentWidth(cur) + TextWidth(u.Style.Font, part) > width + 1e-3) { Finish(false); continue; }
                            cur.Pieces.Add(new Piece { Kind = Kind.Word, Text = part, Style = u.Style, Width = TextWidth(u.Style.Font, part) });
                            start += len;
                        }
                    }
                }
                else cur.Pieces.AddRange(unit);
                i = j;
            }
            if (cur.Pieces.Count > 0 || lines.Count == 0) { cur.EndsParagraphOrBreak = true; lines.Add(cur); }

            void AddOrWrap(Piece u)
            {
                if (HasContent(cur) && ContentWidth(cur) + u.Width > width + 1e-3) Finish(false);
                cur.Pieces.Add(u);
            }

            foreach (var l in lines)
            {
                l.Width = ContentWidth(l);
                double a = 0, d = 0, img = 0;
                bool text = false;
                foreach (var pc in l.Pieces)
                {
                    if (pc.Kind == Kind.Image) img = Math.Max(img, pc.Height);
                    else { text = true; a = Math.Max(a, pc.Style.Ascent); d = Math.Max(d, pc.Style.Descent); }
                }
                if (!text && img == 0 && l.BreakStyle != null) { text = true; a = l.BreakStyle.Ascent; d = l.BreakStyle.Descent; }
                if (!text && img == 0 && l.Pieces.Count == 0 && lines.Count == 1) { l.Height = 0; continue; }
                l.Height = Math.Max(text ? (a + d) * leading : 0, img + d);
                l.Baseline = l.Height - d;
            }
            return lines;
        }

        private static (List<Line> lines, double contentW, double contentH) Lay(Paragraph p, double contentWidth)
        {
            // When the paragraph sets no leading, lines here are 1.2 times the ascent plus descent
            // of their tallest run; iText's Paragraph defaults instead to a multiplied leading of
            // 1.35, so line spacing differs from iText unless a leading is set.
            var lines = Wrap(Pieces(p), Math.Max(contentWidth, 0.01), p.Leading ?? 1.2f);
            return (lines, lines.Count == 0 ? 0 : lines.Max(l => l.Width), lines.Sum(l => l.Height));
        }

        private static (float l, float t, float r, float b) Insets(Paragraph p) =>
            (p.Padding[0] + p.Margin[0], p.Padding[1] + p.Margin[1], p.Padding[2] + p.Margin[2], p.Padding[3] + p.Margin[3]);

        /// <summary>The occupied (width, height) of the paragraph laid out in an area this wide.</summary>
        internal static (float w, float h) Measure(Paragraph p, float areaWidth)
        {
            // Rotation plays no part in measuring, so a rotated paragraph reports its unrotated
            // box here; iText's renderer reports the bounding box of the rotated content as the
            // occupied area.
            var (l, t, r, b) = Insets(p);
            var width = p.Width is { } pw ? Math.Min(pw, areaWidth) : areaWidth;
            var (_, cw, ch) = Lay(p, width - l - r);
            var occW = p.Width.HasValue ? width : (float)cw + l + r;
            var occH = p.Height ?? (float)ch + t + b;
            return (occW, occH);
        }

        /// <summary>Draws the paragraph with its lower-left corner at (left, bottom) of the page,
        /// rotated about that corner by the paragraph's rotation angle.</summary>
        internal static void Draw(Paragraph p, PdfPage page, float left, float bottom, float width)
        {
            var (l, t, r, b) = Insets(p);
            var (lines, _, ch) = Lay(p, width - l - r);
            double H = p.Height ?? ch + t + b;
            var g = page.Gfx;
            var st = g.Save();
            double cos = Math.Cos(p.Rotation), sin = Math.Sin(p.Rotation);
            g.TranslateTransform(left, bottom);
            if (p.Rotation != 0) g.RotateTransform(p.Rotation * 180 / Math.PI);
            g.TranslateTransform(0, H);
            g.ScaleTransform(1, -1);      // local space: origin at the box's top-left, y down
            // Local (x, y-down) to page space, for link rectangles.
            XPoint ToPage(double x, double y) { var yu = H - y; return new XPoint(left + x * cos - yu * sin, bottom + x * sin + yu * cos); }
            void Link(double x, double y, double w, double h, string uri)
            {
                var pts = new[] { ToPage(x, y), ToPage(x + w, y), ToPage(x, y + h), ToPage(x + w, y + h) };
                Links.AddUri(page, pts.Min(q => q.X), pts.Min(q => q.Y), pts.Max(q => q.X), pts.Max(q => q.Y), uri);
            }

            double inner = H - t - b, vo = 0;
            if (p.VAlign == VerticalAlignment.MIDDLE) vo = Math.Max(0, (inner - ch) / 2);
            else if (p.VAlign == VerticalAlignment.BOTTOM) vo = Math.Max(0, inner - ch);
            var avail = width - l - r;
            var align = p.Alignment ?? TextAlignment.LEFT;
            double y = t + vo;
            foreach (var line in lines)
            {
                int last = line.Pieces.Count;
                while (last > 0 && line.Pieces[last - 1].Kind == Kind.Space) last--;
                double free = avail - line.Width, x = l, extra = 0;
                int spaces = line.Pieces.Take(last).Count(q => q.Kind == Kind.Space);
                if (align == TextAlignment.CENTER) x += free / 2;
                else if (align == TextAlignment.RIGHT) x += free;
                else if ((align == TextAlignment.JUSTIFIED && !line.EndsParagraphOrBreak || align == TextAlignment.JUSTIFIED_ALL) && spaces > 0 && free > 0)
                    extra = free / spaces;
                var baseline = y + line.Baseline;
                for (int i = 0; i < last; i++)
                {
                    var pc = line.Pieces[i];
                    var w = pc.Width + (pc.Kind == Kind.Space ? extra : 0);
                    pc.X = x;
                    var s = pc.Style;
                    if (pc.Kind == Kind.Image)
                        g.DrawImage(pc.Image!.Data.GetXImage(), x, baseline - pc.Height, pc.Width, pc.Height);
                    else
                    {
                        if (s.Back is { } back) g.DrawRectangle(new XSolidBrush(back), x, baseline - s.Ascent, w, s.Ascent + s.Descent);
                        if (pc.Kind == Kind.Word) g.DrawString(pc.Text, s.Font, new XSolidBrush(s.Color), x, baseline);
                        if (s.Underline)
                        {
                            var th = Math.Max(s.Size / 15, 0.3);
                            g.DrawLine(new XPen(s.Color, th), x, baseline + s.Size / 8, x + w, baseline + s.Size / 8);
                        }
                    }
                    x += w;
                }
                // One link annotation per run of pieces with the same URI on a line.
                for (int i = 0; i < last;)
                {
                    var uri = line.Pieces[i].Style.Uri;
                    int j = i;
                    while (j + 1 < last && line.Pieces[j + 1].Style.Uri == uri) j++;
                    if (uri != null)
                    {
                        var x0 = line.Pieces[i].X;
                        var x1 = line.Pieces[j].X + line.Pieces[j].Width;
                        Link(x0, y, x1 - x0, line.Height, uri);
                    }
                    i = j + 1;
                }
                y += line.Height;
            }
            g.Restore(st);
            if (p.Action != null) Link(0, 0, width, H, p.Action.Uri);
        }
    }
}
