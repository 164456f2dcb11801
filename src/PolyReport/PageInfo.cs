using Docnet.Core.Models;

namespace PridaRen.PolyReport;

internal class PageInfo
{
    /// <summary>
    /// Every page starts with IsEmpty true. The other counters start at zero and pdfTotalPageCount
    /// at null.
    /// </summary>
    public PageInfo(int page, float yp)
    {
        Page = page;
        IsEmpty = true;
        Yp = yp;
    }

    public int Page, TotalPageCount, Scp;
    public bool IsEmpty;
    public float Yp;
    //Parameter to manage the pages to print according to page configuration (after, before, bottom and so on)
    public float DiffBottomPage;

    //If ReinitTotalPageCount at start of the page, we need to know if the Total Page Number means the number of page in the document or in the pdf file
    public string PdfName;
    //the real page to print if the printed document (more than one document, :the total number printed if the printing includes several document
    public int? pdfTotalPageCount;
    public bool oddPage;
}
