// Stands in for iText 7's image types (iText.IO.Image, iText.Kernel.Pdf.Xobject), written from
// this project's calls (src/PolyReport), on PDFsharp 6.2.4 (MIT). JPEG and PNG go to PDFsharp as
// they are; other formats (and files PDFsharp cannot read) are converted to PNG with
// SixLabors.ImageSharp 2.1.13.
using PdfSharp.Drawing;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace iText.IO.Image
{
    public class ImageData
    {
        internal byte[] Bytes;
        internal readonly int Width, Height;
        private XImage? _ximage;

        internal ImageData(byte[] bytes, int width, int height) { Bytes = bytes; Width = width; Height = height; }

        public float GetWidth() => Width;
        public float GetHeight() => Height;

        internal XImage GetXImage()
        {
            if (_ximage != null) return _ximage;
            try
            {
                _ximage = XImage.FromStream(new MemoryStream(Bytes));
            }
            catch
            {
                Bytes = ImageDataFactory.ToPng(Bytes);
                _ximage = XImage.FromStream(new MemoryStream(Bytes));
            }
            return _ximage;
        }
    }

    public static class ImageDataFactory
    {
        /// <summary>Reads the image; throws when the bytes are not an image.</summary>
        public static ImageData Create(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 8) throw new ArgumentException("Not an image");
            var info = SixLabors.ImageSharp.Image.Identify(bytes, out var format)
                       ?? throw new ArgumentException("Unknown image format");
            var name = format?.Name?.ToUpperInvariant() ?? "";
            var data = name == "JPEG" || name == "PNG" ? (byte[])bytes.Clone() : ToPng(bytes);
            return new ImageData(data, info.Width, info.Height);
        }

        internal static byte[] ToPng(byte[] bytes)
        {
            using var img = SixLabors.ImageSharp.Image.Load<Rgba32>(bytes);
            using var ms = new MemoryStream();
            // 8-bit RGBA whatever the source was (the encoder would keep e.g. 1-bit grey, which PDFsharp cannot read)
            img.SaveAsPng(ms, new SixLabors.ImageSharp.Formats.Png.PngEncoder { ColorType = SixLabors.ImageSharp.Formats.Png.PngColorType.RgbWithAlpha, BitDepth = SixLabors.ImageSharp.Formats.Png.PngBitDepth.Bit8 });
            return ms.ToArray();
        }
    }
}

namespace iText.Kernel.Pdf.Xobject
{
    using iText.IO.Image;

    public abstract class PdfXObject
    {
        public abstract float GetWidth();
        public abstract float GetHeight();
    }

    public class PdfImageXObject : PdfXObject
    {
        internal readonly ImageData Image;
        public PdfImageXObject(ImageData image) => Image = image;
        public override float GetWidth() => Image.Width;
        public override float GetHeight() => Image.Height;
    }
}
