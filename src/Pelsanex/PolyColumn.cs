/*
 * Describes one column of a grid or printed page, optionally bound to a DataTable column, and
 * answers per-row questions about how to draw and edit it. It is built either from a bare field
 * name or from an XML element whose attributes supply titles, colours, font, format, flags, size,
 * alignment and an optional SQL list. Both constructors set Field and Dc first, then call
 * Alignment to fill in a default horizontal alignment, then Variation to record which override
 * columns the table schema contains. The per-row accessors use those flags and read override cells
 * named after the field, the column group or "all", falling back to the base values. The geometry
 * properties keep Right and Bottom equal to Left + Width and Top + Height.
 */
using System;
using System.Linq;
using System.Xml;
using System.Data;
using DocumentFormat.OpenXml;

namespace PridaRen.Pelsanex
{
    public class PolyColumn
    {
        /// <summary>
        /// XML source of the column; stays null when the column is built from a field name.
        /// </summary>
        public XmlElement Elt;
        public string Field;
        public string Display;
        public string Title;
        public string TitleRow;
        /// <summary>
        /// Null when the table has no column named Field; IsField and every Is* type test are then
        /// false.
        /// </summary>
        public DataColumn Dc;
        /// <summary>
        /// Sql and the Sql* settings below are filled only when the XML element has a list child;
        /// otherwise they keep these initial values.
        /// </summary>
        public string Sql;
        public bool SqlListOnly = true;
        public string SqlSearchFields = "";
        public string SqlFieldResult = "";
        public string SqlMap = "";
        public string SQLConnectionString;
        public DataTable SqlDt;
        public bool SqlRefreshOnOpen;
        public bool SqlMultipleSelect;
        public decimal TotalResult = 0;
        /// <summary>
        /// The XML constructor replaces this with the totalcolumn attribute, which is an empty
        /// string when the attribute is absent, so "sum" survives only in the field-name
        /// constructor.
        /// </summary>
        public string ViewTotalColumn = "sum";
        // Allow to memorize original value for specific changes
        private readonly HexBinaryValue? backColor = null;
        private readonly HexBinaryValue? foreColor = null;
        /// <summary>
        /// Arial 11 plain, the same values PolyFont.IsDefaultFont tests for; only the XML
        /// constructor replaces it.
        /// </summary>
        private readonly PolyFont font = new("Arial", 11, false, false, false);
        public readonly string BaseFormat;
        /// <summary>
        /// Fallback returned by Format and StringVariation when no override cell applies; null when
        /// built from a field name.
        /// </summary>
        private readonly string format;

        public enum ViewMultiplePosition { None, Image, Title, Body }
        /// <summary>
        /// Set from the viewmultiple attribute; any value other than image, title or body leaves
        /// None.
        /// </summary>
        public ViewMultiplePosition ViewMultiple = ViewMultiplePosition.None;

        public bool Ishyperlink;

        public bool IsField
        {
            // If the column admits a field
            get { return Dc != null; }
        }
        public bool IsBoolean
        {
            get { return Dc != null && Dc.DataType == typeof(System.Boolean); }
        }
        public bool IsDateTime
        {
            // DateOnly and TimeOnly count as dates too, matching the centring rule in Alignment.
            get { return Dc != null && (Dc.DataType == typeof(System.DateTime) || Dc.DataType == typeof(System.DateOnly) || Dc.DataType == typeof(System.TimeOnly)); }
        }
        public bool IsNumeric
        {
            // Only these five CLR types count; Alignment uses General.ColumnIsNumeric instead.
            get { return Dc != null && (Dc.DataType == typeof(System.Int32) || Dc.DataType == typeof(System.Int64) || Dc.DataType == typeof(System.Single) || Dc.DataType == typeof(System.Double) || Dc.DataType == typeof(System.Decimal)); }
        }
        public bool IsImage
        {
            get { return Dc != null && Dc.DataType == typeof(byte[]); }
        }
        public bool IsColorCell = false;
        // for grid (PolyGrid) and paper (PolyPaper):
        public float Left
        {
            get
            { return left; }
            // Right is recomputed from the current width, so setting Left then Width or Width then
            // Left gives the same edge: Left 10 and Width 50 give Right 60 either way.
            set
            { left = value; right = width + value; }
        }
        public float Width
        {
            get
            { return width; }
            set
            { width = value; right = left + value; }
        }
        /// <summary>
        /// No setter; Right changes only through Left or Width.
        /// </summary>
        public float Right
        {
            get
            { return right; }
        }
        public float Top
        {
            get { return top; }
            // Same rule as Left: Bottom follows Top + Height whichever is set last.
            set { top = value; bottom = height + value; }
        }
        public float Height
        {
            get { return height; }
            set { height = value; bottom = top + value; }
        }
        public float Bottom
        {
            get { return bottom; }
        }

        private readonly bool readOnly; // if True, We cannot change value
        private readonly bool secure; // if True, We can change value but we must ask a password
        private readonly bool required; // if True, value must be entered
        private readonly bool alwaysActive; // if True, it will be always active in update mode
        private readonly bool hidden; // if True, must be readonly and will not be visible
        /// <summary>
        /// Stays true in the field-name constructor; the XML constructor replaces it with the
        /// hidden3d attribute.
        /// </summary>
        private readonly bool hidden3D = true; // if True, must be readonly and will not be visible

        public bool HiddenDynamic;
        public bool Freeze;
        public bool RefreshAll;

        // If field contains specific information about variation of base information
        bool varBackColor; // if True, an other color can be found
        /// <summary>
        /// Each var flag is set once by Variation from the table schema, so override columns added
        /// to the table later are not consulted.
        /// </summary>
        bool varForeColor; // if True, an other color can be found
        bool varFont; // if True, an other font can be found
        bool varFormat; // if True, an other format can be found
        bool varReadOnly; // if True, an other readonly can be found
        bool varRequired; // if True, an other required can be found
        bool varHidden; // if True, an other hidden can be found
        bool varHidden3D; // if True, an other hidden3D can be found
        bool varAlwaysActive; // if True, an other alwaveActive can be found
        bool varSecure; // if True, an other secure can be found
        bool hasFieldSolde;// , if true we allow automatic color if dr["SOLDE"]
        bool hasFieldSolde2;// , if true we allow automatic color if dr["__SOLDE"]
        /// <summary>
        /// Set when the table has an INACTIF column; ForeColor then colours rows whose INACTIF text
        /// is "true".
        /// </summary>
        bool hasFieldInactif;

        /// <summary>
        /// Part of the group-level override column names; null in the field-name constructor.
        /// </summary>
        public string Group;
        public string Help;

        /// <summary>
        /// Gives display, title and row title all equal to the field, no base colours, no format
        /// and every flag false except hidden3D.
        /// </summary>
        public PolyColumn(string field, DataTable dt)
        {
            Field = field;
            Display = field;
            Title = field;  // Same as display if undeclared
            TitleRow = field;  // Same as title if undeclared
            // Dc must be set before Alignment, which picks the default alignment from its data
            // type.
            Dc = dt.Columns.Contains(Field) ? dt.Columns[Field] : null;

            Alignment();
            Variation(dt);
        }
        /// <summary>
        /// Attributes are read in dependency order: Field before the Dc lookup, Display before
        /// Title, Title before TitleRow, alignment attributes before Alignment, and Group before
        /// Variation builds group override names.
        /// </summary>
        public PolyColumn(XmlElement elt, DataTable dt)
        {
            Elt = elt;
            Field = XmlUtilities.GetValidXml(elt.GetAttribute("field"));
            // Case of a constant {test}, or {'values'}
            if (Field.StartsWith('{') && Field.EndsWith('}'))
            {
                // Every brace is removed, not only the outer pair, so "{test}" becomes "test"; the
                // stripped name is then looked up as a column like any other.
                Field = Field.Replace("{", "").Replace("}", "");
            }
            if (dt.Columns.Contains(Field))
            {
                Dc = dt.Columns[Field];
            }
                
            Display = XmlUtilities.GetValidXml(elt.GetAttribute("display"));
            if (Display == "") { Display = Field; }
            Title = XmlUtilities.GetValidXml(elt.GetAttribute("title"));
            // Titles cascade: with field "amt", display "Amount" and no title, Title and TitleRow
            // both become "Amount".
            if (Title == "") { Title = Display; } // Same as display if not precised
            Group = XmlUtilities.GetValidXml(elt.GetAttribute("group"));

            TitleRow = XmlUtilities.GetValidXml(elt.GetAttribute("titlerow"));
            if (TitleRow == "") { TitleRow = Title; }

            string color = elt.GetAttribute("backcolor") ?? "";
            if (color != "") { backColor = General.GetHexBinaryRgbColor(color, null); }
            color = elt.GetAttribute("forecolor") ?? "";
            if (color != "") { foreColor = General.GetHexBinaryRgbColor(color, null); }
            string fontFamily = elt.GetAttribute("font-family");
            // Empty family falls back to Arial and a zero or missing size to 11, matching the
            // initial font.
            if (fontFamily == "") { fontFamily = "Arial"; }
            double fontSize = (double)General.GetDecimalAtt(elt, "font-size");
            if (fontSize == 0) { fontSize = 11; }
            // Only the exact lowercase values bold, italic and underline switch these on.
            bool fontBold = (elt.GetAttribute("font-weight") == "bold");
            bool fontItalic = (elt.GetAttribute("font-style") == "italic");
            bool fontUnderLine = (elt.GetAttribute("text-decoration") == "underline");

            font = new PolyFont(fontFamily, fontSize, fontBold, fontItalic, fontUnderLine);

            BaseFormat = XmlUtilities.GetValidXml(elt.GetAttribute("format"));
            // BaseFormat stays public and unchanged, while format is the private fallback used by
            // the per-row Format lookup.
            format = BaseFormat;
            readOnly = General.GetBoolAtt(elt, "readonly");
            required = General.GetBoolAtt(elt, "required");
            secure = General.GetBoolAtt(elt, "secure");
            hidden = General.GetBoolAtt(elt, "hidden");
            Freeze = General.GetBoolAtt(elt, "freeze");
            hidden3D = General.GetBoolAtt(elt, "hidden3d");
            alwaysActive = General.GetBoolAtt(elt, "alwaysactive");
            RefreshAll = General.GetBoolAtt(elt, "refreshall");
            Ishyperlink = General.GetBoolAtt(elt, "hypertext");
            IsColorCell = General.GetBoolAtt(elt, "cellcolor");
            // Reads an empty string when the attribute is absent, replacing the "sum" initial
            // value.
            ViewTotalColumn = elt.GetAttribute("totalcolumn");
            // Only the base sizes are read here; the layout Width and Height keep their initial
            // values until a caller sets them.
            WidthBase = (float)General.GetDecimalAtt(elt, "width");
            HeightBase = (float)General.GetDecimalAtt(elt, "height");
            if (HeightBase == 0)
            {
                HeightBase = -1;// Force to use DefaultHeight
            }
            // Read before Alignment so an explicit text-align is kept and only an empty one gets a
            // type-based default.
            HorizontalAlign = elt.GetAttribute("text-align");
            VerticalAlign = elt.GetAttribute("vertical-align");
            Alignment();
            Help = XmlUtilities.GetValidXml(elt.GetAttribute("help"));
            Variation(dt);

            // SelectSingleNode("list") finds a direct child element named list; without it the Sql
            // settings keep their initial values.
            XmlElement lst = (XmlElement)elt.SelectSingleNode("list");
            if (lst != null)
            {
                Sql = XmlUtilities.GetValidXml(lst.GetAttribute("sql"));
                SqlListOnly = General.GetBoolAtt(lst, "listonly");
                SqlRefreshOnOpen = General.GetBoolAtt(lst, "refreshonopen");
                SqlSearchFields = lst?.GetAttribute("searchfields") ?? "";
                SqlMultipleSelect = General.GetBoolAtt(lst, "multiple");
                SqlFieldResult = lst?.GetAttribute("fieldresult") ?? "";
                SqlMap = lst?.GetAttribute("map") ?? "";
                SQLConnectionString = lst?.GetAttribute("connectionstring") ?? "";
            }

            // Exact lowercase match; a missing attribute reads as an empty string and so gives
            // None.
            switch (elt.GetAttribute("viewmultiple"))
            {
                case "image":
                    ViewMultiple = ViewMultiplePosition.Image;
                    break;
                case "title":
                    ViewMultiple = ViewMultiplePosition.Title;
                    break;
                case "body":
                    ViewMultiple = ViewMultiplePosition.Body;
                    break;
                default:
                    ViewMultiple = ViewMultiplePosition.None;
                    break;
            }
        }
        /// <summary>
        /// Fills HorizontalAlign only when it is empty: numeric columns become "right", date,
        /// DateOnly and TimeOnly columns become "center", and anything else stays as declared or
        /// empty. Field initialisers run before the constructor body, so HorizontalAlign is already
        /// "" on the field-name path.
        /// </summary>
        private void Alignment()
        {
            // If undeclared, numeric is right
            if (General.ColumnIsNumeric(Dc) && HorizontalAlign == "")
            {
                HorizontalAlign = "right";
            }
            else if (Dc?.DataType == typeof(System.DateTime) || Dc?.DataType == typeof(DateOnly) || Dc?.DataType == typeof(TimeOnly))
            { // if undeclared, date value is centered
                if (HorizontalAlign == "")
                {
                    HorizontalAlign = "center";
                }
            }
        }
        /// <summary>
        /// Only the presence of columns is checked here, not their values; a true flag makes the
        /// matching per-row accessor read the override cells, while a false flag lets it return the
        /// base value without touching the row.
        /// </summary>
        private void Variation(DataTable dt)
        {
            // Create default variation of object settings
            varBackColor = dt.Columns.Contains("__backcolor__" + Field) || dt.Columns.Contains("__backcolor__Group__" + Group) || dt.Columns.Contains("__backcolor__all");
            varForeColor = dt.Columns.Contains("__forecolor__" + Field) || dt.Columns.Contains("__forecolor__Group__" + Group) || dt.Columns.Contains("__forecolor__all");
            varFont = dt.Columns.Contains("__font__" + Field) || dt.Columns.Contains("__font__all");
            varFormat = dt.Columns.Contains("__format__" + Field) || dt.Columns.Contains("__format__all");
            varReadOnly = dt.Columns.Contains("__readonly__" + Field) || dt.Columns.Contains("__readOnly__Group__" + Group) || dt.Columns.Contains("__readonly__all");
            varRequired = dt.Columns.Contains("__required__" + Field) || dt.Columns.Contains("__required__all");
            varHidden = dt.Columns.Contains("__hidden__" + Field) || dt.Columns.Contains("__hidden__Group__" + Group) || dt.Columns.Contains("__hidden__all");
            varHidden3D = dt.Columns.Contains("__hidden3d__" + Field) || dt.Columns.Contains("__hidden3d__all");
            varAlwaysActive = dt.Columns.Contains("__alwaysactive__" + Field) || dt.Columns.Contains("__alwaysactive__all");
            varSecure = dt.Columns.Contains("__secure__" + Field) || dt.Columns.Contains("__secure__all");
            // SOLDE, __SOLDE and INACTIF are fixed column names, independent of Field and Group.
            hasFieldInactif = dt.Columns.Contains("INACTIF");
            hasFieldSolde = dt.Columns.Contains("SOLDE");
            hasFieldSolde2 = dt.Columns.Contains("__SOLDE");
        }
        /// <summary>
        /// Precedence is: an override cell colour, then the base colour; with neither, a read-only
        /// column or a row whose SOLDE or __SOLDE text is "true" gets General.BackColorReadOnly,
        /// and otherwise the result is null. A null, Deleted or Detached row returns the base
        /// colour without reading any cell, since a Deleted row's current values cannot be read.
        /// </summary>
        public HexBinaryValue? BackColor(DataRow dr)
        {
            // get actual color: variable first, then base one:
            if (dr == null || (dr.RowState == DataRowState.Deleted || dr.RowState == DataRowState.Detached))
            {
                return backColor;
            }
            else
            {
                HexBinaryValue? actualBackColor = null;
                // Allow to manage individual variables on attributes
                if (varBackColor)
                {
                    // ColorVariation already falls back to the base colour, so actualBackColor is
                    // still null afterwards only when there is no override value and no base
                    // colour.
                    actualBackColor = ColorVariation(dr, "backcolor");
                }

                // managed readonly
                if (actualBackColor == null && readOnly && backColor == null)
                {
                    return General.BackColorReadOnly;
                }

                if (actualBackColor == null)
                {
                    // Allow to manage automatic color for solde column
                    if (hasFieldSolde)
                    {
                        // Compared case-insensitively, so a boolean column whose text is "True"
                        // qualifies.
                        if ($"{dr["SOLDE"]}".Equals("true", StringComparison.CurrentCultureIgnoreCase) && backColor == null)
                        {
                            return General.BackColorReadOnly;
                        }
                    }
                    if (hasFieldSolde2)
                    {
                        if ($"{dr["__SOLDE"]}".Equals("true", StringComparison.CurrentCultureIgnoreCase) && backColor == null)
                        {
                            return General.BackColorReadOnly;
                        }
                    }
                }

                // other cases
                return actualBackColor ?? backColor;
            }
        }
        /// <summary>
        /// Same precedence as BackColor, except that inactive rows are marked through the fore
        /// colour and there is no read-only tint.
        /// </summary>
        public HexBinaryValue? ForeColor(DataRow dr)
        {
            // get actual color: variable first, then base one:
            if (dr == null || (dr.RowState == DataRowState.Deleted || dr.RowState == DataRowState.Detached))
            {
                return foreColor;
            }
            else
            {
                HexBinaryValue? actualForeColor = null;
                // Allow to manage individual variables on attributes
                if (varForeColor)
                {
                    actualForeColor = ColorVariation(dr, "forecolor");
                }

                // Allow to manage automatic color for inactif column
                if (actualForeColor == null)
                {
                    if (hasFieldInactif)
                    {
                        if ($"{dr["INACTIF"]}".Equals("true", StringComparison.CurrentCultureIgnoreCase))
                        {
                            return General.ForeColorInactif;
                        }
                    }
                }
                // other cases
                return actualForeColor ?? foreColor;
            }
        }
        /// <summary>
        /// Looks for a non-empty __font__&lt;Field&gt; cell, then __font__all; unlike colours there
        /// is no group level. The chosen text is parsed by GetPolyFont, and the base font is
        /// returned otherwise.
        /// </summary>
        public PolyFont Font(DataRow dr)
        {
            if (dr != null && varFont && (dr.RowState != DataRowState.Detached && dr.RowState != DataRowState.Deleted))
            {
                // Specific field addition
                string nameCol = "__font__" + Field;
                if (dr.Table.Columns.Contains(nameCol))
                {
                    if ($"{dr[nameCol]}" != "") { return GetPolyFont($"{dr[nameCol]}"); }
                }
                // All addition
                nameCol = "__font__all";
                if (dr.Table.Columns.Contains(nameCol))
                {
                    if ($"{dr[nameCol]}" != "") { return GetPolyFont($"{dr[nameCol]}"); }
                }

            }
            return font;
        }
        private PolyFont GetPolyFont(string fontBase)
        {
            // Commas are treated as separators and three extra ones are appended so indexes 0 to 2
            // always exist: "Verdana,9,bold" becomes "Verdana;9;bold;;;", giving Verdana size 9
            // bold.
            string[] fontStr = (fontBase.Replace(",", ";") + ";;;").Split(';');
            // Name, size and style must all be present; "Verdana;9" leaves the style empty and
            // returns the base font.
            if (fontStr[0] != "" && fontStr[1] != "" && fontStr[2] != "")
            {
                // Only one style word is read, so a font cannot be both bold and italic here; a
                // style such as "normal" gives a plain font.
                return new PolyFont(fontStr[0], double.Parse(fontStr[1]), fontStr[2] == "bold", fontStr[2] == "italic", fontStr[2] == "underline");
            }
            return font;
        }
        /// <summary>
        /// With no matching non-empty override cell, StringVariation returns the base format.
        /// </summary>
        public string Format(DataRow dr)
        {
            // use variable format declared
            return varFormat ? StringVariation(dr, "format") : format;
        }
        public bool ReadOnly(DataRow dr)
        {
            // These flag accessors share BoolVariation, which returns the constructor value when
            // no override column applies.
            return varReadOnly ? BoolVariation(dr, "readonly") : readOnly;
        }
        public bool Required(DataRow dr)
        {
            return varRequired ? BoolVariation(dr, "required") : required;
        }
        public bool Hidden(DataRow dr)
        {
            return varHidden ? BoolVariation(dr, "hidden") : hidden;
        }
        public bool Secure(DataRow dr)
        {
            return varSecure ? BoolVariation(dr, "secure") : secure;
        }
        public bool AlwaysActive(DataRow dr)
        {
            return varAlwaysActive ? BoolVariation(dr, "alwaysactive") : alwaysActive;
        }
        public bool Hidden3D(DataRow dr)
        {
            return varHidden3D ? BoolVariation(dr, "hidden3d") : hidden3D;
        }
        /// <summary>
        /// Tries __&lt;type&gt;__&lt;Field&gt;, then __&lt;type&gt;__group__&lt;Group&gt;, then
        /// __&lt;type&gt;__all; the first non-empty cell wins and is converted by
        /// General.GetHexBinaryRgbColor. Empty cells fall through to the next level, and with none
        /// the base colour for that type is returned.
        /// </summary>
        private HexBinaryValue? ColorVariation(DataRow dr, string type)
        {
            if (dr != null && (dr.RowState != DataRowState.Detached && dr.RowState != DataRowState.Deleted))
            {
                // Specific field addition
                string nameCol = "__" + type + "__" + Field;
                if (dr.Table.Columns.Contains(nameCol))
                {
                    if ($"{dr[nameCol]}" != "") { return General.GetHexBinaryRgbColor($"{dr[nameCol]}", null); }
                }
                // Specific group addition (column group)
                nameCol = "__" + type + "__group__" + Group;
                if (dr.Table.Columns.Contains(nameCol))
                {
                    if ($"{dr[nameCol]}" != "") { return General.GetHexBinaryRgbColor($"{dr[nameCol]}", null); }
                }
                // All addition
                nameCol = "__" + type + "__all";
                if (dr.Table.Columns.Contains(nameCol))
                {
                    if ($"{dr[nameCol]}" != "") { return General.GetHexBinaryRgbColor($"{dr[nameCol]}", null); }
                }
            }
            return type == "backcolor" ? backColor : foreColor;
        }
        /// <summary>
        /// Same three-level lookup as ColorVariation but returns the raw cell text; types other
        /// than "format" fall back to null.
        /// </summary>
        private string StringVariation(DataRow dr, string type)
        {
            if (dr != null && (dr.RowState != DataRowState.Detached && dr.RowState != DataRowState.Deleted))
            {
                // Specific field addition
                string nameCol = "__" + type + "__" + Field;
                if (dr.Table.Columns.Contains(nameCol))
                {
                    if ($"{dr[nameCol]}" != "") { return $"{dr[nameCol]}"; }
                }
                // Specific group addition (column group)
                nameCol = "__" + type + "__group__" + Group;
                if (dr.Table.Columns.Contains(nameCol))
                {
                    if ($"{dr[nameCol]}" != "") { return $"{dr[nameCol]}"; }
                }
                // All addition
                nameCol = "__" + type + "__all";
                if (dr.Table.Columns.Contains(nameCol))
                {
                    if ($"{dr[nameCol]}" != "") { return $"{dr[nameCol]}"; }
                }
            }
            return type == "format" ? format : null;
        }
        /// <summary>
        /// Unlike the colour and string lookups, the first override column that exists decides even
        /// when its cell is empty: General.IsTrue is applied to its text and the lower levels are
        /// not consulted.
        /// </summary>
        private bool BoolVariation(DataRow dr, string type)
        {
            if (dr != null && (dr.RowState != DataRowState.Detached && dr.RowState != DataRowState.Deleted))
            {
                // Specific field addition
                string nameCol = "__" + type + "__" + Field;
                if (dr.Table.Columns.Contains(nameCol))
                {
                    return General.IsTrue($"{dr[nameCol]}");
                }
                // Specific group addition (column group)
                nameCol = "__" + type + "__group__" + Group;
                if (dr.Table.Columns.Contains(nameCol))
                {
                    return General.IsTrue($"{dr[nameCol]}");
                }
                // All addition
                nameCol = "__" + type + "__all";
                if (dr.Table.Columns.Contains(nameCol))
                {
                    return General.IsTrue($"{dr[nameCol]}");
                }
            }
            // Falls back to the constructor value of the named flag; an unrecognised type gives
            // false.
            return type switch
            {
                "readonly" => readOnly,
                "secure" => secure,
                "alwaysactive" => alwaysActive,
                "required" => required,
                "hidden" => hidden,
                "hidden3d" => hidden3D,
                _ => false,
            };
        }
        /// <summary>
        /// An empty string means undeclared; Alignment fills it only in that case.
        /// </summary>
        public string HorizontalAlign = "";
        public string VerticalAlign = "center";

        public float WidthBase = 100;
        /// <summary>
        /// The XML constructor overwrites both from the width and height attributes.
        /// </summary>
        public float HeightBase = 30;

        /// <summary>
        /// Backing fields start consistent: right 100 = left 0 + width 100 and bottom 30 = top 0 +
        /// height 30.
        /// </summary>
        private float width = 100;
        private float height = 30;
        private float left;
        private float right = 100;
        private float top;
        private float bottom = 30;

        // Designer Grid
        public int Row = 0;
    }
}
