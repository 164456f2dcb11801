/*
 * Builds the iText PDF image from raw image bytes once and keeps the bytes too.
 */
using iText.IO.Image;
using iText.Kernel.Pdf.Xobject;

namespace PridaRen.PolyReport;

internal class PolyReportImage
{
    public readonly PdfImageXObject PDFImage;
    public readonly byte[] B;

    public PolyReportImage(byte[] b)
    {
        PDFImage = new PdfImageXObject(ImageDataFactory.Create(b));
        B = b;
    }
}
