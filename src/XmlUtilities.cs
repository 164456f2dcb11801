/*
 * Helpers that drop characters XML cannot hold, escape text for use in XML markup, and read or
 * write a DataTable as the XML that DataTable.WriteXml produces.
 */
using System.Data;
using System.Security;
using System.Xml;

namespace PridaRen
{
    public static class XmlUtilities
    {
        //---------------------------------------------------
        // Retire les caractères interdits en XML
        public static string GetValidXml(string value)
        {
            return new string((value ?? "").Where(XmlConvert.IsXmlChar).ToArray());
        }

        public static string GetEscapeXml(string value)
        {
            // Characters that XML cannot hold are dropped first, and then &, <, >, quotes and
            // apostrophes become entities, so a null value gives an empty string.
            return SecurityElement.Escape(GetValidXml(value));
        }

        //---------------------------------------------------
        // Remplit la table avec le contenu écrit par DataTable.WriteXml (<DocumentElement><table>...)
        public static DataTable FillDataTableWithXml(XmlElement elt, DataTable dt)
        {
            if (elt.InnerXml.Trim() != "")
                dt.ReadXml(new StringReader(elt.InnerXml));
            return dt;
        }

        public static void SaveDataTableToXml(DataTable dt, string fileName, bool withSchema = false, bool writeHierarchy = false, string rootName = "", string childName = "")
        {
            // A copy is written so that the caller's table keeps its name, because a DataTable can
            // belong to only one DataSet and the original may already have one.
            DataTable d = dt.Copy();
            if (childName != "")
                d.TableName = childName;
            else if (d.TableName == "")
                d.TableName = "Table";
            DataSet ds = new(rootName == "" ? "DocumentElement" : rootName);
            ds.Tables.Add(d);
            d.WriteXml(fileName, withSchema ? XmlWriteMode.WriteSchema : XmlWriteMode.IgnoreSchema, writeHierarchy);
        }
    }
}
