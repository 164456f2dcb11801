/*
 * Holds one group level of a report: its XML element, owning unit report and settings read once
 * from its attributes.
 */
using System.Xml;

namespace PridaRen.PolyReport;

internal class PolyReportGroup
{
    public XmlElement Elt;
    public UnitReport Pr;
    public string FieldName;
    public string CurrentValue;
    public bool RepeatOnEachPage;
    public bool ReinitTotalPageCount;

    public PolyReportGroup(XmlElement elt, UnitReport pr)
    {
        Elt = elt;
        Pr = pr;
        FieldName = General.GetStringAtt(elt, "fieldname");
        // Starts as a fresh GUID, so it never equals an empty or null value.
        CurrentValue = Guid.NewGuid().ToString();
        RepeatOnEachPage = General.GetBoolAtt(elt, "repeatoneachpage");
        ReinitTotalPageCount = General.GetBoolAtt(elt, "reinitpagenumber");
    }
}
