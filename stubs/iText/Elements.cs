// Stands in for iText 7's layout model (iText.Layout, iText.Layout.Element,
// iText.Layout.Properties, iText.Layout.Layout, iText.Layout.Renderer), written from this
// project's calls (src/PolyReport), on PDFsharp 6.2.4 (MIT). The line layout itself is in
// TextLayout.cs.
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Action;
using iText.Layout.Element;
using iText.Layout.Layout;
using iText.Layout.Properties;
using iText.Layout.Renderer;
using iText.Stub;

namespace iText.Layout.Properties
{
    public enum TextAlignment { LEFT, CENTER, RIGHT, JUSTIFIED, JUSTIFIED_ALL }
    public enum VerticalAlignment { TOP, MIDDLE, BOTTOM }

    public static class Property
    {
        public const int TEXT_ALIGNMENT = 70;
    }
}

namespace iText.Layout.Element
{
    public interface IElement { }
    public interface ILeafElement : IElement { }
    public interface IBlockElement : IElement { }

    /// <summary>Properties shared by paragraphs and their runs; a run's unset ones come from its paragraph.</summary>
    public abstract class ElementPropertyContainer<T> : IElement where T : ElementPropertyContainer<T>
    {
        internal PdfFont? Font;
        internal float? FontSize, Leading, Width, Height;
        internal Color? FontColor, Background;
        internal bool Underline, SimBold, SimItalic;
        internal PdfAction? Action;
        internal TextAlignment? Alignment;
        internal VerticalAlignment? VAlign;

        private T Me => (T)this;
        public T SetFont(PdfFont font) { Font = font; return Me; }
        public T SetFontSize(float fontSize) { FontSize = fontSize; return Me; }
        public T SetFontColor(Color? fontColor) { FontColor = fontColor; return Me; }
        public T SetBackgroundColor(Color? backgroundColor) { Background = backgroundColor; return Me; }
        public T SetUnderline() { Underline = true; return Me; }
        public T SimulateBold() { SimBold = true; return Me; }
        public T SimulateItalic() { SimItalic = true; return Me; }
        public T SetAction(PdfAction action) { Action = action; return Me; }
        public T SetTextAlignment(TextAlignment? alignment) { Alignment = alignment; return Me; }

        /// <summary>
        /// Only TEXT_ALIGNMENT is answered here; any other property id gives default(T1), whereas
        /// iText returns whatever value is set on the element for that property.
        /// </summary>
        public T1 GetProperty<T1>(int property)
        {
            object? v = property switch
            {
                Property.TEXT_ALIGNMENT => Alignment,
                _ => null,
            };
            return v is T1 t ? t : default!;
        }
    }

    public abstract class BlockElement<T> : ElementPropertyContainer<T>, IBlockElement where T : BlockElement<T>
    {
        internal readonly float[] Padding = new float[4];   // left, top, right, bottom
        internal readonly float[] Margin = new float[4];
        internal double Rotation;
        internal (int page, float left, float bottom, float width)? Fixed;

        private T Me => (T)this;
        public T SetPadding(float padding) { Array.Fill(Padding, padding); return Me; }
        public T SetPaddingLeft(float v) { Padding[0] = v; return Me; }
        public T SetPaddingTop(float v) { Padding[1] = v; return Me; }
        public T SetPaddingRight(float v) { Padding[2] = v; return Me; }
        public T SetPaddingBottom(float v) { Padding[3] = v; return Me; }
        public T SetMargin(float margin) { Array.Fill(Margin, margin); return Me; }
        public T SetWidth(float width) { Width = width; return Me; }
        public T SetHeight(float height) { Height = height; return Me; }
        public T SetVerticalAlignment(VerticalAlignment? verticalAlignment) { VAlign = verticalAlignment; return Me; }
        /// <summary>Radians, counter-clockwise, about the block's lower-left corner.</summary>
        public T SetRotationAngle(double radAngle) { Rotation = radAngle; return Me; }
        public T SetFixedPosition(int pageNumber, float left, float bottom, float width)
        {
            Fixed = (pageNumber, left, bottom, width);
            return Me;
        }
    }

    public class Paragraph : BlockElement<Paragraph>
    {
        private readonly List<IElement> _children = [];
        public Paragraph() { }
        public Paragraph(string text) : this() => Add(text);

        public Paragraph Add(string text) => Add(new Text(text));
        public Paragraph Add(ILeafElement element) { _children.Add(element); return this; }
        public Paragraph SetMultipliedLeading(float leading) { Leading = leading; return this; }
        public IList<IElement> GetChildren() => _children;
        public IRenderer CreateRendererSubTree() => new ParagraphRenderer(this);
    }

    public class Text : ElementPropertyContainer<Text>, ILeafElement
    {
        private string _text;
        public Text(string text) => _text = text ?? "";
        public string GetText() => _text;
        public void SetText(string text) => _text = text ?? "";
    }

    public class Link : Text
    {
        public Link(string text, PdfAction action) : base(text) => Action = action;
    }

    public class Image : ElementPropertyContainer<Image>, ILeafElement
    {
        internal readonly iText.IO.Image.ImageData Data;
        public Image(iText.IO.Image.ImageData img) => Data = img;
        public Image SetWidth(float width) { Width = width; return this; }
        public Image SetHeight(float height) { Height = height; return this; }
        internal float W => Width ?? (Height is { } h && Data.Height > 0 ? h * Data.Width / Data.Height : Data.Width);
        internal float H => Height ?? (Width is { } w && Data.Width > 0 ? w * Data.Height / Data.Width : Data.Height);
    }
}

namespace iText.Layout.Layout
{
    public class LayoutArea
    {
        private readonly int _page;
        private readonly Rectangle _bbox;
        public LayoutArea(int pageNumber, Rectangle bBox) { _page = pageNumber; _bbox = bBox; }
        public Rectangle GetBBox() => _bbox;
        public int GetPageNumber() => _page;
    }

    public class LayoutContext
    {
        private readonly LayoutArea _area;
        public LayoutContext(LayoutArea area) => _area = area;
        public LayoutArea GetArea() => _area;
    }

    public class LayoutResult
    {
        private readonly LayoutArea _occupied;
        internal LayoutResult(LayoutArea occupied) => _occupied = occupied;
        public LayoutArea GetOccupiedArea() => _occupied;
    }
}

namespace iText.Layout.Renderer
{
    public interface IRenderer
    {
        IRenderer SetParent(IRenderer parent);
        LayoutResult Layout(LayoutContext layoutContext);
        LayoutArea? GetOccupiedArea();
    }

    /// <summary>The renderer of a Canvas or Document; it only parents paragraph renderers.</summary>
    public class RootRenderer : IRenderer
    {
        public IRenderer SetParent(IRenderer parent) => this;
        public LayoutResult Layout(LayoutContext layoutContext) => new(layoutContext.GetArea());
        public LayoutArea? GetOccupiedArea() => null;
    }

    /// <summary>Lays a paragraph out at the top of the given area; the occupied area is what drawing takes.</summary>
    public class ParagraphRenderer : IRenderer
    {
        private readonly Paragraph _p;
        private LayoutArea? _occupied;
        public ParagraphRenderer(Paragraph paragraph) => _p = paragraph;
        public IRenderer SetParent(IRenderer parent) => this;
        public LayoutArea? GetOccupiedArea() => _occupied;

        public LayoutResult Layout(LayoutContext layoutContext)
        {
            var area = layoutContext.GetArea();
            var box = area.GetBBox();
            var (w, h) = TextLayout.Measure(_p, box.GetWidth());
            _occupied = new LayoutArea(area.GetPageNumber(), new Rectangle(box.GetX(), box.GetTop() - h, w, h));
            return new LayoutResult(_occupied);
        }
    }
}

namespace iText.Layout
{
    public class Document
    {
        private readonly PdfDocument _pdf;
        private float _left = 36, _top = 36, _right = 36, _bottom = 36, _flowY = -1;

        public Document(PdfDocument pdfDoc) => _pdf = pdfDoc;

        public float GetLeftMargin() => _left;
        public float GetTopMargin() => _top;
        public float GetRightMargin() => _right;
        public float GetBottomMargin() => _bottom;
        public void SetLeftMargin(float v) => _left = v;
        public void SetTopMargin(float v) => _top = v;
        public void SetRightMargin(float v) => _right = v;
        public void SetBottomMargin(float v) => _bottom = v;

        /// <summary>A paragraph with a fixed position is drawn there; others flow down the last page.</summary>
        public Document Add(IBlockElement element)
        {
            // Any block element other than a Paragraph is silently dropped, unlike iText's
            // Document, which also lays out tables, divs and lists.
            if (element is not Paragraph p) return this;
            if (p.Fixed is { } f)
            {
                TextLayout.Draw(p, _pdf.GetPage(f.page), f.left, f.bottom, f.width);
                return this;
            }
            if (_pdf.GetNumberOfPages() == 0) _pdf.AddNewPage();
            var page = _pdf.GetPage(_pdf.GetNumberOfPages());
            var size = page.GetPageSize();
            var width = p.Width ?? size.GetWidth() - _left - _right;
            if (_flowY < 0) _flowY = size.GetTop() - _top;
            var (_, h) = TextLayout.Measure(p, width);
            // A paragraph is never split here. If it does not fit above the bottom margin, it
            // moves whole to a new page. If it is already at the top of a page, it is drawn past
            // the bottom margin. iText's Document splits a paragraph across pages line by line.
            if (_flowY - h < _bottom && _flowY < size.GetTop() - _top)
            {
                page = _pdf.AddNewPage();
                _flowY = size.GetTop() - _top;
            }
            TextLayout.Draw(p, page, _left, _flowY - h, width);
            _flowY -= h;
            return this;
        }

        public void Close() => _pdf.Close();
    }

    public class Canvas
    {
        private readonly RootRenderer _renderer = new();
        /// <summary>
        /// Both constructors ignore their arguments, and the class has no Add, so nothing is drawn
        /// through it, whereas iText's Canvas lays added elements out inside rootArea on the given
        /// page or canvas.
        /// </summary>
        public Canvas(PdfPage page, Rectangle rootArea) { }
        public Canvas(iText.Kernel.Pdf.Canvas.PdfCanvas pdfCanvas, Rectangle rootArea) { }
        public IRenderer GetRenderer() => _renderer;
    }
}
