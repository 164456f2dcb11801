using iText.Kernel.Colors;
using System.Xml;

namespace PridaRen.PolyReport;

/// <summary>
/// Position and size of one printed element or section marker on a page.
/// </summary>
internal class Info
{
    public string Type;
    public string Id;
    public XmlElement Elt;
    public Object Obj;

    public int Page;

    public float X, W;

    /// <summary>
    /// Y after the element that has just been printed (if rotation the H is taken into account)
    /// </summary>
    public float YH;

    /// <summary>
    /// True if the band should be printed in the separation page at the bottom of the page
    /// </summary>
    public bool BottomPage;

    public bool StartInBottomPage;
    public bool KeepUnit;

    //Plan printing
    public int Plan;

    //a band can have a total that can be last, potentially splitted over several pages,
    //we need a identifier of the total, to know when it's done
    public string EndSection;
    public bool HasPageInfo;
    public string Value;

    /// <summary>
    /// Bottom-up reverse y axe
    /// </summary>
    public bool BottomOrigin  ;
    public Info RectangleParagraph;

    public DeviceRgb BackGroundColor;
    public bool RepeatGroupOnEachPage;
    public bool MoveToNextPage;
    public bool IsRTF;

    public float Rotation;
    public bool IsDrawingObject;

    /// <summary>
    /// The Y and H setters read Type, so Type must be assigned before them. BottomOrigin is copied
    /// from PolyReportVar here, so later changes to the global do not affect this instance.
    /// </summary>
    public Info(string type, XmlElement elt, Object obj, int page, float x, float y, float w, float h,
        bool bottomPage, bool startInBottomPage,
        bool keepUnit, int plan, float rotation, string endsection, bool hasPageInfo, DeviceRgb backGroundColor = null, bool repeatGroupOnEachPage = false,
        bool isDrawingObject = false)
    {
        Type = type;
        // GetAttribute returns an empty string when "id" is absent.
        Id = elt.GetAttribute("id");
        Elt = elt;
        Obj = obj;
        Page = page;
        X = x;
        Y = y;
        W = w;
        H = h;
        BottomPage = bottomPage;
        StartInBottomPage = startInBottomPage;
        KeepUnit = keepUnit;
        Plan = plan;
        Rotation = rotation;
        EndSection = endsection;
        HasPageInfo = hasPageInfo;
        BottomOrigin = PolyReportVar.BottomOrigin;
        BackGroundColor = backGroundColor;
        RepeatGroupOnEachPage = repeatGroupOnEachPage;
        IsDrawingObject = isDrawingObject;
    }

    /// <summary>
    /// Backing fields for Y and H. Both setters recompute YH, so it stays current whichever is
    /// assigned last.
    /// </summary>
    private float y;

    public float H
    {
        get => h; set
        {
            h = value;
            // For type "l", YH takes h. Otherwise YH = Y + H, for example Y 100 and H 20 give YH
            // 120.
            YH = Type == "l" ? y == h ? y : h : y + h;
        }
    }

    public float Y
    {
        get => y; set
        {
            y = value;
            YH = Type == "l" ? y == h ? y : h : y + h;
        }
    }

    private float h;

    /// <summary>
    /// Section marker: width and height are zero, so YH equals y. Obj is an empty string rather
    /// than null.
    /// </summary>
    public Info(XmlElement elt, int page, float y, bool bottomPage, DeviceRgb backGroundColor)
    {
        Type = "zSection";
        Id = elt.GetAttribute("id");
        Elt = elt;
        Obj = "";
        Page = page;
        X = 0;
        Y = y;
        W = 0;
        H = 0;
        BottomPage = bottomPage;
        StartInBottomPage = false;
        KeepUnit = false;
        Plan = 0;
        EndSection = "";
        HasPageInfo = false;
        BottomOrigin = PolyReportVar.BottomOrigin;
        BackGroundColor = backGroundColor;
    }
}
