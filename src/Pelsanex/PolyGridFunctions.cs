/*
 * Builds and maintains rows for a grid whose layout is described in XML. A new row is filled in a
 * fixed order: generated Guid keys, fields copied from a base row, XML-declared default values,
 * then values linked from a parent row, so each later step overwrites the earlier ones. After a
 * field is validated, defaults that reference it are recomputed. The file also counts the distinct
 * values of a field across rows, and builds column or cell elements from layouts stored in the
 * PELSANEX3 table. Expressions are evaluated and data is read through General.Pold.
 */
using System.Data;
using System.Xml;

namespace PridaRen.Pelsanex
{
    public static class PolyGridFunctions
    {
        /// <summary>
        /// Returns a detached row from NewRow; it is never added to dt.Rows, so the caller must add
        /// it.
        /// </summary>
        public static DataRow GetNewDataRow(DataTable dt, XmlElement? xml, DataRow? baseCopy, DataRow? parentDr, string? links, List<DataRow>? rDatas)
        {
            DataRow newDr = dt.NewRow();

            foreach (DataColumn dc in dt.Columns)
            {
                // NewRow has already applied each column's DefaultValue, so columns that got a
                // value there keep it.
                if (newDr[dc.ColumnName] != DBNull.Value) continue;

                // A Guid column gets a fresh value only when it disallows null, or when it is
                // NOMENCLATURE even if nullable.
                if (dc.DataType != typeof(Guid) || (dc.AllowDBNull && dc.ColumnName != "NOMENCLATURE")) continue;

                newDr[dc.ColumnName] = Guid.NewGuid();
            }

            if (baseCopy != null)
            {
                foreach (DataColumn dc in dt.Columns)
                {
                    // Unique columns are not copied, except in TableStructure. Columns missing
                    // from the base row's table are skipped.
                    if ((!dc.Unique || dt.TableName == "TableStructure") && baseCopy.Table.Columns.Contains(dc.ColumnName))
                    {
                        // In BESOIN, ID_PARENT and CLE keep their new-row value, but the audit
                        // resets below still apply to other columns.
                        if (dt.TableName != "BESOIN" || (dc.ColumnName != "ID_PARENT" && dc.ColumnName != "CLE"))
                        {
                            newDr[dc.ColumnName] = baseCopy[dc.ColumnName];
                        }

                        // Creation audit columns get the current date and user, and modification
                        // audit columns are cleared, so the copy looks newly created.
                        if (dc.ColumnName == "DATE_CREATION")
                        {
                            newDr[dc.ColumnName] = General.Pold.GetDate();
                        }
                        else if (dc.ColumnName == "CREATEUR")
                        {
                            newDr[dc.ColumnName] = General.Pold.Username;
                        }
                        else if (dc.ColumnName is "DATE_MODIFICATION" or "CREATEUR_MODIFICATION")
                        {
                            newDr[dc.ColumnName] = DBNull.Value;
                        }
                    }

                    // A Guid ID column always gets a new Guid here, even if it was copied above,
                    // so the copy never shares the base row's ID.
                    if (dc.ColumnName == "ID" && dc.DataType == typeof(Guid))
                    {
                        newDr[dc.ColumnName] = Guid.NewGuid();
                    }
                }
            }

            if (xml != null)
            {
                // The field attribute may be wrapped in braces, so "{QTE}" targets column QTE. An
                // unknown column, or an evaluation or conversion error, leaves the column as it
                // was.
                foreach (XmlElement xe in xml.SelectNodes("descendant::cell[@defaultvalue] | descendant::column[@defaultvalue]")?.OfType<XmlElement>() ?? [])
                {
                    try
                    {
                        DataColumn? editDc = newDr.Table.Columns[xe.GetAttribute("field").Replace("{", "").Replace("}", "")];
                        if (editDc == null) continue;

                        // The flag passed to CompileFunction is true only for bool columns.
                        newDr[editDc.ColumnName] = General.Pold.CompileFunction(General.ReplaceAcc(rDatas, xe.GetAttribute("defaultvalue")), editDc.DataType == typeof(bool));
                    }
                    catch
                    {
                    }
                }
            }

            if (parentDr != null && links != null)
            {
                // links is a ¦-separated list of "parentColumn¶newColumn" pairs; for example
                // "ID¶ID_PARENT" copies the parent's ID into ID_PARENT. A malformed pair or an
                // unknown column is skipped.
                foreach (string link in links.Split("¦"))
                {
                    try
                    {
                        string[] values = link.Split("¶");
                        newDr[values[1]] = parentDr[values[0]];
                    }
                    catch
                    {
                    }
                }
            }

            return newDr;
        }

        /// <summary>
        /// Recomputes, on dr, every XML default that mentions fieldValidated as {FIELD} or
        /// {TABLE.FIELD}.
        /// </summary>
        public static void ControlDefaultValueAfterValidate(XmlDocument? xml, DataRow dr, string fieldValidated, List<DataRow>? rDatas)
        {
            if (xml == null) return;

            string oldDefaultValue;
            foreach (XmlElement xe in xml.SelectNodes("descendant::cell[@defaultvalue] | descendant::column[@defaultvalue]")?.OfType<XmlElement>() ?? [])
            {
                string defaultValue = xe.GetAttribute("defaultvalue");
                // Only defaults that reference the validated field, as {FIELD} or {TABLE.FIELD},
                // and set a field of the row's table are recomputed.
                if ((!defaultValue.Contains("{" + fieldValidated + "}") && !defaultValue.Contains($"{{{dr.Table.TableName}.{fieldValidated}}}"))
                    || !dr.Table.Columns.Contains(xe.GetAttribute("field").Replace("{", "").Replace("}", "")))
                    continue;

                oldDefaultValue = defaultValue;
                // ReplaceAcc is called with false here, and the result is converted to text before
                // it is compared.
                defaultValue = $"{General.Pold.CompileFunction(General.ReplaceAcc(rDatas, defaultValue, false), false)}";
                // The result is written only when it is non-empty and differs from the raw
                // expression text; an expression that evaluates to its own text is not written.
                if (defaultValue != "" && oldDefaultValue != defaultValue)
                {
                    dr[xe.GetAttribute("field").Replace("{", "").Replace("}", "")] = defaultValue;
                }
            }
        }

        /// <summary>
        /// Builds one row per distinct value of fieldName, with its count. SELECTED is left null.
        /// </summary>
        public static DataTable GetDedoubleValue(List<DataRow> drs, string fieldName)
        {
            DataTable result = new DataTable();
            result.Columns.Add("VALUE", typeof(string));
            result.Columns.Add("OCCURS", typeof(int));
            result.Columns.Add("SELECTED", typeof(bool));
            result.Columns.Add("__BackColor__VALUE");
            result.Columns.Add("__ForeColor__VALUE");

            // DBNull and "" both become "", so they merge into one group; A, A, null yields (A, 2)
            // and ("", 1), in order of first appearance.
            foreach (var group in drs.AsEnumerable().GroupBy(row => row[fieldName]?.ToString() ?? "").Select(group => new {Value = group.Key, Count = group.Count()}))
            {
                string value = group.Value ?? "";

                DataRow newDr = result.NewRow();
                newDr["VALUE"] = value;
                newDr["OCCURS"] = group.Count;
                // For colour fields the value is also placed in the matching colour column, with
                // an empty value stored as DBNull.
                if (fieldName.StartsWith("__backcolor__", StringComparison.InvariantCultureIgnoreCase))
                {
                    newDr["__BackColor__VALUE"] = value != "" ? value : DBNull.Value;
                }
                if (fieldName.StartsWith("__forecolor__", StringComparison.InvariantCultureIgnoreCase))
                {
                    newDr["__ForeColor__VALUE"] = value != "" ? value : DBNull.Value;
                }

                result.Rows.Add(newDr);
            }

            return result;
        }

        /// <summary>
        /// Each field can add two elements: an imported stored model, if one exists, then a plain
        /// column element. With InsertBefore they become siblings placed before AttachElement in
        /// field order; otherwise they are appended as its children.
        /// </summary>
        public static void GetColumnElement(string[] fields, string type, XmlElement AttachElement, bool InsertBefore = false)
        {
            foreach (string field in fields)
            {
                string element = GetXmlColumnCellModel(field);
                if (element != "")
                {
                    try
                    {
                        // A stored column model is turned into a cell element before it is
                        // imported.
                        element = element.Replace("<column", "<cell").Replace("</column", "</cell");
                        XmlDocument xDoc = new XmlDocument();
                        // Text that does not parse is ignored, and the plain column is still
                        // added.
                        xDoc.LoadXml(element);
                        if (xDoc.FirstChild != null)
                        {
                            if (AttachElement?.OwnerDocument?.ImportNode(xDoc.FirstChild, true) is XmlElement importNode)
                            {
                                if (InsertBefore)
                                {
                                    AttachElement?.ParentNode?.InsertBefore(importNode, AttachElement);
                                }
                                else
                                {
                                    AttachElement?.AppendChild(importNode);
                                }
                            }
                        }
                    }
                    catch { }
                }

                XmlElement? nEle = AttachElement?.OwnerDocument?.CreateElement("column");
                if (nEle == null) continue;

                nEle.SetAttribute("field", field);
                nEle.SetAttribute("display", field);
                nEle.SetAttribute("title", field);

                if (InsertBefore)
                {
                    AttachElement?.ParentNode?.InsertBefore(nEle, AttachElement);
                }
                else
                {
                    AttachElement?.AppendChild(nEle);
                }
            }
        }

        public static string GetXmlColumnCellModel(string field)
        {
            // Single quotes are doubled because the field sits inside a SQL string literal.
            string safeField = (field ?? "").Replace("'", "''");

            // The field is matched as "{field}". Sorting by DATE_MODIFICATION ascending makes TOP
            // 1 return the earliest-modified row whose match is non-empty.
            string element = (string?)General.Pold.GetDataScalar("SELECT TOP 1 XML FROM\r\n(SELECT XML.query('/pelsanex/polygrid/columns/column[@field=\"{"
                + safeField + "}\"]') XML, DATE_MODIFICATION\r\nFROM PELSANEX3) R\r\nWHERE ISNULL(CONVERT(Nvarchar(MAX), R.XML),'') <> ''\r\nORDER BY R.DATE_MODIFICATION") ?? "";

            if (element == "")
            {
                // The search falls back to polyrows cells when no column model matches; the method
                // returns "" if neither matches.
                element = (string?)General.Pold.GetDataScalar("SELECT TOP 1 XML FROM\r\n(SELECT XML.query('/pelsanex/polygrid/polyrows/row/cell[@field=\"{" + safeField + "}\"]') XML, DATE_MODIFICATION\r\nFROM PELSANEX3) R\r\nWHERE ISNULL(CONVERT(Nvarchar(MAX), R.XML),'') <> ''\r\nORDER BY R.DATE_MODIFICATION") ?? "";
            }
            return element;
        }
    }
}
