/*
 * Writes the rows of a DataTable into one worksheet of an Open XML spreadsheet file, creating the
 * file with a single empty sheet when it is missing. InsertData opens the package, finds the sheet
 * and stylesheet, and clears the target range while remembering each removed cell's style index.
 * It then writes an optional header row and one worksheet row per DataRow, leaving out columns
 * whose names start with "__". For each data cell it merges the remembered style's colours and
 * font into a PolyCellFormat, reuses a matching CellFormat or appends a new fill, font and format.
 * The helpers convert between A1 references and numbers and keep rows and cells in ascending
 * order.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace PridaRen
{
    /// <summary>
    /// Holds no state; each InsertData call opens the file, writes to it and disposes the package
    /// before returning.
    /// </summary>
    public static class XlsExport
    {
        /// <summary>
        /// Tabelle mit allen Zeilen in XLS oder XLSX einfügen
        /// </summary>
        /// <param name="xlsFile">XLS-/XLSX-Datei</param>
        /// <param name="dt">Tabelle</param>
        /// <param name="sheetName">Name des Tabellenblatts</param>
        /// <param name="startCell">Startzelle: Default=A1 = oben links</param>
        /// <param name="endCell">Endzelle des Bereichs, dessen vorhandene Zellen ersetzt werden. Wenn leer, wird sie aus dt ermittelt</param>
        /// <param name="withColumnHeader">Spaltenüberschriften ausgeben</param>
        public static void InsertData(
            string xlsFile, DataTable dt, string sheetName, 
            string startCell, string endCell, bool withColumnHeader)
        {
            // A missing file is first created with one empty sheet named sheetName, so the Open
            // call below always finds a file.
            if (File.Exists(xlsFile) == false)
            {
                CreateXlsWorkBook(xlsFile, sheetName);
            }

            using (SpreadsheetDocument spd = SpreadsheetDocument.Open(xlsFile, true))
            {
                if (spd.WorkbookPart != null)
                {
                    WorkbookPart wbp = spd.WorkbookPart;
                    // Falls back to the first sheet when no sheet has this name, so data can land
                    // in an existing sheet under another name.
                    WorksheetPart? wksp = GetWorksheetPartByName(wbp, sheetName);
                    int ri = 0;
                    // Adds a styles part and a minimal stylesheet when the workbook has none, so
                    // the style lookups below have fonts, fills and formats to index.
                    Stylesheet? sts = GetStyleSheet(wbp);

                    if (sts != null)
                    {
                        // Note the order: the tuple is (row, column), so "C5" gives sri = 5 and
                        // sci = 3.
                        var (sri, sci) = GetRowColumnFromCell(startCell);

                        // Endzelle nicht angegeben, ermitteln
                        if (endCell == "")
                        {
                            // Hilfsspalten sind enthalten (SP259), deshalb ohne Hilfsspalten zählen
                            int cc = 0; foreach(DataColumn dc in dt.Columns) { if (!dc.ColumnName.StartsWith("__")) cc++; }

                            // Example: start "B2", three visible columns and four rows with a
                            // header give column 2 + 3 - 1 = 4 and row 2 + 4 - 0 = 6, so "D6":
                            // header in row 2, data in rows 3 to 6. Without a header the end is
                            // "D5", with data in rows 2 to 5.
                            endCell = GetCellRef(sci + cc - 1, sri + dt.Rows.Count - (withColumnHeader ? 0 : 1));
                        }
                        // The range from start to end cell is cleared below, so an explicit
                        // endCell can clear more or less than the data covers.
                        var (eri, eci) = GetRowColumnFromCell(endCell);

                        if (wksp != null && sts != null)
                        {
                            SheetData? shd = wksp.Worksheet.GetFirstChild<SheetData>();
                            // Maps the reference of each removed cell, such as "C4", to its style
                            // index, so new cells at the same place can keep the old colours and
                            // font.
                            Dictionary<string, UInt32> savedStyles = new Dictionary<string, uint>();
                            // Counts the "__" columns skipped so far; subtracting it packs the
                            // visible columns to the left without gaps.
                            int offs = 0;
                            // With no SheetData element nothing is written or saved.
                            if (shd != null)
                            {
                                // alte Spaltübereinträge entfernen und StyleIndex retten
                                for (int r = sri; r <= eri; r++)
                                {
                                    // Rows are matched by RowIndex; a row missing here has no
                                    // cells to clear.
                                    Row? ers = shd.Elements<Row>().FirstOrDefault(rw => rw.RowIndex != null && rw.RowIndex == (uint)r);
                                    for (int ci = sci; ci <= eci; ci++)
                                    {
                                        var cellReference = GetCellRef(ci, r);
                                        // Cells are matched by their exact reference string, so a
                                        // cell without a reference is never removed.
                                        Cell? er = ers != null ? ers.Elements<Cell>().FirstOrDefault(c => (c.CellReference == cellReference)) : null;
                                        if (er != null && ers != null)
                                        {
                                            // A removed cell without a StyleIndex is recorded as
                                            // 0, the default format, which later counts as no
                                            // saved style.
                                            savedStyles.Add(cellReference, (er.StyleIndex != null) ? er.StyleIndex : 0);
                                            ers.RemoveChild(er);
                                        }
                                    }
                                }

                                // Spaltenüberschrift
                                if (withColumnHeader)
                                {
                                    // The header goes into the start row itself; the data rows
                                    // then begin one row lower.
                                    var r = GetOrCreateRow(shd, sri);
                                    for (int ci = 0; ci < dt.Columns.Count; ci++)
                                    {
                                        // The header loop runs over every DataTable column; offs
                                        // grows on each "__" column so the next visible header
                                        // lands right after the previous one.
                                        string colName = dt.Columns[ci].ColumnName ?? "";
                                        if (!colName.StartsWith("__"))
                                        {
                                            // Hilfsspalten (z.B. für SP267 Farbgruppen) nicht anzeigen
                                            var c = GetOrCreateCell(r, sci + ci - offs);
                                            // Headers are always written as plain strings,
                                            // whatever the column type.
                                            c.DataType = CellValues.String;
                                            c.CellValue = new CellValue(colName);
                                        }
                                        else offs++;
                                    }
                                }

                                // Tabelleninhalte füllen
                                foreach (DataRow drw in dt.Rows)
                                {
                                    // ri counts DataRows, so row k (from 0) goes to sheet row sri
                                    // + k, or sri + k + 1 below a header.
                                    var r = GetOrCreateRow(shd, sri + ri + (withColumnHeader ? 1 : 0));

                                    // offs is reset per row because each row counts the skipped
                                    // helper columns again from the left.
                                    offs = 0;
                                    for (int ci = 0; ci < dt.Columns.Count; ci++)
                                    {
                                        string colName = dt.Columns[ci].ColumnName ?? "";
                                        if (!colName.StartsWith("__")) // Hilfsspalten (z.B. für SP267) nicht exportieren
                                        {
                                            // Example: start column 2, helper column at index 1,
                                            // visible column at index 2: 2 + 2 - 1 = 3, so it
                                            // lands in column C next to the column at index 0 in
                                            // B.
                                            string cellReference = GetCellRef(ci + sci - offs, ri + sri + (withColumnHeader ? 1 : 0)); 
                                            // pcf carries the text and the colour, font and
                                            // alignment settings for this value; the code below
                                            // reads and overwrites them before choosing the style.
                                            PolyCellFormat pcf = new PolyCellFormat(drw, colName, null);                                   
                                            Cell c = new Cell()
                                            {
                                                CellReference = cellReference,
                                                DataType = GetXlsDataType(dt.Columns[ci]),
                                                CellValue = drw[ci] switch { DBNull => null, bool b => new CellValue(b ? "1" : "0"), DateTime d => new CellValue(d), decimal m => new CellValue(m), double d => new CellValue(d), int i => new CellValue(i), _ => new CellValue(Export.XlsExport.SanitizeXmlString(pcf.Value)) },
                                                StyleIndex = savedStyles.TryGetValue(cellReference, out UInt32 v) ? v : 0
                                            };

                                            // vorhandenen StyleIndex (SP267 Fehler wegfärben) holen und in den Zellen-Poly-Format zurückschreiben
                                            if (c.StyleIndex > 0 && sts.CellFormats != null && sts.Fills != null)
                                            {
                                                // StyleIndex is a position in CellFormats, so
                                                // ElementAt throws when the saved index is past the
                                                // end of the list.
                                                CellFormat sfmt = (CellFormat)sts.CellFormats.ElementAt((int)c.StyleIndex.Value);
                                                // A background from pcf wins; only without one is
                                                // the old fill colour taken.
                                                if (pcf.BackColor == null && sfmt.FillId != null)
                                                {
                                                    Fill fl = (Fill)sts.Fills.ElementAt((int)sfmt.FillId.Value);
                                                    // Farbe FillId 3.11 von Fill image übernehmen (Pattern Fill!)
                                                    ForegroundColor fc = (fl.PatternFill?.ForegroundColor != null) ? fl.PatternFill.ForegroundColor : new ForegroundColor();
                                                    // The colour kinds are tried in the order RGB, theme
                                                    // with tint, indexed; only the first one present is
                                                    // copied.
                                                    if (fc.Rgb != null) pcf.BackColor = fc.Rgb;
                                                    else if (fc.Theme != null)
                                                    {
                                                        pcf.BackColorTheme = fc.Theme;
                                                        pcf.BackColorThemeTint = fc.Tint?.Value;
                                                    }
                                                    else if (fc.Indexed != null) pcf.BackColorIndexed = fc.Indexed;

                                                }

                                                // Schriftfarbe FontId 1.3
                                                if (sts.Fonts != null && sfmt.FontId != null)
                                                {
                                                    // FontId indexes the Fonts list in the same way as
                                                    // FillId indexes Fills.
                                                    Font ft = (Font)sts.Fonts.ElementAt((int)sfmt.FontId.Value);
                                                    // As for the fill, the old font colour is used only
                                                    // when pcf has no foreground colour, with RGB before
                                                    // theme before indexed.
                                                    if (pcf.ForeColor == null && ft.Color != null)
                                                    {
                                                        if (ft.Color.Rgb != null) pcf.ForeColor = ft.Color.Rgb;
                                                        else if (ft.Color.Theme != null)
                                                        {
                                                            pcf.ForeColorTheme = ft.Color.Theme;
                                                            pcf.ForeColorThemeTint = ft.Color.Tint?.Value;
                                                        }
                                                        else if (ft.Color.Indexed != null) pcf.ForeColorIndexed = ft.Color.Indexed;
                                                    }

                                                    // 11 and "Arial" match the default font built in
                                                    // GetStyleSheet; only while pcf still holds these
                                                    // values are the old font's size and name taken.
                                                    if (pcf.FontSize == 11 && ft.FontSize != null)
                                                    {
                                                        pcf.FontSize = ft.FontSize.Val ?? pcf.FontSize;
                                                    }
                                                    if (pcf.FontName == "Arial" && ft.FontName != null)
                                                    {
                                                        pcf.FontName = $"{ft.FontName.Val}";
                                                    }
                                                    // Bold and italic are taken from the old font when
                                                    // their element is present, regardless of its value.
                                                    if (!pcf.FontBold && ft.Bold != null)
                                                    {
                                                        pcf.FontBold =  true;
                                                    }
                                                    if (!pcf.FontItalic && ft.Italic != null)
                                                    {
                                                        pcf.FontItalic = true;
                                                    }
                                                    if (!pcf.FontUnderline && ft.Underline != null)
                                                    {
                                                        // Underline is true unless the old element's Val is
                                                        // written as "none"; an element without Val also
                                                        // gives true.
                                                        pcf.FontUnderline = $"{ft.Underline.Val}" != "none";
                                                    }
                                                }
                                            }

                                            // A result of 0 leads to a new format below, so a
                                            // match with the format at position 0 also ends in a
                                            // new one.
                                            UInt32 styleIndex = FindExistingCellFormat(sts, pcf);
                                            if (styleIndex == 0 && sts.Fills != null && sts.Fonts != null && sts.CellFormats != null)
                                            {
                                                // Each new format gets its own solid fill and font,
                                                // appended to the end of their lists, so their ids
                                                // are the last positions.
                                                Fill fill = new Fill(
                                                    new PatternFill() { PatternType = PatternValues.Solid }
                                                );

                                                if (fill.PatternFill != null)
                                                {
                                                    ForegroundColor fc = new ForegroundColor();
                                                    if (pcf.BackColor != null) fc.Rgb = pcf.BackColor;
                                                    else if (pcf.BackColorTheme != null)
                                                    {
                                                        fc.Theme = pcf.BackColorTheme;
                                                        fc.Tint = pcf.BackColorThemeTint ?? 0;
                                                    }
                                                    else if (pcf.BackColorIndexed != null) fc.Indexed = pcf.BackColorIndexed;
                                                    else fc.Rgb = "FFFFFFFF";
                                                    fill.PatternFill.Append(fc);
                                                }
                                                sts.Fills.Append(fill);

                                                Font font = new Font()
                                                {
                                                    FontName = new FontName() { Val = pcf.FontName },
                                                    FontSize = new FontSize() { Val = pcf.FontSize }
                                                };

                                                DocumentFormat.OpenXml.Spreadsheet.Color fontColor = new DocumentFormat.OpenXml.Spreadsheet.Color();
                                                if (pcf.ForeColor != null) fontColor.Rgb = pcf.ForeColor;
                                                else if (pcf.ForeColorTheme != null)
                                                {
                                                    fontColor.Theme = pcf.ForeColorTheme;
                                                    fontColor.Tint = pcf.ForeColorThemeTint ?? 0;
                                                }
                                                else if (pcf.ForeColorIndexed != null) fontColor.Indexed = pcf.ForeColorIndexed;
                                                else fontColor.Rgb = "FF000000";
                                                font.Color = fontColor;

                                                if (pcf.FontBold) font.Bold = new Bold();
                                                if (pcf.FontItalic) font.Italic = new Italic();
                                                if (pcf.FontUnderline) font.Underline = new Underline();
                                                sts.Fonts.Append(font);

                                                // FillId and FontId are the counts minus one, which
                                                // point at the fill and font appended just above.
                                                sts.CellFormats.Append(new CellFormat()
                                                {
                                                    FillId = (uint)sts.Fills.ChildElements.Count - 1,
                                                    FontId = (uint)sts.Fonts.ChildElements.Count - 1,
                                                    NumberFormatId = 0,                 // format "Standard", lu par FindExistingCellFormat
                                                    Alignment = new DocumentFormat.OpenXml.Spreadsheet.Alignment()
                                                    {
                                                        WrapText = true,
                                                        Horizontal = pcf.HorizontalAlign == "center" ? HorizontalAlignmentValues.Center :
                                                            pcf.HorizontalAlign == "right" ? HorizontalAlignmentValues.Right : HorizontalAlignmentValues.Left,
                                                        Vertical = pcf.VerticalAlign == "middle" ? VerticalAlignmentValues.Center :
                                                            pcf.VerticalAlign == "bottom" ? VerticalAlignmentValues.Bottom : VerticalAlignmentValues.Top
                                                    },
                                                    ApplyFill = true,
                                                    ApplyFont = true
                                                });
                                                // The new format is last in CellFormats, so its
                                                // index is the count minus one; the next cell with
                                                // the same settings finds it through
                                                // FindExistingCellFormat.
                                                styleIndex = (uint)sts.CellFormats.ChildElements.Count - 1;
                                                sts.Save();
                                            }
                                            // This replaces the saved style index set in the
                                            // initializer; the cell always ends up with the chosen
                                            // or new format.
                                            c.StyleIndex = styleIndex;
                                            // Cells go before the first cell to their right, so
                                            // the row stays in column order.
                                            r.InsertBefore(c, r.Elements<Cell>().FirstOrDefault(x => x.CellReference != null && GetRowColumnFromCell($"{x.CellReference}").Item2 > ci + sci - offs));
                                        }
                                        else offs++;
                                    }

                                    // Advances once per DataRow, including rows whose columns are
                                    // all helper columns.
                                    ri++;
                                }
                                wbp.Workbook.Save();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scans CellFormats in order and returns the position of the first format whose fill
        /// colour, font colour, font name, size, bold, italic, underline and alignment all equal
        /// pcf; ri counts every entry, including ones skipped for missing ids, so it stays equal to
        /// the position. It returns 0 when nothing matches or when any of the three lists is
        /// missing.
        /// </summary>
        private static UInt32 FindExistingCellFormat(Stylesheet sts, PolyCellFormat pc)
        {
            if (sts.CellFormats != null && sts.Fills != null && sts.Fonts != null)
            {
                UInt32 ri = 0;

                foreach (CellFormat cf in sts.CellFormats.Cast<CellFormat>())
                {
                    if (cf.FillId != null && cf.FontId != null && cf.NumberFormatId != null)
                    {
                        // FillId and FontId are used as positions in Fills and Fonts, so ids
                        // beyond the list end throw.
                        Fill fl = (Fill)sts.Fills.ElementAt((int)cf.FillId.Value);
                        Font fnt = (Font)sts.Fonts.ElementAt((int)cf.FontId.Value);
                        // Only RGB colours are compared; a theme or indexed colour gives a null
                        // Rgb on both sides and matches any other non-RGB colour. With no colour
                        // at all, the format made below holds white on black.
                        if (fl.PatternFill?.ForegroundColor?.Rgb?.Value == (pc.BackColor?.Value ?? ((pc.BackColorTheme ?? pc.BackColorIndexed) == null ? "FFFFFFFF" : null)) &&
                            fnt.Color?.Rgb?.Value == (pc.ForeColor?.Value ?? ((pc.ForeColorTheme ?? pc.ForeColorIndexed) == null ? "FF000000" : null)))
                        {
                            // Bold, italic and underline are set by the presence of their element,
                            // as they are written below.
                            if (fnt.FontName?.Val?.Value == pc.FontName && fnt.FontSize?.Val?.Value == pc.FontSize &&
                                (fnt.Bold != null) == pc.FontBold && (fnt.Italic != null) == pc.FontItalic &&
                                (fnt.Underline != null) == pc.FontUnderline &&
                                $"{cf.Alignment?.Horizontal}" == pc.HorizontalAlign && $"{cf.Alignment?.Vertical}" == pc.VerticalAlign)
                            {                                 
                                // Example: if only the third format (position 2) matches, ri has
                                // been increased twice and 2 is returned.
                                return ri;
                            }
                        }
                    }
                    ri++;
                }
            }

            // 0 is also the position of the default format, so callers cannot tell "no match" from
            // a match at position 0.
            return 0;
        }

        /// <summary>
        /// Returns the workbook's stylesheet, creating the styles part and a minimal stylesheet
        /// when either is missing.
        /// </summary>
        private static Stylesheet? GetStyleSheet(WorkbookPart wbp)
        {
            // After AddNewPart the check below finds the new part, so the else branch is reached
            // only if the part still cannot be read.
            if (wbp.WorkbookStylesPart == null) wbp.AddNewPart<WorkbookStylesPart>();
            if (wbp.WorkbookStylesPart != null)
            {
                Stylesheet? sts = wbp.WorkbookStylesPart.Stylesheet;
                if (sts == null) // kann noch nicht vorhanden sein, dann neu erzeugen
                {
                    // The new sheet holds one font (Arial 11, black), one solid white fill, one
                    // empty border, one cell style format and one cell format 0 joining font 0 and
                    // fill 0.
                    sts = new Stylesheet(
                        new Fonts(
                            new Font(
                                new FontSize() { Val = 11 },
                                new DocumentFormat.OpenXml.Spreadsheet.Color() { Rgb = "FF000000" },
                                new FontName() { Val = "Arial" }
                            )
                        ),
                        new Fills(
                            new Fill(
                                new PatternFill() {
                                    PatternType = PatternValues.Solid,
                                    ForegroundColor  = new ForegroundColor() { Rgb = "FFFFFFFF" }
                                }
                            )
                        ),
                        new Borders(new Border()),
                        new CellStyleFormats(new CellFormat()),
                        new CellFormats(
                            new CellFormat()
                            {
                                FontId = 0,
                                FillId = 0,
                                NumberFormatId = 0,
                                ApplyFont = true,
                                ApplyFill = true
                            }
                        )
                    );
                    wbp.WorkbookStylesPart.Stylesheet = sts;
                    // Saved at once so the styles part holds this stylesheet even if no cell
                    // format is added later.
                    wbp.WorkbookStylesPart.Stylesheet.Save();
                }
                return sts;
            }
            else
            {
                return null;
            }
        }
        private static WorksheetPart? GetWorksheetPartByName(WorkbookPart wbp, string sheetName)
        {
            // The second search runs only when no sheet has the name, and returns the first sheet
            // in document order.
            var Sheet = wbp.Workbook.Descendants<Sheet>()?.FirstOrDefault(s => s.Name == sheetName) ?? // ... mit Name suchen ...
                wbp.Workbook.Descendants<Sheet>()?.FirstOrDefault(); // ... ansonsten nehmen wir das erste Tabellenblatt

            if (Sheet == null) // kann nicht sein, es muss ein Tabellenblatt enthalten sein
            {
                return null;
            }

            if (Sheet.Id == null) // kann theoretisch nicht sein
            {
                return null;
            }

            // Sheet.Id is the relationship id linking the sheet entry in the workbook to its
            // worksheet part.
            return (WorksheetPart)wbp.GetPartById($"{Sheet.Id}");    
        }
        /// <summary>
        /// Letters and digits are read independently of their positions, and letters are counted as
        /// upper case from 'A' = 1. Example: "AB12" gives B = 2, then A = 1 × 26, so column 28, and
        /// row 12, returned as (12, 28). A reference without digits makes int.Parse throw.
        /// </summary>
        private static (int,int) GetRowColumnFromCell(string cellReference) // A1 -> (1,1)
        {
            string col = new string(cellReference.Where(c => char.IsLetter(c)).ToArray());
            string row = new string(cellReference.Where(c => char.IsDigit(c)).ToArray());

            int columnIndex = 0;
            int factor = 1;
            foreach (char c in col.Reverse())
            {
                columnIndex += ((int)c - 65 + 1) * factor;
                factor *= 26;
            }
                
            int rowIndex = int.Parse(row);

            return (rowIndex, columnIndex);
        }
        /// <summary>
        /// A new row goes before the first row below it, so rows stay in order.
        /// </summary>
        private static Row GetOrCreateRow(SheetData shd, int rowIndex)
        {
            // The first row with this RowIndex is reused, so existing cells in it stay unless
            // replaced.
            Row? r = shd.Elements<Row>().FirstOrDefault(r => r.RowIndex != null && r.RowIndex == (UInt32)rowIndex);
            if (r == null)
            {
                r = new Row() { RowIndex = (UInt32)rowIndex };
                // With no row below, the reference element is null and the new row is added at the
                // end.
                shd.InsertBefore(r, shd.Elements<Row>().FirstOrDefault(rw => rw.RowIndex != null && rw.RowIndex > (UInt32)rowIndex));
            }
            return r;
        }
        /// <summary>
        /// Returns the cell at this column in the row, adding an empty cell in column order when
        /// there is none.
        /// </summary>
        private static Cell GetOrCreateCell(Row row, int columnIndex)
        {
            // A row without RowIndex gives the reference "A1" whatever the column.
            string cellRef = row.RowIndex != null ? GetCellRef(columnIndex, (int)row.RowIndex.Value) : "A1";
            Cell? c = row.Elements<Cell>().FirstOrDefault(c => (c.CellReference != null) && (c.CellReference == cellRef));
                
            if (c == null)
            {
                c = new Cell() { CellReference = cellRef };
                // Parses each existing cell's reference and inserts before the first with a larger
                // column, or at the end when none is larger.
                row.InsertBefore(c, row.Elements<Cell>().FirstOrDefault(x => x.CellReference != null && GetRowColumnFromCell($"{x.CellReference}").Item2 > columnIndex));
            }
            return c;
        }
        /// <summary>
        /// Turns a 1-based column into letters in bijective base 26 and appends the row. Example:
        /// 28 becomes 27, 27 % 26 = 1 gives 'B', 27 / 26 = 1; then 1 becomes 0, giving 'A'; result
        /// "AB" plus the row. A column of 0 or less gives just the row number.
        /// </summary>
        private static string GetCellRef(int columnIndex, int rowIndex)
        {
            string columns = "";
            while (columnIndex > 0)
            {
                // Decreasing first makes 'A' to 'Z' cover 1 to 26, so 26 gives "Z" and not "A@".
                columnIndex--;
                char ch = (char)('A' + columnIndex % 26);
                columns = ch + columns;
                columnIndex /= 26;
            }
            return columns + rowIndex;
        }
        /// <summary>
        /// Builds a workbook with one worksheet holding an empty SheetData, linked by a
        /// relationship id under sheetName with SheetId 1.
        /// </summary>
        private static void CreateXlsWorkBook(string xlsFile, string sheetName)
        {
            using (var spd = SpreadsheetDocument.Create(xlsFile, SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart wbp = spd.AddWorkbookPart();
                wbp.Workbook = new Workbook();
                WorksheetPart wksp = wbp.AddNewPart<WorksheetPart>();
                // InsertData needs the SheetData element; without it no data would be written to
                // the new file.
                wksp.Worksheet = new Worksheet(new SheetData());
                if (spd.WorkbookPart != null)
                {
                    Sheets sheets = spd.WorkbookPart.Workbook.AppendChild(new Sheets());
                    Sheet sheet = new Sheet()
                    {
                        Id = spd.WorkbookPart.GetIdOfPart(wksp),
                        SheetId = 1,
                        Name = sheetName
                    };
                    sheets.Append(sheet);
                }
                wbp.Workbook.Save();
            }
        }
        /// <summary>
        /// Int32, Double and Decimal columns give Number, DateTime gives Date, bool gives Boolean
        /// and every other column type gives String, whatever the runtime value.
        /// </summary>
        private static CellValues GetXlsDataType(DataColumn dc)
        {
            if (dc.DataType == typeof(System.Int32) || dc.DataType == typeof(System.Double) || dc.DataType == typeof(System.Decimal)) return CellValues.Number;
            else if (dc.DataType == typeof(System.DateTime)) return CellValues.Date;
            else if (dc.DataType == typeof(bool)) return CellValues.Boolean;
            else return CellValues.String;
        }
    }
}
