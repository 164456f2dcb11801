//***************************************
//* Export de   ficier excel avec OpenXML
//* https://learn.microsoft.com/en-us/office/client-developer/excel/welcome-to-the-excel-2013-developer-documentation
//***************************************
using System.Data;
using System.Text;
using System.Xml;
using PridaRen.Pelsanex;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml;
using System.Net;

namespace PridaRen.Export;

/// <summary>
/// Writes a DataTable into a sheet of an .xlsx workbook through the Open XML SDK, opening the file
/// when it exists and otherwise creating a minimal workbook. InsertData rebuilds the sheet's whole
/// SheetData as one XML string. It copies the rows above the start cell, writes an optional header
/// row and one row per DataRow, then copies back the range rows the table did not reach and every
/// row below the end row. Styles are de-duplicated through string keys kept in lists that run
/// parallel to the stylesheet's fills, fonts, numbering formats and cell formats, so a key's list
/// index is the style id. GetCellRef and GetRowColumnFromCell convert between A1 references and
/// 1-based numbers, and AdjustPrint works on the saved file to set print names and page setup.
/// </summary>
public static class XlsExport
{
    /// <summary>
    /// Fills the range that starts at startCell with one row per DataRow and one cell per
    /// PolyColumn, stopping once the end row or end column is passed. When endCell is null it is
    /// computed so the range just fits all columns and rows, header included. An existing row at
    /// the same position keeps its attributes and its cells outside the range. withoutFormat leaves
    /// the s attribute off data cells, and autoColumnWith adds Column elements sized from the
    /// measured text.
    /// </summary>
    public static void InsertData(string? xlsFile, DataTable dt, List<PolyColumn>? pcs, string sheetName, string startCell, string? endCell, bool withColumnHeader, bool withBorder = false, bool autoColumnWith = false, bool wrapText = true, bool withoutFormat = false )
    {
        // With no target path a temporary file is used, whose name carries the current time to the
        // second.
        if (xlsFile == null) xlsFile = General.GetTmpFile($"Export Séquoia {DateTime.Now:ddMMyy HHmmss}.xlsx");
        // Columns whose name starts with two underscores are left out of the export, whether the
        // list is built from the table or given by the caller; __ArboView, read further down, is
        // one of them. A given PolyColumn with a null Field is kept.
        if (pcs == null) pcs = dt.Columns.Cast<DataColumn>().Where(pc => !pc.ColumnName.StartsWith("__")).Select(pc => new PolyColumn(pc.ColumnName, dt)).ToList();
        else pcs = pcs.Where(pc => !(pc.Field ?? "").StartsWith("__")).ToList();

        int startRow;
        int rowIndex;
        int colIndex;
        // endRow is the last sheet row the data may fill; existing rows below it are copied back
        // unchanged.
        int endRow;

        // Start time for the elapsed-time message shown once the document is closed.
        DateTime timeDeb = DateTime.Now;

        // An existing file is opened for editing with its content kept; a newly created package
        // has no WorkbookPart until CreateWorkBook adds one.
        using (SpreadsheetDocument xls = System.IO.File.Exists(xlsFile) ? SpreadsheetDocument.Open(xlsFile, true) : SpreadsheetDocument.Create(xlsFile, SpreadsheetDocumentType.Workbook))
        {
            WorkbookPart wbp;
            if (xls.WorkbookPart == null) wbp = CreateWorkBook(xls);
            else wbp = xls.WorkbookPart ?? xls.AddWorkbookPart();

            // A workbook made by CreateWorkBook always has a styles part; an opened workbook
            // without one is left as it is, and no cell is written.
            if (wbp.WorkbookStylesPart == null) return;

#pragma warning disable CS8602 // Déréférencement d'une éventuelle référence null.

            // Falls back to the first sheet when no sheet has this name, so a new workbook, whose
            // only sheet is Sheet1, receives the data whatever name is passed.
            WorksheetPart ws = GetWorksheetPartByName(wbp, sheetName);
            rowIndex = 0;
            colIndex = 0;

            Stylesheet? stylesheet = wbp.WorkbookStylesPart.Stylesheet;

            if (stylesheet == null) return;
            // NumberingFormats is created up front because both the key list and the computation
            // of new format ids below read it.
            if (stylesheet.NumberingFormats == null) stylesheet.NumberingFormats = new NumberingFormats();

            // With withoutFormat these are detached empty collections, so anything appended to
            // them is not part of the saved stylesheet.
            CellFormats cellFormats = !withoutFormat ? stylesheet.CellFormats ?? new CellFormats() : new CellFormats();
            Fills fills = !withoutFormat ? stylesheet.Fills ?? new Fills() : new Fills();
            Fonts fonts = !withoutFormat ? stylesheet.Fonts ?? new Fonts() : new Fonts();
            Borders borders = !withoutFormat ? stylesheet.Borders ?? new Borders() : new Borders();
            NumberingFormats numberingFormats = !withoutFormat ? stylesheet.NumberingFormats : new NumberingFormats();

            // Ajouter une bordure
            Border newBorder = new()
            {
                LeftBorder = new LeftBorder { Style = BorderStyleValues.Thin },
                RightBorder = new RightBorder { Style = BorderStyleValues.Thin },
                TopBorder = new TopBorder { Style = BorderStyleValues.Thin },
                BottomBorder = new BottomBorder { Style = BorderStyleValues.Thin }
            };
            // The thin border is appended in every case; when withBorder is false, borderId stays
            // 0, which in a stylesheet from CreateStylesheet is an empty Border.
            borders.Append(newBorder);
            // Border ids are zero-based positions in Borders, so the border just appended has id
            // Count - 1; a new workbook with one empty border gives 1.
            uint borderId = withBorder ? (uint)(borders.ChildElements.Count - 1) : 0;

            CellFormat? cellFormatWithBorder = null;
            uint cellFormatWithBorderId = 0;
            // This plain bordered format is given to data cells that would otherwise end up with
            // style 0, so that they still show the border.
            if (withBorder)
            {
                CellFormat newCellFormat = new()
                {
                    BorderId = borderId,
                    ApplyBorder = true,
                    Alignment = new Alignment() { WrapText = true }          // TRUE pour éclater les enregistrements qui ont des retours à la ligne
                };
                cellFormatWithBorder = newCellFormat;
                cellFormats.Append(newCellFormat);
                // The same rule as for borders applies: the new format's id is its position at the
                // end, for example 1 in a new workbook whose CellFormats held one empty format.
                cellFormatWithBorderId = (uint)(cellFormats.ChildElements.Count - 1);
            }

            // Création de liste qui contiendra les emplacement des formats créés
            List<string> xpfills = [];
            // Each key list holds one entry per existing style element, in the same order, so an
            // index found by IndexOf is directly the style id. Every append to a collection must
            // add its key as well, or later ids would be shifted. A fill's key is its foreground
            // RGB and is null when the fill has no pattern color.
            xpfills.AddRange(fills.Cast<Fill>().Select(fill => (string)fill.PatternFill?.ForegroundColor?.Rgb!));

            var xpFonts = new List<string>();
            // A font key has the form name;size;color;bold;italic;underline, and the lookup for
            // data cells builds its key from PolyFont values in the same order.
            xpFonts.AddRange(fonts.Cast<Font>().Select(fo => $"{fo.FontName?.Val};{fo.FontSize?.Val};{fo.Color?.Rgb};{fo.Bold != null};{fo.Italic != null};{fo.Underline != null}"));

            List<string> xpNumberingFormat = [];
            // The position in this list is the position in numberingFormats, whose element gives
            // the NumberFormatId, so it must stay in step with numberingFormats.
            foreach (NumberingFormat numberingFormat in numberingFormats!.Cast<NumberingFormat>()) xpNumberingFormat.Add((string)numberingFormat.FormatCode!);

            List<string> xpCellFormat = [];
            // These keys hold one place for each existing cell format, so that positions found
            // later in xpCellFormat equal indexes in cellFormats.
            xpCellFormat.AddRange(cellFormats.Cast<CellFormat>().Select(cf => $"{cf.FillId};{cf.FontId};{cf.Alignment?.Horizontal};{cf.Alignment?.Vertical};{cf.Alignment?.WrapText}"));

            (startRow, int startColumn) = GetRowColumnFromCell(startCell);
            // rowIndex walks down the sheet from the start row and moves on by one for each row
            // written.
            rowIndex = startRow;

            // Recherche de la fin de l'enregistrement
            if (endCell == null) endCell = GetCellRef(startColumn + pcs.Count - 1, startRow + dt.Rows.Count - (withColumnHeader ? 0 : 1));
            (endRow, int endColumn) = GetRowColumnFromCell(endCell);

            // Si on a la feuille et un style
            if (ws != null && ws.Worksheet != null && stylesheet != null)
            {
                // SheetData holds the row elements; it is read throughout and its whole inner XML
                // is replaced at the end.
                var sheetData = ws.Worksheet.GetFirstChild<SheetData>();
                // Widest estimated text per column number, applied only when autoColumnWith is
                // set.
                Dictionary<int, double> maxColumnWidth = [];

                Row? rowOriOrNull;

                // The new content of SheetData builds up here as XML text with the x prefix. It
                // replaces every row at the end, so each existing row that must survive has to be
                // appended here in sheet order.
                StringBuilder sbFile = new();

                //
                // 1) On charge les lignes qui se trouve entre le début est l'enregistrement
                //

                if (sheetData != null)
                {
                    // Rows above the start row are copied unchanged, in their current order.
                    foreach (var r in sheetData.Elements<Row>().Where(r => r.RowIndex != null && r.RowIndex < startRow)) sbFile.Append(r.OuterXml);

                    // Insertion des entêtes de colonne
                    if (withColumnHeader)
                    {
                        // Header cells get a solid grey fill, a white bold Calibri 11 font, the
                        // border chosen above and centred alignment; each new element's id is its
                        // position at the end of its collection.
                        Fill fillHeader = new(new PatternFill { PatternType = PatternValues.Solid });
                        fillHeader.PatternFill?.Append(new ForegroundColor() { Rgb = "FF808080" }); // Couleur du fond
                        fills.Append(fillHeader);
                        // The key is registered so that data cells asking for the same grey
                        // background reuse this fill.
                        xpfills.Add("FF808080");

                        long indexFillHeader = fills.ChildElements.Count - 1;

                        Font fontHeader = new(new Bold(), new FontSize { Val = 11 }, new Color() { Rgb = "FFFFFFFF" }, new FontName { Val = "Calibri" });  // Pour le texte
                        fonts.Append(fontHeader);
                        // The key follows the font key layout built above, so a data cell with the
                        // same font reuses this one.
                        xpFonts.Add("Calibri;11;FFFFFFFF;true;false;false");

                        long indexFontHeader = fonts.ChildElements.Count - 1;

                        CellFormat cellFormatHeader = new() { FillId = (uint)indexFillHeader, FontId = (uint)indexFontHeader, BorderId = borderId, Alignment = new Alignment() { Horizontal = HorizontalAlignmentValues.Center, Vertical = VerticalAlignmentValues.Center, } };      // Centrage de la cellule
                        cellFormats.Append(cellFormatHeader);
                        xpCellFormat.Add($"{indexFillHeader};{indexFontHeader};center;center");

                        long indexFormat = cellFormats.ChildElements.Count - 1;           // Position du format

                        colIndex = startColumn;
                        // The header goes on startRow and the data rows start on the row below.
                        sbFile.Append($"<x:row r=\"{rowIndex}\">");          // Début de ligne + ligne de recherche de la feuille
                        foreach (PolyColumn pc in pcs)
                        {
                            // Titles are HTML-encoded so that characters such as < and & stay
                            // valid XML; with withoutFormat the header cell uses style 0.
                            sbFile.Append($"<x:c r=\"{GetCellRef(colIndex, rowIndex)}\" s=\"{(withoutFormat ? 0 : indexFormat)}\" t=\"str\"><x:v>{WebUtility.HtmlEncode(pc.Title)}</x:v></x:c>");
                            // The loop stops once the end column is passed, so columns beyond
                            // endCell get no title.
                            if (++colIndex > endColumn) break;
                        }
                        sbFile.Append("</x:row>");

                        rowIndex++;

                    }

                    //
                    // 2) On insert la plage de cellules
                    //

                    int dtRowCount = dt.Rows.Count;
                    // __ArboView, when present, gives each row's tree depth through the length of
                    // its value, three characters per level.
                    bool isArbo = dt.Columns.Contains("__ArboView");

                    foreach (DataRow dr in dt.Rows)
                    {
                        // compte rendu
                        if (rowIndex % 1000 == 0) General.ShowMsg($"Export {rowIndex}/{dtRowCount}");

                        // Every row restarts at the first column of the range.
                        colIndex = startColumn;
                        // Only the first exported column gets the tree indentation.
                        Boolean firstCol = true;

                        // On regarde par référence si on a un enregistrement existant pour reprendre le format
                        rowOriOrNull = sheetData.Elements<Row>().FirstOrDefault(r => r.RowIndex != null && r.RowIndex == rowIndex);           // Recherche s'il exite un enregistrement dans la feuille

                        sbFile.Append("<x:row");                        // Début de ligne
                        // An existing row at this position serves as a template: its attributes
                        // and the cells left and right of the range are kept, and the cells inside
                        // the range are rebuilt.
                        if (rowOriOrNull == null)                 // S'il n'existe pas d'enregistrement on va en créer un
                        {
                            sbFile.Append($" r=\"{rowIndex}\"");
                            if (isArbo)
                            {
                                // The depth is length / 3 - 1, so a 3-character value is level 0
                                // and a 9-character value is level 2. Only levels above 0 write
                                // outlineLevel, which groups rows in spreadsheet applications.
                                int arboLevel = dr["__ArboView"].ToString()!.Length / 3 - 1;
                                if (arboLevel > 0) sbFile.Append($" outlineLevel =\"{(byte)arboLevel}\""); // niveau d'arbo
                            }

                            sbFile.Append('>');                      // fin de ligne
                        }
                        else                        // sinon on reprend les infos de la ligne recherchée comme modèle
                        {
                            // On met la position (r=) et les attributs (s=, spans="" ...)
                            XmlElement? record = General.GetXmlElementFromString(rowOriOrNull.OuterXml);
                            // The attributes come from a parse of the row's XML, r included, so
                            // the row keeps its position and its row-level settings.
                            if (record != null) for (int j = 0; j < record.Attributes.Count; j++) sbFile.Append($" {record.Attributes[j].Name}=\"{record.Attributes[j].Value}\"");
                            sbFile.Append('>');                      // fin de ligne

                            // Template cells in columns 1 to startColumn - 1 are written before
                            // the new cells, which keeps the cells in column order.
                            InsertCell(rowOriOrNull, 0, startColumn - 1, sbFile);                  // Insertion des cellules avant la plage

#pragma warning restore CS8602 // Déréférencement d'une éventuelle référence null.
                        }

                        //
                        // 2.1) Insertion de chaque cellule
                        //

                        foreach (PolyColumn pc in pcs)
                        {
                            // A column without a Field writes no cell, but colIndex still moves on
                            // so that later cells stay under their titles.
                            if (pc.Field != null)
                            {
                                string field = pc.Field;

                                // A Display written as "{name}" reads the value from the column
                                // "name" instead of Field. This only happens when the column
                                // "name" exists in the table.
                                if (pc.Display.StartsWith('{') && pc.Display.EndsWith('}'))  // C'est une formule sur chaine de caractère ou datatable
                                {
                                    string formula = pc.Display;
                                    // Strips the braces, so "{Total}" gives the column name
                                    // "Total".
                                    string fieldReplace = formula[1..^1];
                                    if (dr.Table.Columns.Contains(fieldReplace)) field = fieldReplace;
                                }

                                // Characters that XML does not allow are removed before the value
                                // is used anywhere else.
                                string value = SanitizeXmlString($"{dr[field]}");

                                // A value that starts with the RTF header is replaced by the text
                                // that PolyRTF.GetText returns.
                                if (value.StartsWith("{\\rtf1")) value = new PolyReport.PolyRTF(value).GetText();

                                /// Ajout d'indentition si on a une colonne arbo de caché
                                if (firstCol && isArbo) value = new string('.', 3 * (dr["__ArboView"].ToString()!.Length / 3 - 1)) + value;

                                // valueFor is the text as it would be displayed and is used only
                                // for the column width estimate.
                                string valueFor = value;

                                // For multi-line values only the first line counts toward the
                                // width. CR and LF both become one marker character and the text
                                // is split on it, so "ab\r\ncd" gives "ab".
                                if (value.Contains('\r') || value.Contains('\n')) valueFor = value.Replace("\r", "Ð").Replace("\n", "Ð").Split("Ð", StringSplitOptions.None)[0];

                                firstCol = false;

                                // The three flags record that neither an explicit value nor an
                                // inherited style was found for the fill, the font and the number
                                // format respectively.
                                bool backColor = false;
                                bool foreColor = false;
                                bool noNumberFormat = false;

                                uint fillId = 0;
                                uint fontId;
                                fontId = 0;
                                uint numberingFormatId;
                                uint cellFormatIndex = 0;
                                string celRef = GetCellRef(colIndex, rowIndex);

                                // After explicit values, styles are inherited in this order: from
                                // the template row's cell at the same reference, then from the
                                // template row, then from a Column definition.
                                var rowCelOriOrNull = rowOriOrNull?.Elements<Cell>().FirstOrDefault(c => c.CellReference == celRef);
                                // Only a Column element whose Min and Max both equal this column
                                // matches; a Column that spans several columns is not used.
                                var column = ws.Worksheet.GetFirstChild<Columns>()?.Elements<Column>().FirstOrDefault(c => (c.Min ?? 0) == colIndex && (c.Max ?? 0) == colIndex);

                                // The cell type follows the column's data type and not the look of
                                // the text.
                                string dataType = GetXlsStringDataType(pc.Dc, value);

                                // The s attribute and the closing > are added once the style has
                                // been resolved.
                                sbFile.Append($"<x:c r=\"{celRef}\" t=\"{dataType}\"");

                                // A null in the table leaves the value empty, so the cell is
                                // written with no value.
                                if (dataType == "b" && value != "") value = dr[field] is true ? "1" : "0";          // 1 ou 0, comme Excel l'écrit (LibreOffice lit "true" comme 0)

                                // Font, colors and format are computed from the DataRow, so they
                                // can differ from one row to the next.
                                PolyFont font = pc.Font(dr);
                                HexBinaryValue backColorCel = pc.BackColor(dr)!;            // Format de la couleur de fond
                                HexBinaryValue foreColorCel = pc.ForeColor(dr)!;            // Format de la couleur du texte

                                string format = pc.Format(dr) ?? "";       // Format HTML

                                if (dataType == "n")
                                {
                                    // Integer columns without a format get N0, which XlsFormat
                                    // turns into "#,#0".
                                    if (format == "" && $"{pc?.Dc?.DataType}".StartsWith("System.Int")) format = "N0";      // Pour les colonnes entières on met un format sans décimale

                                    // The code is translated into an Excel format code, and the
                                    // same string is then passed to double.ToString, where its
                                    // characters take their .NET custom meaning.
                                    format = XlsFormat(format);

                                    // valueFor holds the text as displayed, and is only used for
                                    // the width estimate. The stored value is written with a dot, whatever the culture.
                                    if (value != "") valueFor = Convert.ToDouble(value).ToString(format);                // Affichage avec les séparateurs de millier
                                    // For example 1234.5, read under a culture with a decimal
                                    // comma, is stored as "1234.5".
                                    if (value != "") value = Convert.ToDouble(value).ToString(System.Globalization.CultureInfo.InvariantCulture);
                                }

                                // si on a une date
                                if (dataType == "d")
                                {
                                    // On récupère le format du champs
                                    if (format == "" && value != "")
                                    {
                                        // Without a format, dates show day/month/two-digit year,
                                        // and the time is added only when it is not midnight. The
                                        // time part "14:30:15" has 8 characters and adds "
                                        // HH:mm:ss", while "14:30" adds " HH:mm".
                                        format = "dd/MM/yy";

                                        var aValue = value.Split(' ');
                                        if (aValue.Length > 1)
                                            if (aValue[1] != "00:00" && aValue[1] != "00:00:00") format += " HH:mm" + (aValue[1].Length > 5 ? ":ss" : "");  // 5 pour "00:00" et 8 pour "00:00:00"
                                    }
                                    else
                                    {
                                        // A one-letter format is a .NET standard date format and
                                        // is mapped to an explicit pattern; a letter missing from
                                        // the switch, and any longer format, stays as given.
                                        switch (format.Length)
                                        {
                                            case 1:
                                                switch (format[0])       // D, f, F, g, G, m, M, o, r, s, t, T, u, U, y, Y	 CyrDateTimePatterns 
                                                {
                                                    case 'd': format = "dd/MM/yyyy"; break;                   // CyrShortDate
                                                    case 'D': format = "dddd dd MMMM yyyy"; break;                    // CyrLongDate
                                                    case 'f': format = "dddd dd MMMM yyyy HH:mm"; break;              // CyrLongDatePattern
                                                    case 'F': format = "dddd dd MMMM yyyy HH:mm:ss"; break;           // CyrFullDateTimePattern
                                                    case 'g': format = "dd/MM/yy HH:mm"; break;                       // CyrGeneralPattern
                                                    case 'G': format = "dd/MM/yy HH:mm:ss"; break;                    // CyrGeneralLongTimePattern
                                                    case 'm': format = "dd MMMM"; break;                              // CyrMonthDayPattern
                                                    case 'M': format = "dd MMMM"; break;
                                                    case 'T': format = "HH:mm:ss"; break;                             // CyrLongTimePattern
                                                    case 'u': format = "yyyy-MM-dd HH:mm:ssZ"; break;                 // CyrUniversalSortableDateTimePattern	"yyyy'-'MM'-'dd HH':'mm':'ss'Z'"
                                                    case 'U': format = "dddd dd MMMM yyyy HH:mm:ssZ"; break;          // CyrUniversalFullDateTimePattern
                                                    case 'r': format = "ddd, dd MMM yyyy HH:mm:ss GMT"; break;        // CyrRFC1123Pattern	"ddd, dd MMM yyyy HH':'mm':'ss 'GMT'"
                                                    case 's': format = "yyyy-MM-ddTHH:mm:ss"; break;                  // CyrSortableDateTimePattern	"yyyy'-'MM'-'dd'T'HH':'mm':'ss" 
                                                    case 't': format = "HH:mm"; break;                                // CyrShortTimePattern
                                                    case 'y': format = "MMMM yyyy"; break;                            // CyrYearMonthPattern
                                                    case 'Y': format = "MMMM yyyy"; break;                            // CyrYearMonthPattern
                                                }
                                                break;
                                        }
                                    }

                                    if (value != "")
                                    {
                                        // valueFor uses the display format for the width estimate.
                                        valueFor = Convert.ToDateTime(value).ToString(format);
                                        // The stored value is ISO-style text with milliseconds,
                                        // whatever the display format.
                                        value = Convert.ToDateTime(value).ToString("yyyy-MM-ddTHH:mm:ss.fff");              // Format pour l'interpretation de la valeur
                                    }
                                }

                                if (!withoutFormat)
                                {
                                    // The fill is chosen in this order: the column's background
                                    // for this row, then the fill of the template cell's style, of
                                    // the template row's style, and of the Column's style. When
                                    // none applies, backColor is set.
                                    if (backColorCel != null)
                                    {
                                        // Colors are matched by their RGB text, so the same color
                                        // reuses the fill found or created earlier.
                                        int addColorAt = xpfills.IndexOf((string)backColorCel);
                                        if (addColorAt == -1)                         // Si on n'a pas déjà eu ce format on le rajoute aux styles
                                        {
                                            Fill fill = new(new PatternFill { PatternType = PatternValues.Solid });
                                            fill.PatternFill?.Append(new ForegroundColor() { Rgb = backColorCel });
                                            fills.Append(fill);

                                            fillId = (uint)(fills.ChildElements.Count - 1);

                                            xpfills.Add(backColorCel);
                                        }
                                        else fillId = (uint)addColorAt;
                                    }
                                    else if (rowCelOriOrNull != null && rowCelOriOrNull.StyleIndex != null) fillId = ((CellFormat)cellFormats.ChildElements[(int)rowCelOriOrNull.StyleIndex.Value])?.FillId ?? 0;
                                    else if (rowOriOrNull != null && rowOriOrNull.StyleIndex != null) fillId = ((CellFormat)cellFormats.ChildElements[(int)rowOriOrNull.StyleIndex.Value])?.FillId ?? 0;
                                    else if (column != null && column.Style != null) fillId = ((CellFormat)cellFormats.ChildElements[(int)column.Style.Value])?.FillId ?? 0;
                                    else backColor = true;

                                    // Gestion du format de fonte
                                    if (font.IsDefaultFont && pc != null  && foreColorCel == null)      // Si on le peut on utilise le format pris dans le staitc DataColumnHtml.DefaultHtmlPolyColumn
                                    {
                                        // With a default font and no text color the font is
                                        // inherited like the fill. Otherwise a font matching the
                                        // key is looked up, or created and registered.
                                        if (rowCelOriOrNull != null && rowCelOriOrNull.StyleIndex != null) fontId = ((CellFormat)cellFormats.ChildElements[(int)rowCelOriOrNull.StyleIndex.Value])?.FontId ?? 0;
                                        else if (rowOriOrNull != null && rowOriOrNull.StyleIndex != null) fontId = ((CellFormat)cellFormats.ChildElements[(int)rowOriOrNull.StyleIndex.Value])?.FontId ?? 0;
                                        else if (column != null && column.Style != null) fontId = ((CellFormat)cellFormats.ChildElements[(int)column.Style.Value])?.FontId ?? 0;
                                        else foreColor = true;
                                    }
                                    else
                                    {
                                        // Booleans format as True or False here, for example
                                        // "Arial;10;FF0000FF;True;False;False".
                                        string xpFont = $"{font.Name};{font.Size};{foreColorCel};{font.Bold};{font.Italic};{font.Underline}";
                                        int addFontAt = xpFonts.IndexOf(xpFont);

                                        if (addFontAt == -1)
                                        {
                                            Font f = new() { FontName = new FontName() { Val = font.Name }, FontSize = new FontSize() { Val = font.Size } };
                                            if (foreColorCel != null) f.Color = new Color() { Rgb = foreColorCel };       // Couleur du font
                                            if (font.Bold) f.Bold = new Bold();
                                            if (font.Italic) f.Italic = new Italic();
                                            if (font.Underline) f.Underline = new Underline();

                                            fonts.Append(f);
                                            fontId = (uint)(fonts.ChildElements.Count - 1);

                                            xpFonts.Add(xpFont);
                                        }
                                        else fontId = (uint)addFontAt;
                                    }

                                    // Gestion du format de données
                                    numberingFormatId = 0;

                                    // An explicit format wins. Otherwise the number format is
                                    // inherited like the fill, and when nothing applies
                                    // noNumberFormat is set.
                                    if (format != "")
                                    {
                                        // A format that starts with "aes", in any case, blanks the
                                        // cell's value and uses the general format id 0.
                                        if (format.StartsWith("aes", StringComparison.CurrentCultureIgnoreCase)) // AES on n'en tient pas compte
                                        {
                                            numberingFormatId = 0;
                                            value = "";
                                        }
                                        else
                                        {
                                            // An index in the key list is a position in
                                            // numberingFormats, so an existing format's id is read
                                            // from the element at that position.
                                            int addFormatAt = xpNumberingFormat.IndexOf(format);

                                            if (addFormatAt == -1)                         // Si on n'a pas déjà eu ce format on le rajoute aux styles
                                            {
                                                // Custom ids start at 164, after the built-in
                                                // formats.
                                                numberingFormatId = Math.Max(163u, numberingFormats.Elements<NumberingFormat>().Max(n => n.NumberFormatId?.Value) ?? 0) + 1;
                                                // With no custom formats the maximum is null, ??
                                                // turns it into 0, Math.Max gives 163 and the new id
                                                // is 164; when the highest existing id is 170, the
                                                // new id is 171.
                                                NumberingFormat numberingFormat = new()
                                                {
                                                    NumberFormatId = numberingFormatId,
                                                    FormatCode = format                 // Code HTML = Code type $, %, ou date
                                                };
                                                numberingFormats.Append(numberingFormat);

                                                xpNumberingFormat.Add(format);
                                            }
                                            else numberingFormatId = ((NumberingFormat)numberingFormats.ChildElements[addFormatAt]).NumberFormatId!;
                                        }
                                    }
                                    else if (rowCelOriOrNull != null && rowCelOriOrNull.StyleIndex != null) numberingFormatId = ((CellFormat)cellFormats.ChildElements[(int)rowCelOriOrNull.StyleIndex.Value])?.FormatId ?? 0;
                                    else if (rowOriOrNull != null && rowOriOrNull.StyleIndex != null) numberingFormatId = ((CellFormat)cellFormats.ChildElements[(int)rowOriOrNull.StyleIndex.Value])?.FormatId ?? 0;
                                    else if (column != null && column.Style != null) numberingFormatId = ((CellFormat)cellFormats.ChildElements[(int)column.Style.Value])?.FormatId ?? 0;
                                    else noNumberFormat = true;

                                    // Gestion de l'alignement et enregistrement du format de la cellule si son format n'existe pas déjà
                                    if (!backColor || !foreColor || !noNumberFormat)
                                    {
                                        // This block runs as soon as any one of fill, font or
                                        // number format was resolved. The key ties together fill,
                                        // font, both alignments, the wrap setting and the number
                                        // format, so cells with the same six values share one cell
                                        // format.
                                        string xfFormat = $"{fillId};{fontId};{pc?.HorizontalAlign};{pc?.VerticalAlign};{wrapText};{numberingFormatId}";        // Création d'un format unique, valeur de l'indexe "s"
                                        int addIndexAt = xpCellFormat.IndexOf(xfFormat);

                                        if (addIndexAt == -1)                         // Si on n'a pas déjà eu ce format on le rajoute aux styles
                                        {
                                            // Any HorizontalAlign other than center or right means
                                            // left, and any VerticalAlign other than center or
                                            // bottom means top.
                                            CellFormat cellFormat = new()
                                            {
                                                Alignment = new Alignment()
                                                {
                                                    Horizontal = (pc?.HorizontalAlign == "center" ? HorizontalAlignmentValues.Center : (pc?.HorizontalAlign == "right" ? HorizontalAlignmentValues.Right : HorizontalAlignmentValues.Left)),
                                                    Vertical = (pc?.VerticalAlign == "center" ? VerticalAlignmentValues.Center : (pc?.VerticalAlign == "bottom" ? VerticalAlignmentValues.Bottom : VerticalAlignmentValues.Top)),
                                                    WrapText = wrapText
                                                },
                                                FillId = fillId,
                                                FontId = fontId,
                                                NumberFormatId = numberingFormatId,
                                                BorderId = borderId,
                                                ApplyAlignment = true,
                                                ApplyBorder = true,
                                                ApplyFill = true,
                                                ApplyFont = true,
                                                ApplyNumberFormat = true
                                            };
                                            cellFormats.Append(cellFormat);
                                            cellFormatIndex = (uint)(cellFormats.ChildElements.Count - 1);
                                            xpCellFormat.Add(xfFormat);
                                        }
                                        else cellFormatIndex = (uint)addIndexAt;
                                    }
                                    else
                                    {
                                        // Nothing was resolved for this cell, so the template
                                        // cell's or template row's style index is reused, and 0
                                        // otherwise.
                                        if (rowCelOriOrNull != null && rowCelOriOrNull.StyleIndex != null) cellFormatIndex = rowCelOriOrNull.StyleIndex;
                                        else if (rowOriOrNull != null && rowOriOrNull.StyleIndex != null) cellFormatIndex = rowOriOrNull.StyleIndex;
                                        else cellFormatIndex = 0;

                                        // Pas de format particulier pour cette cellule
                                        if (withBorder && cellFormatIndex == 0) cellFormatIndex = cellFormatWithBorderId;

                                    }

                                    // The value of s is an index into cellFormats.
                                    sbFile.Append($" s=\"{cellFormatIndex}\"");                          // Position du format dans la feuille de style
                                }

                                sbFile.Append('>');

                                //
                                // on insert la valeur

                                if (value != "")
                                {
                                    // A multi-line value typed inlineStr goes inside an inline
                                    // string element, and every other value inside v; numbers and
                                    // dates were turned into invariant text above.
                                    if (dataType == "inlineStr") sbFile.Append($"<x:is><x:t>{WebUtility.HtmlEncode(value)}</x:t></x:is>");
                                    else sbFile.Append($"<x:v>{WebUtility.HtmlEncode(value)}</x:v>");

                                    if (!withoutFormat)
                                    {
                                        // The width estimate is characters × font size × 0.08,
                                        // capped at 50; for example 20 characters in an 11-point
                                        // font give 17.6.
                                        double nLarg = maxColumnWidth.TryGetValue(colIndex, out double size) ? size : 0;
                                        double actualSize = valueFor.Length * (((DocumentFormat.OpenXml.Spreadsheet.Font)fonts.ElementAt((int)fontId)).FontSize?.Val ?? 11) * 0.08;

                                        if (nLarg < actualSize)
                                            maxColumnWidth[colIndex] = Math.Min(actualSize, 50);
                                    }
                                }

                                sbFile.Append("</x:c>");

                                // Cells stop once the end column is passed, and the remaining
                                // PolyColumns are skipped.
                                if (++colIndex > endColumn) break;
                            }
                            else if (++colIndex > endColumn) break;             // La colonne sans champ garde sa place, comme son titre
                        }
                        // Template cells right of the range come after the new cells, which keeps
                        // the cells in column order.
                        if (rowOriOrNull != null) InsertCell(rowOriOrNull, endColumn + 1, 99999, sbFile);                  // Insertion des cellules après la plage

                        rowIndex++;
                        sbFile.Append("</x:row>");

                        // The loop stops after the end row even if table rows remain: with
                        // startCell "A1", endCell "C10" and a header, 9 data rows fit.
                        if (rowIndex > endRow) break;
                    }

                    //
                    // 3) on ajuste les largeurs

                    if (autoColumnWith)
                    {
                        // Only columns that received a non-empty value have a measured width; with
                        // withoutFormat nothing is measured and no Columns element is added.
                        Columns newColumns = new();
                        // Each measured column gets 3 extra width units. A Columns element is
                        // inserted just before the sheet data, where the schema wants it.
                        foreach (var (key, value) in maxColumnWidth) newColumns.Append(new Column { Min = (UInt32)key, Max = (UInt32)key, Width = value + 3, BestFit = true });
                        if (newColumns.ChildElements.Count > 0) ws.Worksheet.InsertBefore(newColumns, sheetData);
                    }

                    //
                    // 4) on insert les ligne restantes
                    for (int i = rowIndex; i <= endRow; i++)
                    {
                        // Range rows that the table did not reach are copied whole, attributes and
                        // every cell, when they exist in the sheet.
                        rowOriOrNull = sheetData.Elements<Row>().FirstOrDefault(r => r.RowIndex != null && r.RowIndex == i);           // Recherche s'il exite un enregistrement dans la feuille
                        if (rowOriOrNull != null)
                        {
                            sbFile.Append("<x:row");                        // Début de ligne + ligne de recherche de la feuille
                            var record = General.GetXmlElementFromString(rowOriOrNull.OuterXml);                // On met la position a. (r=) et les attributs (s=, spans="" ...)
                            if (record != null)
                                for (int j = 0; j < record.Attributes.Count; j++) sbFile.Append($" {record.Attributes[j].Name}=\"{record.Attributes[j].Value}\"");
                            sbFile.Append('>');                      // fin de ligne

                            // The column range 0 to 99999 takes every cell of the row.
                            InsertCell(rowOriOrNull, 0, 99999, sbFile);          // Insertion de toutes les cellules de la ligne
                            sbFile.Append("</x:row>");
                        }
                    }

                    //
                    // 5) on insert les ligne restantes après l'insertion
                    foreach (Row r in sheetData.Elements<Row>().Where(r => r.RowIndex != null && r.RowIndex > endRow)) sbFile.Append(r.OuterXml);


                    // Setting the inner XML discards every Row read above, which is why every row
                    // to keep was serialized into sbFile first.
                    sheetData.InnerXml = sbFile.ToString();
                    ws.Worksheet.Save();
                }
            }

            if (wbp.Workbook != null)
            {
                // Makes the opening application recalculate every formula, so formulas that refer
                // to the written cells show results based on the new data.
                wbp.Workbook.CalculationProperties = new CalculationProperties
                {
                    ForceFullCalculation = true,
                    FullCalculationOnLoad = true
                };
                wbp.Workbook.Save();
            }

        }

        // The elapsed time is reported after the using block has closed the document.
        General.ShowMsg($"Export terminé en {General.GetDifTimeSecond(timeDeb, DateTime.Now)}");
#pragma warning restore CS8602 // Déréférencement d'une éventuelle référence null.

    }
    /// <summary>
    /// Appends the XML of each cell of the row whose column lies in startColumn..endColumn,
    /// inclusive, in the row's own order. A reference that cannot be parsed reads as column 1, so
    /// such a cell is kept only when the range contains column 1.
    /// </summary>
    private static void InsertCell(Row row, int startColumn, int endColumn, StringBuilder sb)
    {
        foreach (Cell c in row.Elements<Cell>())
        {
            (int rowPos, int columnPos) = GetRowColumnFromCell($"{c.CellReference}");

            if (rowPos > 0 && columnPos >= startColumn && columnPos <= endColumn)                  // On évite les colonnes du datatable qui sont comprises dans le modèle mais pas dans la boucle
                sb.Append(c.OuterXml);
        }
    }
    /// <summary>
    /// Sets the print area, and optionally the repeated title rows, of one sheet as workbook
    /// defined names, then applies margins and a landscape page fitted to one page width. printArea
    /// and printTitleRow are references without a sheet name, such as "$A$1:$F$40" and "$1:$1"; the
    /// quoted sheet name is put in front here.
    /// </summary>
    public static void AdjustPrint(string xlsFile, string sheetName, string printArea, string printTitleRow)
    {
        using SpreadsheetDocument spreadsheetDocument = SpreadsheetDocument.Open(xlsFile, true);

        if (spreadsheetDocument.WorkbookPart == null) return;

        WorksheetPart wsPart = GetWorksheetPartByName(spreadsheetDocument.WorkbookPart, sheetName);
        if (wsPart == null) return;

        // Existing defined names are kept and the new ones are appended; when the workbook had
        // none, a new collection is attached below.
        DefinedNames definedNames = spreadsheetDocument.WorkbookPart.Workbook?.DefinedNames ?? new DefinedNames();

        // Quotes in the sheet name are doubled and the name is wrapped in quotes, so Q'1 becomes
        // 'Q''1'!.
        string sheetRef = $"'{sheetName.Replace("'", "''")}'!";
        DefinedName definedName = new() { Name = "_xlnm.Print_Area", Text = sheetRef + printArea };
        definedNames.AppendChild(definedName);

        if (printTitleRow != "")
        {
            definedName = new DefinedName() { Name = "_xlnm.Print_Titles", Text = sheetRef + printTitleRow };
            definedNames.AppendChild(definedName);
        }

        if (spreadsheetDocument.WorkbookPart.Workbook != null) spreadsheetDocument.WorkbookPart.Workbook.DefinedNames = definedNames;

        Worksheet? worksheet = wsPart.Worksheet;
        if (worksheet == null) return;

        PageMargins pageMargins = new() { Left = 0.7, Right = 0.7, Top = 0.75, Bottom = 0.75, Header = 0.3, Footer = 0.3 };
        if (worksheet.GetFirstChild<PageMargins>() is PageMargins oldMargins) worksheet.ReplaceChild(pageMargins, oldMargins);
        else worksheet.AddChild(pageMargins);                   // à sa place dans la feuille, avant l'entête/pied de page et les dessins

        // FitToHeight 0 lets the page count grow downward without limit while the width is scaled
        // to one page.
        PageSetup pageSetup = new() { Orientation = OrientationValues.Landscape, FitToWidth = 1, FitToHeight = 0, PaperSize = 9 };     // A4
        // Any old PageSetup is removed and the new one is placed right after the margins, the
        // order the worksheet schema requires.
        worksheet.GetFirstChild<PageSetup>()?.Remove();
        worksheet.InsertAfter(pageSetup, pageMargins);
        (worksheet.SheetProperties ??= new SheetProperties()).PageSetupProperties = new PageSetupProperties { FitToPage = true };      // sans cela FitToWidth est ignoré

        Workbook? workbook = spreadsheetDocument.WorkbookPart.Workbook;
        if (workbook == null) return;
        workbook.Save();
    }
    /// <summary>
    /// Builds the minimal parts a new package needs: a workbook with one empty sheet named Sheet1,
    /// and a styles part from CreateStylesheet. The sheet is linked to its part through the
    /// relationship id that GetWorksheetPartByName follows later.
    /// </summary>
    private static WorkbookPart CreateWorkBook(SpreadsheetDocument xls)
    {
        WorkbookPart wbp;
        WorksheetPart wsp;

        wbp = xls.AddWorkbookPart();
        wbp.Workbook = new Workbook();

        wsp = wbp.AddNewPart<WorksheetPart>();
        wsp.Worksheet = new Worksheet(new SheetData());

        WorkbookStylesPart styleParts = wbp.AddNewPart<WorkbookStylesPart>();
        styleParts.Stylesheet = CreateStylesheet();
        styleParts.Stylesheet.Save();

        Sheets sheets = wbp.Workbook.AppendChild(new Sheets());
        Sheet sheet = new() { Id = wbp.GetIdOfPart(wsp), SheetId = 1, Name = "Sheet1" };
        sheets.Append(sheet);

        return wbp;

    }
    /// <summary>
    /// Turns a .NET-style numeric format into an Excel format code. p, c and n followed by a digit
    /// count give a thousands pattern with that many decimals, adding % for p and € for c, and p
    /// always gets two decimals. In custom patterns the leading 0 . # , characters are kept and the
    /// rest becomes quoted literal text. "N2" gives "#,#0.00", "C0" gives "#,#0€" and "0.0 kg"
    /// gives #,##0.0" kg".
    /// </summary>
    private static string XlsFormat(string format)
    {
        if (format == null || format == "") return "#,0.00"; // Format par défaut pour les nombres
        List<char> aNumber = ['p', 'c', 'n'];
        format = format.ToLower();

        // n* shows up to six decimals without forcing any.
        if (format == "n*") return "#,0.######";

        char first = format[0];
        string retour = "";

        if (first == 'p') format = "p2";

        if (aNumber.Contains(first))
        {
            // When the rest is not a number iFormat stays 0, so "N" alone gives no decimals.
            int.TryParse(format.Substring(1), out int iFormat);
            retour = "#,#0";
            if (iFormat > 0) retour += "." + new string('0', iFormat); // Ajoute des zéros après le point décimal
            if (first == 'p') retour += "%"; // Ajoute le symbole de pourcentage
            else if (first == 'c') retour += "€"; // Ajoute le symbole de monnaie
        }
        else
        {
            // A pattern that starts with "0." gains thousands grouping, so "0.00" becomes
            // "#,##0.00".
            if (format.StartsWith("0.")) format = "#,##0" + format[1..]; // Ajoute un format pour les milliers
            List<char> aColCode = ['0', '.', '#', ','];
            for (int i = 0; i < format.Length; i++)
                if (aColCode.Contains(format[i])) retour += format[i]; // On ajoute le format HTML
                else
                {
                    retour = retour + "\"" + format[i..] + "\""; // On ajoute chaque caractère tel quel, sauf les chiffres
                    break;
                }
        }

        if (retour == "") retour = "#,#.00";

        return retour;
    }
    /// <summary>
    /// Keeps only the chars that XmlConvert.IsXmlChar accepts, checked one UTF-16 char at a time; a
    /// control character such as U+0001 is dropped while tab and line feed stay.
    /// </summary>
    public static string SanitizeXmlString(string s)
    {
        if (s == "") return s;

        StringBuilder sb = new StringBuilder(s.Length);
        foreach (char c in s)
            if (XmlConvert.IsXmlChar(c)) sb.Append(c); // 👈 Ne garde que les caractères valides

        return sb.ToString();
    }
    /// <summary>
    /// The first element of each collection is the default that style 0 points to. Fills holds two
    /// elements, so in a new workbook the fills added later get ids from 2 upward.
    /// </summary>
    private static Stylesheet CreateStylesheet() => new(
        new Fonts(new Font(new FontSize() { Val = 11 }, new Color { Rgb = "FF000000" }, new FontName { Val = "Calibri" })),
        new Fills(new Fill(new PatternFill { PatternType = PatternValues.None}), new Fill(new PatternFill { PatternType = PatternValues.None })),
        new Borders(new Border()),
        new CellFormats(new CellFormat())
    );
    /// <summary>
    /// Returns the part of the sheet with this name, else the part of the first sheet, and null
    /// when the workbook has no sheet or the sheet has no relationship id.
    /// </summary>
    private static WorksheetPart GetWorksheetPartByName(WorkbookPart wbp, string sheetName)
    {
        var sheet = wbp.Workbook?.Descendants<Sheet>()?.FirstOrDefault(s => s.Name == sheetName) ?? wbp.Workbook?.Descendants<Sheet>()?.FirstOrDefault();
        if (sheet == null) return null;
        if (sheet.Id == null) return null;

        return (WorksheetPart)wbp.GetPartById($"{sheet.Id}");
    }
    /// <summary>
    /// Splits an A1 reference into 1-based (row, column): its letters give the column in base 26
    /// with A = 1, and its digits give the row. "AB12" gives (12, 28), since B counts 2 and A adds
    /// 1 × 26. A "$" sign is ignored, and any failure, such as a reference without digits, gives
    /// (1, 1).
    /// </summary>
    internal static (int, int) GetRowColumnFromCell(string cellReference)
    {
        try
        {
            // Extraire la colonne en lettres
            string columnPartLetter = new string(cellReference.Where(c => char.IsLetter(c)).ToArray());

            // Extraire la ligne en chiffres
            string rowPartNumber = new string(cellReference.Where(c => char.IsDigit(c)).ToArray());

            // Convertir la colonne en numéro
            int columnNumber = 0;
            int factor = 1;

            // on calcul la colonne à partir des lettres
            foreach (char c in columnPartLetter.Reverse())
            {
                columnNumber += (c - 'A' + 1) * factor;
                factor *= 26;
            }

            // Retourner le résultat sous forme de tuple (ligne, colonne)
            return (int.Parse(rowPartNumber), columnNumber);
        }
        catch { return (1, 1); }
    }
    /// <summary>
    /// Inverse of GetRowColumnFromCell. Subtracting one before each letter gives bijective base 26,
    /// so 26 gives Z and 27 gives AA. Column 28 on row 3 gives "AB3", or "$AB$3" with withDollar,
    /// and a column of 0 or less gives only the row number.
    /// </summary>
    public static string GetCellRef(int columnIndex, int rowIndex, bool withDollar = false)
    {
        string columnRef = "";
        while (columnIndex > 0)
        {
            columnIndex--;
            char letter = (char)('A' + columnIndex % 26);
            columnRef = letter + columnRef;
            columnIndex /= 26;
        }
        return (withDollar?"$":"") + columnRef + (withDollar ? "$" : "") + $"{rowIndex}";
    }
    /// <summary>
    /// Maps the column type to the cell's t attribute: int, double and decimal give n, DateTime
    /// gives d and bool gives b. Any other type, long included, gives inlineStr when the text
    /// contains a line feed and str otherwise, and a missing column gives str.
    /// </summary>
    private static string GetXlsStringDataType(DataColumn? dc, string value)
    {
        if (dc == null) return "str"; // Par défaut, on considère que c'est une chaîne de caractères
        if (dc.DataType == typeof(int) || dc.DataType == typeof(double) || dc.DataType == typeof(decimal))
            return "n"; // Nombre
        if (dc.DataType == typeof(DateTime))
            return "d"; // Date
        if (dc.DataType == typeof(bool))
            return "b"; // Booléen
        if (value.Contains('\n'))
            return "inlineStr";

        return "str"; // Par défaut, on retourne "str" pour les chaînes de caractères
    }
}
