/*
 * Resolves the formatting and the text of one cell from a DataRow. For the background colour, the
 * text colour, the font and the format, a column named with the property prefix plus the field
 * name wins, then the same prefix plus all, then an attribute of the XML element. For field Price,
 * a value in __backcolor__Price is used before __backcolor__all and before the element's backcolor
 * attribute. Empty values count as absent, including DBNull, which formats as an empty string.
 */
using DocumentFormat.OpenXml;
using System.Data;
using System.Xml;

namespace PridaRen
{
    public class PolyCellFormat
    {
        public HexBinaryValue BackColor;
        public HexBinaryValue ForeColor;
        public string FontName;
        public string Format;
        public string Value;
        public uint? BackColorTheme;
        public double? BackColorThemeTint;
        public uint? ForeColorTheme;
        public double? ForeColorThemeTint;
        public uint? BackColorIndexed;
        public uint? ForeColorIndexed;
        public double FontSize = 11d;
        public bool FontBold = false;
        public bool FontItalic = false;
        public bool FontUnderline = false;
        public string HorizontalAlign = "left";
        public string VerticalAlign = "top";

        public PolyCellFormat(DataRow dr, string field, XmlElement elt)
        {
            //couleur de fond : colonne du champ, puis colonne commune, puis élément
            var column = "__backcolor__" + field;
            if (dr.Table.Columns.Contains(column) && $"{dr[column]}" != "")
                BackColor = General.GetHexBinaryRgbColor($"{dr[column]}", "white");
            column = "__backcolor__all";
            if (BackColor == null && dr.Table.Columns.Contains(column) && $"{dr[column]}" != "")
                BackColor = General.GetHexBinaryRgbColor($"{dr[column]}", "white");
            if (BackColor == null && elt != null && elt.GetAttribute("backcolor") != "")
                BackColor = General.GetHexBinaryRgbColor(elt.GetAttribute("backcolor"), "white");

            //couleur du texte
            column = "__forecolor__" + field;
            if (dr.Table.Columns.Contains(column) && $"{dr[column]}" != "")
                ForeColor = General.GetHexBinaryRgbColor($"{dr[column]}", "black");
            column = "__forecolor__all";
            if (ForeColor == null && dr.Table.Columns.Contains(column) && $"{dr[column]}" != "")
                ForeColor = General.GetHexBinaryRgbColor($"{dr[column]}", "black");
            if (ForeColor == null && elt != null && elt.GetAttribute("forecolor") != "")
                ForeColor = General.GetHexBinaryRgbColor(elt.GetAttribute("forecolor"), "black");

            //police : "nom;taille;styles"
            column = "__font__" + field;
            if (dr.Table.Columns.Contains(column) && $"{dr[column]}" != "")
                ReadFont($"{dr[column]}");
            column = "__font__all";
            if (FontName is null && dr.Table.Columns.Contains(column) && $"{dr[column]}" != "")
                ReadFont($"{dr[column]}");
            // The element is used when it has a font attribute, but its values come from
            // font-family, font-size, font-weight, font-style and text-decoration. A missing
            // font-family gives an empty FontName rather than null, so the Arial default below
            // does not apply.
            if (FontName is null && elt != null && elt.GetAttribute("font") != "")
            {
                FontName = elt.GetAttribute("font-family");
                // An absent or unparsable font-size falls back to 11.
                FontSize = double.TryParse(elt.GetAttribute("font-size"), out var size) ? size : 11d;
                FontBold = elt.GetAttribute("font-weight") == "bold";
                FontItalic = elt.GetAttribute("font-style") == "italic";
                FontUnderline = elt.GetAttribute("text-decoration") == "underline";
            }
            if (FontName is null) FontName = "Arial";

            //format
            column = "__format__" + field;
            if (dr.Table.Columns.Contains(column) && $"{dr[column]}" != "")
                Format = $"{dr[column]}";
            column = "__format__all";
            if (Format is null && dr.Table.Columns.Contains(column) && $"{dr[column]}" != "")
                Format = $"{dr[column]}";
            if (Format is null && elt != null && elt.GetAttribute("format") != "")
                Format = elt.GetAttribute("format");
            if (Format == "") Format = null;

            // dr[field] throws when the row has no column named field. A DBNull value becomes an
            // empty string.
            Value = $"{dr[field]}";
        }

        /// <summary>
        /// Parses name;size;styles, so Arial;12;bold italic gives Arial, 12, bold and italic. The
        /// size part must be present and must parse in the current culture, or the indexing or
        /// double.Parse throws. The style words are searched in the whole string, ignoring case, so
        /// a font name that contains one of them counts too.
        /// </summary>
        private void ReadFont(string font)
        {
            var parts = font.Split(";");
            FontName = parts[0];
            FontSize = double.Parse(parts[1]);
            FontBold = font.Contains("bold", StringComparison.CurrentCultureIgnoreCase);
            FontItalic = font.Contains("italic", StringComparison.CurrentCultureIgnoreCase);
            FontUnderline = font.Contains("underline", StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
