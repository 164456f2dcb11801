/*
 * Static helpers that copy, move, delete and print files, and that import XML, JSON or delimited
 * text into SQL tables through General.Pold. The copy helpers handle local paths and FTP
 * addresses, and they report errors through General.ShowMsg, mostly only when alert is set.
 * XmlToTable and JsonToTable build an in-memory DataTable whose first column is an
 * auto-incremented ID. CreateSQLTable then drops and recreates the named table and inserts the
 * rows one by one. While the XML walk runs, the row being filled is kept in the static field
 * drXml, which XmlToTable sets back to null at the end.
 */
using PridaRen.Web;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml;

namespace PridaRen.Appli
{
    /// <summary>
    /// Every member is static, so the only shared state is drXml.
    /// </summary>
    public class StandardFunctions
    {
        /// <summary>
        /// Row under construction during an XML import. XmlToTable and the recursive
        /// XmlToTableScrut both read and replace it, so it carries values from parent elements
        /// across child elements and sibling documents.
        /// </summary>
        static DataRow? drXml;

        /// <summary>
        /// Deletes a single file, or every file in a folder when source ends with "*.*". The outer
        /// catch swallows errors such as a missing folder.
        /// </summary>
        public static void DeleteFile(string source, bool alert)
        {
            try
            {
                if (source.EndsWith("*.*"))
                {
                    // Trimming four characters also drops the separator, e.g. "C:\tmp\*.*" becomes
                    // "C:\tmp". Each failed delete in this branch is shown even when alert is
                    // false.
                    foreach (var file in Directory.GetFiles(source[..^4], "*.*"))
                    {
                        try { File.Delete(file); }
                        catch (Exception e) { General.ShowMsg(e.Message); }
                    }
                }
                else
                {
                    try { File.Delete(source); }
                    catch (Exception e)
                    {
                        if (alert) { General.ShowMsg(e.Message); }
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// A failed move is shown only when alert is set.
        /// </summary>
        public static void MoveDirectory(string source, string destination, bool alert)
        { try { Directory.Move(source, destination); } catch (Exception e) { if (alert) { General.ShowMsg(e.Message); } } }

        /// <summary>
        /// Source and destination are first expanded through Pold.CompileFunction against rDatas.
        /// Any wildcard source becomes a newline-separated list of files. Each file then takes one
        /// of three routes: upload to FTP, download from FTP, or a local File.Copy. With
        /// deleteAfterCopy, the source is removed only after its copy did not throw.
        /// </summary>
        public static void CopyFiles(List<DataRow> rDatas, string source, string destination, bool overWrite, string ftpUser, string ftpPwd, bool alert, bool deleteAfterCopy)
        {
            bool global = false;
            // CompileFunction can set global through the ref flag, and that stops the whole copy
            // before any file is touched.
            source = $"{General.Pold.CompileFunction(rDatas, source, sendError: false, global: ref global)}";
            if (global) { return; }
            try
            {
                // The case-insensitive "toclipboard" destination ends the method here, before the
                // destination is ever compiled.
                if (destination.Equals("toclipboard", StringComparison.CurrentCultureIgnoreCase)) {
                  try
                  {
                    StringCollection sc = [];
                    sc.Add(source);
                    General.ShowMsg("Fichier copié vers votre presse-papier");
                  }
                  catch (Exception e) { General.ShowMsg("Erreur dans Copie vers Presse-papier.\n" + e.Message); }
                  return;
                }
            }
            catch (Exception e)
            {
                if (alert) { General.ShowMsg(e.Message); }
            }

            destination = $"{General.Pold.CompileFunction(rDatas, destination, sendError: false, global: ref global)}";
            if (global) { return; }

            string fichiers;
            bool IsDestDir;

            fichiers = source;

            // A destination ending in "*.*" is treated as its folder, e.g. "D:\out\*.*" becomes
            // "D:\out".
            if (Path.GetFileName(destination) == "*.*") { destination = destination[..^4]; }
            // String.Replace swaps every occurrence of "mes documents", not only the leading one,
            // for the user's Documents folder path.
            if (destination.StartsWith("mes documents", StringComparison.CurrentCultureIgnoreCase)) 
            { destination = destination.Replace("mes documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), StringComparison.CurrentCultureIgnoreCase); }
            if (destination.StartsWith("my documents", StringComparison.CurrentCultureIgnoreCase)) 
            { destination = destination.Replace("my documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), StringComparison.CurrentCultureIgnoreCase); }
            if (!destination.StartsWith("ftp://", StringComparison.CurrentCultureIgnoreCase))
            {
                // Path.Combine keeps a rooted destination unchanged and resolves a relative one
                // against the current working directory.
                destination = Path.Combine(Environment.CurrentDirectory, destination);
                // The trailing separator makes GetDirectoryName return the folder itself, so
                // TestDirectory receives the target folder for a wildcard copy.
                if (source.Contains('*') && !Path.EndsInDirectorySeparator(destination)) { destination += Path.DirectorySeparatorChar; }
                General.TestDirectory(Path.GetDirectoryName(destination)!);
            }
            // IsDestDir is computed after TestDirectory, so a folder it has just created still
            // counts. It decides whether each file's name is appended to the destination.
            IsDestDir = Directory.Exists(destination);
            // A null or empty FTP listing means there is nothing to copy.
            if (source.StartsWith("ftp://", StringComparison.CurrentCultureIgnoreCase) && source.Contains('*'))
            {
                fichiers = Web.Ftp.GetFiles(source, ftpUser, ftpPwd) ?? "";
                if (fichiers == "") { return; }
            }
            else if (source.Contains('*'))
            {
                // For example, "data\*.csv" lists the matching files in the data folder under the
                // current directory. A missing folder or no match ends the method.
                string dir = Path.GetDirectoryName(Path.GetFullPath(source))!;
                fichiers = Directory.Exists(dir) ? string.Join("\n", Directory.GetFiles(dir, Path.GetFileName(source))) : "";
                if (fichiers == "") { return; }
            }

            // Any line ending splits the list. A plain non-wildcard source yields a single entry.
            foreach (var ligne in fichiers.Split(["\r\n", "\r", "\n"], StringSplitOptions.None))
            {
                string fichier = ligne;
                if (global) return;
                if (fichier.StartsWith("ftp.", StringComparison.CurrentCultureIgnoreCase) || (fichiers != source && source.StartsWith("ftp://", StringComparison.CurrentCultureIgnoreCase))) { fichier = "ftp://" + fichier; }
                if (fichier.StartsWith("mes documents", StringComparison.CurrentCultureIgnoreCase))
                { fichier = fichier.Replace("mes documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), StringComparison.CurrentCultureIgnoreCase); }
                if (fichier.StartsWith("my documents", StringComparison.CurrentCultureIgnoreCase))
                { fichier = fichier.Replace("my documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), StringComparison.CurrentCultureIgnoreCase); }
                if (!fichier.StartsWith("ftp://", StringComparison.CurrentCultureIgnoreCase))
                { fichier = Path.Combine(Environment.CurrentDirectory, fichier); }

                // Upload branch: every file is sent to the same destination address.
                if (destination.StartsWith("ftp://", StringComparison.CurrentCultureIgnoreCase))
                {
                    string dest = destination;
                    if (overWrite)
                    {
                        // With overWrite, an existing remote target found by GetFiles is deleted
                        // before the upload.
                        if (Web.Ftp.GetFiles(dest, ftpUser, ftpPwd) != null) { Web.Ftp.DeleteFile(dest, ftpUser, ftpPwd); }
                    }
                    try
                    {
                        Web.Ftp.UploadFileToFtp(dest, fichier, ftpUser, ftpPwd);
                        if (deleteAfterCopy) { File.Delete(fichier); }
                    }
                    catch (Exception e)
                    {
                        if (alert) { General.ShowMsg($"Copie du fichier {fichier} vers {dest} \n{e.Message}"); }
                    }
                }
                else if (fichier.StartsWith("ftp://", StringComparison.CurrentCultureIgnoreCase))
                {
                    string dest = IsDestDir ? Path.Combine(destination, fichier[(fichier.LastIndexOf('/') + 1)..]) : destination;
                    string ftp = Web.Ftp.GetValidFtpName(fichier);
                    try
                    {
                        using var ftpClient = Web.Ftp.GetNewFtpClient(ftp, ftpUser, ftpPwd);
                        ftpClient.Connect();
                        // The remote path is the part after the first '/' of the validated name.
                        // With Skip, a download that does not overwrite is not reported as
                        // Success, so the remote file is then kept.
                        if (ftpClient.DownloadFile(dest, ftp[(ftp.IndexOf('/') + 1)..], overWrite ? FluentFTP.FtpLocalExists.Overwrite : FluentFTP.FtpLocalExists.Skip) == FluentFTP.FtpStatus.Success && deleteAfterCopy)
                        { ftpClient.DeleteFile(ftp[(ftp.IndexOf('/') + 1)..]); }
                    }
                    catch (Exception e)
                    {
                        if (alert) { General.ShowMsg($"Copie du fichier {fichier} vers {dest} \n{e.Message}"); }
                    }
                }
                else
                {
                    // With overWrite false, File.Copy throws when dest exists. The throw is caught
                    // here and shown only if alert is set.
                    string dest = IsDestDir ? Path.Combine(destination, Path.GetFileName(fichier)) : destination;
                    try
                    {
                        File.Copy(fichier, dest, overWrite);
                        if (deleteAfterCopy)
                        {
                            File.Delete(fichier);
                        }
                    }
                    catch (Exception e)
                    {
                        if (alert) { General.ShowMsg($"Copie du fichier {fichier} vers {dest} \n{e.Message}"); }
                    }
                }
            }
        }

        /// <summary>
        /// Creates destination, copies top-level files that are not already there, then recurses
        /// into subfolders. Files already present at the destination are left untouched.
        /// </summary>
        public static void CopyDirectory(string source, string destination, bool alert)
        { try
            {
                Directory.CreateDirectory(destination);

                foreach (string file in Directory.GetFiles(source, "*.*"))
                {
                    // The path is mapped by text substitution, e.g. source "C:\a", destination
                    // "D:\b" and file "C:\a\f.txt" give "D:\b\f.txt".
                    var destFile = file.Replace(source, destination);
                    if (!File.Exists(destFile))
                    {
                        File.Copy(file, destFile, true);
                    }
                }

                foreach (string folder in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
                {
                    var destFolder = folder.Replace(source, destination);
                    if (!Directory.Exists(destFolder))
                    {
                        Directory.CreateDirectory(destFolder);
                    }
                    CopyDirectory(folder, destFolder, alert);
                }
            }
            catch (Exception e)
            {
            if (alert) { General.ShowMsg(e.Message); }
            }
        }

        /// <summary>
        /// Builds a SQL script that recreates the named procedures and their SYS_LISTE_ET and
        /// SYS_LISTE rows. Each batch ends with GO. Empty names are skipped, and any error is shown
        /// and yields "".
        /// </summary>
        public static string GetFlashProcedure(PolyData pold, string[] procedures)
        {
            try {
                string resul = "";
                foreach (string proc in procedures)
                {
                    if (proc != "")
                    {
                        resul += $"------- Procédure {proc} -------------\r\n{pold.GetContentObject(proc)}\r\nGO\r\n";
                        // Single quotes are doubled for the SQL literals, e.g. "a'b" becomes
                        // "a''b".
                        string sql = proc.Replace("'", "''");
                        resul += "INSERT SYS_LISTE_ET(SYS_LISTE_ET) \r\nSELECT '" + sql + "'";
                        resul += "\r\nGO\r\n";
                        var dt = pold.GetDataQuery("SELECT * FROM SYS_LISTE WHERE SYS_LISTE = '" + sql + "'");
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            resul += "INSERT SYS_LISTE(";
                            foreach (DataColumn col in dt.Columns) { resul += QuoteIdentifier(col.ColumnName) + ","; }
                            // Drops the trailing comma after the last column name.
                            resul = resul[..^1] + ")\r\n";
                            foreach (DataRow dr in dt.Rows)
                            {
                                resul += "SELECT ";
                                foreach (DataColumn col in dt.Columns)
                                {
                                    string codeCol = $"{dr[col.ColumnName]}";
                                    // An empty formatted value, including DBNull, becomes NULL.
                                    // Strings are quoted with doubled quotes, DateTime uses a
                                    // fixed sortable format, bool becomes 1 or 0, and other types
                                    // use invariant culture so decimals keep '.'.
                                    if (codeCol == "") { resul += "NULL"; }
                                    else if (col.DataType == typeof(string)) { resul += "'" + (codeCol).Replace("'", "''") + "'"; }
                                    else if (col.DataType == typeof(DateTime)) { resul += $"'{dr[col.ColumnName]:yyyy-MM-dd HH:mm:ss}'"; }
                                    else if (col.DataType == typeof(bool)) { resul += codeCol == "True" ? "1" : "0"; }
                                    else { resul += Convert.ToString(dr[col.ColumnName], CultureInfo.InvariantCulture); }
                                    resul += ", ";
                                }
                                // Removes the final ", " and chains each row with UNION ALL, so
                                // all rows go into one INSERT.
                                resul = resul[..^2] + "\r\nUNION ALL\r\n";
                            }
                            // 13 characters is exactly "\r\nUNION ALL\r\n", so only the last row's
                            // UNION ALL is dropped.
                            resul = resul[..^13] + "\r\nGO\r\n";
                        }
                    }
                }
                return resul;
            }
            catch (Exception e) 
            { 
              General.ShowMsg(e.Message); 
              return ""; 
            }
        }

        /// <summary>
        /// The first column of each result row is treated as a file path. Existing files are
        /// printed. A missing path whose file name starts with '*' is matched as a pattern in its
        /// folder, and any other missing path shows an error.
        /// </summary>
        public static void PrintDocFromSQLString(PolyData pold, string sql)
        {
            var dt = pold.GetDataQuery(sql);
            if (dt == null) { return; }
            foreach (DataRow dr in dt.Rows)
            {
                string fileName = $"{dr[0]}";
                if (!File.Exists(fileName))
                {
                    string file = Path.GetFileName(fileName);
                    if (file.StartsWith('*'))
                    {
                        string dir = Path.GetDirectoryName(fileName) ?? "";
                        if (Directory.Exists(dir))
                        {
                            foreach (string f in Directory.GetFiles(dir, file))
                            {
                                PrintFile(f, "");
                            }
                        }
                    }
                    else { General.ShowMsg("Attention, le fichier " + fileName + " n'existe pas, vous ne pouvez l'imprimer", General.TypeMessage.Error); }
                }
                else { PrintFile(fileName, ""); }
            }
        }
        
        /// <summary>
        /// Starts a process named "print" with the file as argument on a background task, so the
        /// caller returns at once. The task waits for that process to exit, and errors are shown
        /// from the task.
        /// </summary>
        private static void PrintFile(string fileName, string printerName)
        {
            Task.Run(() =>
            {
                try
                {
                    Process? p = Process.Start(new ProcessStartInfo
                    {
                        CreateNoWindow = true,
                        UseShellExecute = true,
                        FileName = "print",
                        ArgumentList = { fileName }
                    });
                    if (p != null)
                    {
                        p.WaitForExit();
                    }
                }
                catch (Exception e)
                {
                    General.ShowMsg(e.Message);
                }
            });
        }

        /// <summary>
        /// Input is either XML text, with several documents separated by "Ð", or file paths
        /// separated by ';'. The first character of the whole input picks the separator. A missing
        /// file or unparsable XML shows a message and returns before any table is created.
        /// </summary>
        public static void XmlToTable(string fileNameOrContent, string tableName)
        {
            if (fileNameOrContent == "") { return; }
            if (tableName == "") { General.ShowMsg("Vous devez donner un nom de table de destination à votre import", General.TypeMessage.Error); return; }
            var dt = new DataTable(tableName);
            // The auto-increment ID starts at 1 and is the first column, so the insertion order
            // can be restored later when CreateSQLTable sorts by it.
            var cl = dt.Columns.Add("ID__" + tableName, typeof(int)); cl.AutoIncrement = true; cl.AutoIncrementSeed = 1;
            foreach (var fichier in fileNameOrContent.Split(fileNameOrContent.StartsWith('<') ? "Ð" : ";"))
            {
                string content;
                if (fichier.StartsWith('<')) { content = fichier; }
                else
                {
                    if (!File.Exists(fichier)) { General.ShowMsg("Le fichier " + fichier + ", n'existe pas."); return; }
                    content = File.ReadAllText(fichier);
                }
                XmlDocument xml = new();
                try { xml.LoadXml(content); }
                catch (Exception e) { General.ShowMsg("Contenu Incorrect " + e.Message, General.TypeMessage.Error); return; }
                foreach (XmlNode elt in xml.ChildNodes) { if (elt?.GetType() == typeof(XmlElement)) { XmlToTableScrut(elt, dt); } }
            // Commits the last row of the document just read, then starts a fresh row so the next
            // document does not write into it.
            if (drXml != null)
            { 
                dt.Rows.Add(drXml); 
            }
            drXml = dt.NewRow();
            }
            CreateSQLTable(tableName, dt);
            drXml = null;
        }

        /// <summary>
        /// Drops the table, recreates it with every column, including the ID, as Nvarchar(MAX),
        /// then issues one INSERT per row with a progress message for each.
        /// </summary>
        private static void CreateSQLTable(string tableName, DataTable dt)
        {
            General.Pold.ExecuteQuery("DROP TABLE " + tableName);
            string sql1 = "CREATE TABLE " + tableName + "(";
            string sql2 = "INSERT " + tableName + "(";
            foreach (DataColumn col in dt.Columns)
            {
                sql1 += QuoteIdentifier(col.ColumnName) + " Nvarchar(MAX),";
                sql2 += QuoteIdentifier(col.ColumnName) + ",";
            }
            sql1 = sql1[..^1] + ")";
            sql2 = sql2[..^1] + ")\r\n";
            General.Pold.ExecuteQuery(sql1);
            int i = 1;
            int total = dt.Rows.Count;
            // An empty filter returns all rows, sorted by the first column, which is the ID.
            var dr = dt.Select("", dt.Columns[0].ColumnName);
            foreach (var dataRow in dr)
            {
                General.ShowMsg("Récupération de la ligne " + i + "/" + total, General.TypeMessage.Normal);
                i += 1;
                sql1 = "SELECT ";
                foreach (DataColumn col in dt.Columns)
                {
                    // Each value is quoted with doubled quotes and DBNull becomes NULL, giving
                    // e.g. "INSERT T([a],[b])\r\nSELECT '1',NULL".
                    sql1 += dataRow[col.ColumnName] == DBNull.Value ? "NULL," : "'" + dataRow[col.ColumnName]?.ToString()?.Replace("'", "''") + "',";
                }
                sql1 = sql1[..^1];
                General.Pold.ExecuteQuery(sql2 + sql1);
            }
        }

        /// <summary>
        /// Recursively flattens an element into drXml. Attributes become columns named
        /// element_attribute, and leaf child elements become columns named after themselves.
        /// Elements that have element children only recurse further.
        /// </summary>
        private static void XmlToTableScrut(XmlNode elt, DataTable dt)
        {
            if (drXml == null) { drXml = dt.NewRow(); }
            if (dt.Columns.Contains(elt.Name)) { drXml[elt.Name] = elt.InnerText; }
            if (elt.Attributes?.Count > 0)
            {
                foreach (var attr in elt.Attributes)
                {
                    XmlAttribute attribute = (XmlAttribute)attr;
                    if (!dt.Columns.Contains(elt.Name + "_" + attribute.Name)) { dt.Columns.Add(elt.Name + "_" + attribute.Name); }
                    drXml[elt.Name + "_" + attribute.Name] = attribute.Value;
                }
            }
            if (!EltContainsChild((XmlElement)elt)) { return; }
            foreach (var el in elt.ChildNodes)
            {
                if (((XmlNode)el).GetType() == typeof(XmlElement))
                {
                    if (!EltContainsChild((XmlElement)el) && !dt.Columns.Contains(((XmlNode)el).Name)) { dt.Columns.Add(((XmlNode)el).Name); }
                    XmlToTableScrut((XmlNode)el, dt);
                }
            }
            // When the next sibling has the same name, a repeated group is starting. The current
            // row is committed, and the new row copies earlier columns up to this group's first
            // leaf. For example, <r><a>1</a><i><x>p</x></i><i><x>q</x></i></r> yields the rows
            // (a=1, x=p) and (a=1, x=q).
            if (elt.NextSibling?.Name == elt.Name)
            {
                dt.Rows.Add(drXml);
                drXml = dt.NewRow();
                // GetFirstColumnOf follows the first child element down to its first leaf.
                string cmp = GetFirstColumnOf((XmlElement)elt);
                foreach (DataColumn c in dt.Columns)
                {
                    if (c.ColumnName != "ID__" + dt.TableName)
                    {
            		// Copies from the row just committed, in column order, stopping after the
            		// group's first leaf column, which the next sibling then overwrites.
            		drXml[c.ColumnName] = dt.Rows[dt.Rows.Count - 1][c.ColumnName];
                      if (c.ColumnName == cmp) { return; }
                    }
                }
            }
        }

        /// <summary>
        /// Wraps a name in brackets and doubles any ']', e.g. "a]b" becomes "[a]]b]".
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Descends through the first element child at each level, e.g.
        /// &lt;i&gt;&lt;x/&gt;&lt;y/&gt;&lt;/i&gt; gives "x". An element with no element children
        /// returns its own name.
        /// </summary>
        private static string GetFirstColumnOf(XmlElement elt)
        {
            foreach (var c in elt.ChildNodes)
            {
                if (c.GetType() == typeof(XmlElement)) { return GetFirstColumnOf((XmlElement)c); }
            }
            return elt.Name;
        }

        /// <summary>
        /// Only element children count. Text and comment nodes are ignored.
        /// </summary>
        private static bool EltContainsChild(XmlElement elt)
        {
            foreach (var el in elt.ChildNodes)
            {
                if (((XmlNode)el).GetType() == typeof(XmlElement)) { return true; }
            }
            return false;
        }

        /// <summary>
        /// fileName is read as a file when one exists, otherwise it is used as the content itself.
        /// When the table is absent, only a Yes answer lets the import go on.
        /// </summary>
        public static void XlsToTable(string fileName, string tableName, string separator)
        {
            if (fileName == "" || tableName == "") { return; }
            string content;
            if (File.Exists(fileName)) { content = File.ReadAllText(fileName); }
            else { content = fileName; }
            string[] lignes = content.Split(separator);
            if (lignes.Length == 0) { return; }
            // The COUNT result is cast to int, and a null scalar counts as 0, meaning the table
            // does not exist.
            if ((int)(General.Pold.GetDataScalar("SELECT COUNT(*) FROM dbo.sysobjects WHERE NAME = '" + tableName.Replace("'", "''") + "'") ?? 0) == 0)
            {
                if (General.ShowMsg("Attention, la table " + tableName + " n'existe pas.\nVoulez-vous la créer ?",
                      General.TypeMessage.YesNoCancel) is var retour && retour.Response == General.MessageResponse.Yes)
                { General.Pold.ExecuteQuery("DROP TABLE " + tableName); }
                else { return; }
            }
            // The separator and a tab are passed as the two delimiters for CreateTableFromDatas.
            General.Pold.CreateTableFromDatas(tableName, content, separator, "\t");
        }

        /// <summary>
        /// Import des données json depuis un fichier vers une table
        /// </summary>
        /// <param name="fileNameOrContent">Fichier json ou contenu json directement</param>
        /// <param name="tableName">Nom de la table de destination</param>
        public static void JsonToTable(string fileNameOrContent, string tableName)
        {
            if (fileNameOrContent == "") { return; }
            if (tableName == "") { General.ShowMsg("Vous devez donner un nom de table de destination à votre import", General.TypeMessage.Error); return; }

            // Same ID column as the XML import, so CreateSQLTable keeps the order in which rows
            // were added.
            var dt = new DataTable(tableName);
            var cl = dt.Columns.Add("ID__" + tableName, typeof(int));
            cl.AutoIncrement = true;
            cl.AutoIncrementSeed = 1;

            // Charger le contenu JSON
            foreach (var fichier in fileNameOrContent.Split(fileNameOrContent.StartsWith('{') || fileNameOrContent.StartsWith('[') ? "Ð" : ";"))
            {
                string content;
                if (fichier.StartsWith('{') || fichier.StartsWith('[')) { content = fichier; }
                else
                {
                    if (!File.Exists(fichier))
                    {
                        General.ShowMsg("Le fichier " + fichier + ", n'existe pas.");
                        return;
                    }
                    content = File.ReadAllText(fichier);
                }

                try
                {
                    using JsonDocument jsonDoc = JsonDocument.Parse(content);
                    JsonElement root = jsonDoc.RootElement;

                    // Si la racine est un tableau, traiter chaque élément
                    if (root.ValueKind == JsonValueKind.Array)
                    {
                        // Each array item becomes one row. An item that is not an object makes
                        // EnumerateObject throw, which is caught below and ends the import with a
                        // message.
                        foreach (JsonElement element in root.EnumerateArray())
                        {
                            ProcessJsonElement(element, dt);
                        }
                    }
                    // Si c'est un objet unique, le traiter
                    else if (root.ValueKind == JsonValueKind.Object)
                    {
                        ProcessJsonElement(root, dt);
                    }
                }
                catch (Exception e)
                {
                    General.ShowMsg("Contenu Incorrect " + e.Message, General.TypeMessage.Error);
                    return;
                }
            }

            // Unlike XmlToTable, the existing table is dropped and recreated only when at least
            // one row was read.
            if (dt.Rows.Count > 0)
            {
                CreateSQLTable(tableName, dt);
            }
        }

        /// <summary>
        /// Traite un élément JSON (objet) et l'ajoute à la DataTable
        /// </summary>
        /// <param name="element">Élément JSON à traiter</param>
        /// <param name="dt">DataTable de destination</param>
        private static void ProcessJsonElement(JsonElement element, DataTable dt)
        {
            // Builds one row per JSON object. Each new property name adds a string column, and
            // rows added earlier hold DBNull in it.
            DataRow dr = dt.NewRow();

            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (!dt.Columns.Contains(property.Name))
                {
                    dt.Columns.Add(property.Name);
                }

                // Gérer les valeurs null
                if (property.Value.ValueKind == JsonValueKind.Null)
                {
                    dr[property.Name] = DBNull.Value;
                }
                else
                {
                    // Numbers keep their JSON text, e.g. 1.50 stays "1.50". Nested objects and
                    // arrays are stored as their raw JSON text.
                    dr[property.Name] = property.Value.ValueKind switch
                    {
                        JsonValueKind.String => property.Value.GetString() ?? "",
                        JsonValueKind.Number => property.Value.ToString(),
                        JsonValueKind.True => "True",
                        JsonValueKind.False => "False",
                        _ => property.Value.ToString()
                    };
                }
            }

            // The row is added only after all of its properties, so columns created for this
            // object already exist when it is added.
            dt.Rows.Add(dr);
        }
    }
}
