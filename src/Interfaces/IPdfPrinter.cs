/*
 * Contract for printing a PDF file and reading its size as two integers.
 */
namespace PridaRen.Interfaces;
public interface IPdfPrinter
{
	public bool PrintPdf(string filename, string printerName = "", int copies = 1);
	public (int, int) GetPdfSize(string fileName);
}
