/*
 * Runs a list of configured actions read from an XML element against a PolyData source. Each
 * active row whose condition compiles to empty or true is sent, by its ACTION text, to one of four
 * handlers: a query export, a report generation, a spreadsheet fill or a mail merge. Each action's
 * parameters are packed into strings split on ¦, ¶ and ¥ and loaded into tables from
 * TablesDefinition. Expressions in them are resolved through Pold.CompileFunction and
 * General.ReplaceAcc against the replacement rows the caller passes in. Results go to files, mail,
 * printers or FTP, and a separate Image routine writes stored image bytes to disk and then clears
 * or deletes their database rows.
 */
using MailKit;
using SkiaSharp;
using PridaRen.Export;
using PridaRen.FileIO;
using PridaRen.PolyReport;
using PridaRen.Web;
using System.Data;
using System.Drawing.Printing;
using System.IO;
using System.Xml;

namespace PridaRen
{
    /// <summary>
    /// Holds the PolyData that supplies queries, expression compilation and the connection string
    /// for the instance methods; the static XlsFusion and Publipostage take it as a parameter
    /// instead.
    /// </summary>
    public class Actions(PolyData pold)
    {
        private readonly PolyData Pold = pold;
        #region Actions
        /// <summary>
        /// Runs the action rows in table order, and a failure in any of them ends the whole run
        /// with one error message. An ACTION text that matches none of the four cases is skipped
        /// without notice.
        /// </summary>
        public void Action(SmtpImapConnect siC, XmlElement elt, List<DataRow> ReplaceDatas)
        {
            try
            {
                DataTable dtAction = TablesDefinition.GetActionListDt();
                // Without an actionlist child the table stays empty and nothing runs.
                if (elt.SelectSingleNode("actionlist") is XmlElement xActions) XmlUtilities.FillDataTableWithXml(xActions, dtAction);
                foreach (DataRow dr in dtAction.Rows)
                {
                    // A null INACTIF counts as false, so rows without the flag are active.
                    if (!(bool)General.Isnull(dr["INACTIF"], false))
                    {
                        // A null compile result becomes "", so an empty condition runs the action.
                        // A result that General.IsQuit accepts stops the loop, so later rows are
                        // not run.
                        string res = Pold.CompileFunction(dr["CONDITION"].ToString() ?? "") ?.ToString() ?? "";
                        if (res == "" || General.IsTrue(res))
                        {
                            // The label is lower-cased before matching, so only letter case may
                            // differ from the French labels below; accents must match exactly.
                            switch ($"{dr["ACTION"]}".ToLower())
                            {
                                case "requête":
                                    Query(siC, dr);
                                    break;
                                case "polyreport":
                                    PolyReport(siC, dr, ReplaceDatas);
                                    break;
                                case "fusion excel":
                                    XlsFusion(siC, Pold, dr, ReplaceDatas);
                                    break;
                                case "publipostage":
                                    Publipostage(Pold, dr, ReplaceDatas);
                                    break;
                            }
                        }
                        else if (General.IsQuit(res))
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                General.MessageView(ex.Message, "Action", -1, General.TypeMessage.Error);
            }
        }

        /// <summary>
        /// PARAMETERS holds one serialized settings row. With zero or several rows, or an empty
        /// string, nothing happens. The SQL is run once and its result is handled according to
        /// TYPE.
        /// </summary>
        private void Query(SmtpImapConnect siC, DataRow dr)
        {
            try
            {
                if ($"{dr["PARAMETERS"]}" == "") return;
                DataTable dtQ = TablesDefinition.GetQueryParams();
                General.LoadDatatableWithStringValue(dtQ, dr["PARAMETERS"].ToString() ?? "", "¦", "¶");
                if (dtQ.Rows.Count == 1)
                {
                    DataRow drq = dtQ.Rows[0];
                    string sql = drq["SQL"].ToString() ?? "";
                    string retour = (drq["TYPE"].ToString() ?? "").ToLower();
                    // FILENAME is an expression and is compiled before use; an empty result falls
                    // back to a fixed name.
                    string filename = $"{Pold.CompileFunction(drq["FILENAME"].ToString())}";
                    if (filename == "") filename = "\\Requête Séquoia.csv";
                    // A null result from GetDataQuery ends the action without a message.
                    DataTable? dt = Pold.GetDataQuery(sql);
                    if (dt == null) return;
                    switch (retour)
                    {
                        case "envoyer par mail":
                            // With MAIL_DISPATCH set, the whole result goes out as one file in one
                            // mail, using the addresses on the settings row. Otherwise each result
                            // row becomes a mail of its own.
                            if (!(bool)General.Isnull(drq["MAIL_DISPATCH"], false))
                            {
                                General.SaveDataTableToFile(dt, filename,
                                    append: (bool)General.Isnull(drq["FILE_APPEND"], false),
                                    header: (bool)General.Isnull(drq["FILE_HEADER"], false),
                                    separator: drq["FILE_SEPARATOR"].ToString() ?? "",
                                    encoding: drq["FILE_ENCODING"].ToString());
                                QuerySendMail(siC, drq, [filename]);
                            }
                            else
                            {
                                // The first five columns are renamed by position to the names
                                // QuerySendMail reads, so fewer columns cannot work. For example,
                                // a query returning email, '', '', 'Invoice', body text sends one
                                // mail per row to that email with that subject.
                                if (dt.Columns.Count < 5)
                                {
                                    General.MessageView($"Le paramétrage de votre requête doit comporter au moins 5 Colonnes",
                                             "Action_ActionQuery", -1, General.TypeMessage.Error);
                                    return;
                                }
                                dt.Columns[0].ColumnName = "MAIL_AD";
                                dt.Columns[1].ColumnName = "MAIL_CC";
                                dt.Columns[2].ColumnName = "MAIL_CCI";
                                dt.Columns[3].ColumnName = "MAIL_SUBJECT";
                                dt.Columns[4].ColumnName = "MAIL_BODY";
                                dt.Columns.Add("MAIL_DIRECTSEND", typeof(bool));
                                // Each row is sent on its own without attachments; a failed send
                                // is reported and the loop goes on.
                                foreach (DataRow dr2 in dt.Rows)
                                {
                                    dr2["MAIL_DIRECTSEND"] = drq["MAIL_DIRECTSEND"];
                                    QuerySendMail(siC, dr2, []);
                                }
                            }
                            break;
                        // Writes the text file, then mails it only when at least one of the
                        // address fields on the settings row is filled.
                        case "fichier texte":
                            General.SaveDataTableToFile(dt, filename,
                                append: (bool)General.Isnull(drq["FILE_APPEND"], false),
                                header: (bool)General.Isnull(drq["FILE_HEADER"], false),
                                separator: drq["FILE_SEPARATOR"].ToString() ?? ";",
                                encoding: drq["FILE_ENCODING"].ToString() ?? "");
                            if ($"{drq["MAIL_AD"]}" != "" || $"{drq["MAIL_CC"]}" != "" ||
                                              $"{drq["MAIL_CCI"]}" != "")
                                              QuerySendMail(siC, drq, [filename]);
                            break;
                        // The XML export writes the file only and never sends mail.
                        case "fichier xml":
                            XmlUtilities.SaveDataTableToXml(dt, filename,
                                withSchema: (bool)General.Isnull(drq["FILE_WITHSCHEMA"], false),
                                rootName: drq["FILE_ROOTXML"].ToString() ?? "",
                                childName: drq["FILE_CHILDXML"].ToString() ?? "");
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                General.MessageView(ex.Message??"", "ActionQuery", -1, General.TypeMessage.Error);
            }
        }
        /// <summary>
        /// Works in one of two modes. When column 2 holds a dispatch query, it makes one report per
        /// result row and returns their results joined by \r. Otherwise it compiles each field once
        /// and makes a single report. drParam is changed in place, so afterwards it holds the
        /// values of the last report made.
        /// </summary>
        public string PolyReport(SmtpImapConnect siC, DataRow drParam, List<DataRow> RDatas)
        {
            string rep = "";
            // Columns 1 and 2 are read by position: the filter template and the dispatch query.
            string filterChild = $"{drParam[1]}";
            string pdfChild = $"{drParam["PDFNAME"]}";
            if ($"{drParam[2]}" != "")
            {
                bool aAcc = false;
                DataTable? dt = Pold.GetDataQuery(General.ReplaceAcc((List<DataRow>)RDatas, (string)$"{drParam[2]}", ref aAcc), "", false, false, false);
                if (dt == null) return "";
                // A TYPE starting with "export", in any case, takes the PDF name from column 1 of
                // each row. Any other type takes the email address from column 1.
                bool isExport = $"{drParam["TYPE"]}".StartsWith("export", StringComparison.InvariantCultureIgnoreCase);
                int nbCol = dt.Columns.Count;
                int y = 0;
                int ny = dt.Rows.Count;
                foreach (DataRow r in dt.Rows)
                {
                    if (isExport)
                        drParam["PDFNAME"] = GetFileNamePolyReport($"{r[1]}");
                    else
                    {
                        drParam["EMAIL"] = r[1];
                        // With nine or more columns, column 8 names the PDF, and an empty column 8
                        // falls back to the stored PDFNAME template, which is then used without
                        // being compiled. With fewer columns the template is compiled. pdfChild is
                        // captured before the loop, so each row starts from the original template.
                        if (r.Table.Columns.Count >= 9)
                            drParam["PDFNAME"] = $"{r[8]}" == "" ? GetFileNamePolyReport(pdfChild) : GetFileNamePolyReport($"{r[8]}");
                        else
                        {
                            bool aacc = false;
                            drParam["PDFNAME"] = GetFileNamePolyReport(Pold.CompileFunction(General.ReplaceAcc((List<DataRow>)RDatas, pdfChild, ref aacc))?.ToString() ?? "");
                        }
                    }
                    General.StopMessage = false;
                    General.MessageView($"Création document {y + 1}/{ny}", "ActionPolyReport", -1, General.TypeMessage.Normal);
                    General.StopMessage = true;
                    // Column layout: 0 is the dispatch key, 2 the subject, 3 the body, 5 cc, 6
                    // cci, 7 the sender, 8 the copy target, 9 the attachments and 10 the fusion
                    // lines; column 4 is not read. Fields beyond the result's width keep their
                    // stored text. For example, a four-column result sets only the subject and the
                    // body.
                    if (nbCol > 2) drParam["SUBJECT"] = r[2];
                    if (nbCol > 3) drParam["BODY"] = r[3];
                    if (nbCol > 5) drParam["CC"] = r[5];
                    if (nbCol > 6) drParam["CCI"] = r[6];
                    if (nbCol > 7) drParam["MAILFROM"] = r[7];
                    // Column 8 feeds both COPY_PDF and, on the mail path, the PDF name, so the
                    // same value names the file and its copy.
                    if (nbCol > 8) drParam["COPY_PDF"] = r[8];
                    if (nbCol > 9) drParam["ATTACH"] = r[9];
                    if (nbCol > 10) drParam["FUSION"] = r[10];
                    // {dispatch} is replaced, in any case, by column 0 with single quotes doubled
                    // for use inside an SQL literal. For example, key O'Neil and filter
                    // CLIENT='{dispatch}' give CLIENT='O''Neil'.
                    drParam["FILTER"] = filterChild.Replace("{dispatch}", $"{r[0]}".Replace("'", "''"), StringComparison.InvariantCultureIgnoreCase);
                    // An empty PDF name, which GetFileNamePolyReport made the fixed Document.pdf,
                    // gets a unique temp name, so reports in the same run do not overwrite each other.
                    if ($"{drParam["PDFNAME"]}" == GetFileNamePolyReport("")) drParam["PDFNAME"] = GetFileNamePolyReport($"{Guid.NewGuid()}");
                    // A row whose report has no data adds "NoData" to the joined result.
                    rep += LoadPolyReport(siC,drParam) + "\r";
                    y++;
                }
                General.MessageView("Traitement Terminé", "");
            }
            else
            {
                bool aAcc = false;
                // Single mode passes each field through ReplaceAcc and then CompileFunction. The
                // address fields pass an extra false to ReplaceAcc; the text fields do not.
                drParam["FILTER"] = Pold.CompileFunction(General.ReplaceAcc((List<DataRow>)RDatas, filterChild, ref aAcc));
                drParam["PDFNAME"] = GetFileNamePolyReport(Pold.CompileFunction(General.ReplaceAcc((List<DataRow>)RDatas, (string)$"{drParam["PDFNAME"]}", ref aAcc))?.ToString() ?? "");
                drParam["EMAIL"] = Pold.CompileFunction(General.ReplaceAcc((List<DataRow>)RDatas, (string)$"{drParam["EMAIL"]}", ref aAcc, false));
                drParam["SUBJECT"] = Pold.CompileFunction(General.ReplaceAcc((List<DataRow>)RDatas,(string)$"{drParam["SUBJECT"]}", ref aAcc));
                drParam["BODY"] = Pold.CompileFunction(General.ReplaceAcc((List<DataRow>)RDatas, (string)$"{drParam["BODY"]}", ref aAcc));
                drParam["CC"] = Pold.CompileFunction(General.ReplaceAcc((List<DataRow>)RDatas, (string)$"{drParam["CC"]}", ref aAcc, false));
                drParam["CCI"] = Pold.CompileFunction(General.ReplaceAcc((List<DataRow>)RDatas, (string)$"{drParam["CCI"]}", ref aAcc, false));
                drParam["MAILFROM"] = Pold.CompileFunction(General.ReplaceAcc((List<DataRow>)RDatas, (string)$"{drParam["MAILFROM"]}", ref aAcc, false));
                drParam["COPY_PDF"] = Pold.CompileFunction(General.ReplaceAcc((List<DataRow>)RDatas, (string)$"{drParam["COPY_PDF"]}", ref aAcc));
                drParam["ATTACH"] = Pold.CompileFunction(General.ReplaceAcc((List<DataRow>)RDatas, (string)$"{drParam["ATTACH"]}", ref aAcc));
                drParam["FUSION"] = Pold.CompileFunction(General.ReplaceAcc((List<DataRow>)RDatas, (string)$"{drParam["FUSION"]}", ref aAcc));
                return LoadPolyReport(siC,drParam);
            }
            return rep;
        }
        /// <summary>
        /// PARAMETERS holds two ¥-separated parts: one settings row and the link rows giving sheet,
        /// cell, query and pivot. It copies the FILENAME template to a destination, fills its
        /// sheets from the queries, then mails or opens the result. It returns "" or "ERR:" plus a
        /// message when the copy fails.
        /// </summary>
        public static string XlsFusion(SmtpImapConnect siC, PolyData pold, DataRow dr, List<DataRow> rDatas, bool doEventMail = false)
        {
            DataTable DTParam = TablesDefinition.GetXlsFusionParams();
            DataTable DTLink = TablesDefinition.GetXlsFusionLinks();
            string[] actions = $"{dr["PARAMETERS"]}".Split("¥");
            // Any other part count only shows a setup error.
            if (actions.Length == 2)
            {
                General.LoadDatatableWithStringValue(DTParam, actions[0], "¦", "¶");
                General.LoadDatatableWithStringValue(DTLink, actions[1], "¦", "¶");
                if (DTParam.Rows.Count > 0 && DTLink.Rows.Count > 0)
                {
                    DataRow R = DTParam.Rows[0];
                    if ($"{R["FILENAME"]}" != "")
                    {
                        // refD stamps the temporary name as "Fusion ddMMyy HHmmss" under Temp.
                        // That name reuses the template's extension, so the template name needs a
                        // dot.
                        DateTime refD = DateTime.Now;
                        string filename = $"{pold.CompileFunction(rDatas, $"{R["FILENAME"]}")}";
                        string fileDest = $"{pold.CompileFunction(rDatas, $"{R["DESTINATION"]}")}";
                        string mailTo = $"{pold.CompileFunction(rDatas, $"{R["MAIL_AD"]}")}";
                        string cc = $"{pold.CompileFunction(rDatas, $"{R["MAIL_CC"]}")}";
                        string cci = $"{pold.CompileFunction(rDatas, $"{R["MAIL_CCI"]}")}";
                        General.MessageView("Préparation du transfert vers votre feuille de calcul",
                            "ActionXlsFusion");
                        if (fileDest == "")
                            fileDest = Path.GetFullPath($@"Temp\Fusion {refD:ddMMyy HHmmss}" +
                                       filename[filename.LastIndexOf('.')..]);
                        else
                        {
                            fileDest = General.ReplaceAcc(rDatas, fileDest);
                            // A destination without a backslash is resolved against the current
                            // directory so that it gains a folder part.
                            if (!fileDest.Contains('\\')) fileDest = Path.GetFullPath(fileDest);
                            // Only the file-name part has the characters invalid in Windows file
                            // names replaced by spaces. For example, C:\Out\Sales 1/2.xlsx becomes
                            // folder C:\Out and name Sales 1 2.xlsx.
                            string path = fileDest[..fileDest.LastIndexOf('\\')];
                            
                            fileDest = fileDest[(fileDest.LastIndexOf('\\') + 1)..];
                            fileDest = fileDest.Replace(@"\", " ")
                                .Replace("/", " ")
                                .Replace(":", " ")
                                .Replace("*", " ")
                                .Replace("?", " ")
                                .Replace("\"", " ")
                                .Replace("<", " ")
                                .Replace(">", " ")
                                .Replace("|", " ");
                            fileDest = path + @"\" + fileDest;
                        }
                        General.TestDirectory(fileDest[..fileDest.LastIndexOf('\\')]);
                        try
                        {
                            // Overwrites any existing destination. A failure, such as the file
                            // being open, ends the action with an ERR: result.
                            File.Copy(filename, fileDest, true);
                        }
                        catch (Exception ex)
                        {
                            General.MessageView($"Attention, le Fichier de destination est en cours d'uilisation, vous devez le fermer avant de réessayer\r{ex.Message}",
                                "ActionXlsFusion", -1, General.TypeMessage.Error);
                            return $"ERR:{ex.Message}";
                        }

                        // All link queries are joined with ¥ so that ReplaceAcc runs once over
                        // them. They are then split back, so the split must give one part per link
                        // row in order.
                        string S = "";
                        foreach (DataRow row in DTLink.Rows)
                        {
                            S += $"{row["QUERY"]}{"¥"}";
                        }
                        if (S != "")
                        {
                            S = S[..^1];
                            S = General.ReplaceAcc(rDatas, S);
                            string[] actions2 = S.Split("¥");
                            int sheetCount = DTLink.Rows.Count;
                            for (int t = 0; t < actions2.Length; t++)
                            {
                                DTLink.Rows[t]["QUERY"] = actions2[t];
                            }
                            for (int y = 0; y < sheetCount; y++)
                            {
                                DataRow row = DTLink.Rows[y];
                                // Link rows missing a sheet, a cell or a query are skipped.
                                if ($"{row["SHEET"]}" != "" && $"{row["CELL"]}" != "" && $"{row["QUERY"]}" != "")
                                {
                                    General.MessageView($"Traitement de la requête N° {y + 1}/{sheetCount}",
                                        "");
                                    DataTable? dt = pold.GetDataQuery($"{row["QUERY"]}");
                                    if (dt != null)
                                    {
                                        // CELL may be "B2" or "B2:D9". The appended colon makes
                                        // sure C has two entries, and C[1] is empty for a single
                                        // cell, which means no end range.
                                        string[] C = $"{row["CELL"]}:".Split(":");
                                        // PIVOT is compared with the text "True".
                                        if ($"{row["PIVOT"]}" == "True")
                                        {
                                            // Pivot mode uses only the first result row and writes
                                            // each column's value, without headers, one cell lower
                                            // each time. For example, start B2 and three columns
                                            // fill B2, B3 and B4.
                                            if (dt.Rows.Count == 0) continue;
                                            foreach (DataColumn col in dt.Columns)
                                            {
                                                (int rowIndex, int columnIndex) = XlsExport.GetRowColumnFromCell(C[0]);
                                                DataTable dt2 = new(dt.TableName);
                                                dt2.Columns.Add(col.ColumnName, col.DataType);
                                                DataRow drNew = dt2.NewRow();
                                                drNew[col.ColumnName] = dt.Rows[0][col.ColumnName];
                                                dt2.Rows.Add(drNew);
                                                XlsExport.InsertData(fileDest, dt2, sheetName: $"{row["SHEET"]}", startRange: C[0],
                                                    endRange: C[0], AutoColWidth: false, showColumnHeaders: false,
                                                    DeleteFileIfExist: false);
                                                rowIndex++;
                                                C[0] = XlsExport.GetCellRef(columnIndex, rowIndex);
                                            }
                                        }
                                        else
                                            XlsExport.InsertData(fileDest, dt, sheetName: $"{row["SHEET"]}", startRange: C[0],
                                                endRange: C[1] == "" ? null : C[1], AutoColWidth: false,
                                                showColumnHeaders: false, DeleteFileIfExist: false);
                                    }
                                }
                            }
                        }
                        // Mails the file when any address is set. Otherwise it opens the file
                        // unless NOT_OPEN is true.
                        if (mailTo != "" || cc != "" || cci != "")
                        {
                            string subject = $"{pold.CompileFunction(rDatas, $"{R["MAIL_SUBJECT"]}")}";
                            string body = $"{pold.CompileFunction(rDatas, $"{R["MAIL_BODY"]}")}";
                            bool directSend = General.IsTrue($"{DTParam.Rows[0]["MAIL_DIRECTSEND"]}");
                            // The doEventMail path honours MAIL_DIRECTSEND. The other path runs
                            // Mail.SendMail in a task that is not awaited, so this method returns
                            // before sending ends and the send result is not checked.
                            if (doEventMail) General.SendMailDoEvent(mailTo, subject, body, [fileDest], cc, cci, directSend:directSend);
                            else Task.Run(()=>Mail.SendMail(siC, mailTo, subject, body, [fileDest], cc, cci, directSend: true));

                        }
                        else if (!General.IsTrue($"{DTParam.Rows[0]["NOT_OPEN"]}")) General.FollowHyperlink(fileDest);
                    }
                }
            }
            else General.MessageView("L'action est mal paramétrée", "ActionXlsFusion", -1, General.TypeMessage.Error);

            return "";
        }
        /// <summary>
        /// PARAMETERS is split on ¥: part 0 is the document template expression, part 1 the
        /// selection query, part 3 the destination, and an optional part 4 a flag that stops the
        /// result from opening. With three or fewer parts nothing happens.
        /// </summary>
        public static string Publipostage(PolyData pold, DataRow dr, List<DataRow> rDatas)
        {
            string[] actions = $"{dr["PARAMETERS"]}".Split('¥');
            if (actions.Length > 3)
            {
                List<DataRow> L = [];
                string docName = $"{pold.CompileFunction(rDatas, actions[0])}";
                if (!File.Exists(docName))
                {
                    General.MessageView($"L'action pointe sur un fichier {docName} qui n'existe pas", "ActionPublipostage", -1, General.TypeMessage.Alert);
                    return "";
                }

                // An empty query merges only the first replacement row. If there is none, it stops
                // with an alert.
                string S = General.ReplaceAcc(rDatas, actions[1]) ?? "";
                if (S == "")
                {
                    if (rDatas == null || rDatas.Count == 0)
                    {
                        General.MessageView("L'action de publipostage doit comporter une requête de sélection ou ouverte à partir d'un pelsanex.", "ActionPublipostage", -1, General.TypeMessage.Alert);
                        return "";
                    }
                    L.Add(rDatas[0]);
                }
                else
                {
                    // Each query row becomes one merge record, in query order.
                    DataTable? dt = pold.GetDataQuery(S, "", false, false, false);
                    if (dt == null)
                    {
                        General.MessageView($"Votre requête de publipostage n'est pas correcte\r{S}", "ActionPublipostage", -1, General.TypeMessage.Alert);
                        return "";
                    }
                    foreach (DataRow drp in dt.Rows)
                        L.Add(drp);
                }
                string dest = $"{pold.CompileFunction(rDatas, actions[3])}";
                // WordExport.Fusion returns either an "ERR:" message, which is shown, or the path
                // of the result, which is opened.
                string result = WordExport.Fusion(docName, dest,L);
                if (result.StartsWith("ERR:"))
                    General.MessageView(result, "ActionPublipostage", -1, General.TypeMessage.Error);
                else if (actions.Length < 5 || !General.IsTrue(actions[4]))
                {
                    General.FollowHyperlink(result);
                }
            }
            return "";
        }
        /// <summary>
        /// Reads fields by column name, so dr must have MAIL_AD, MAIL_CC, MAIL_CCI, MAIL_SUBJECT
        /// and MAIL_BODY, as both the settings row and the renamed result rows do. Any reply other
        /// than "OK" is shown as a normal message.
        /// </summary>
        private static void QuerySendMail(SmtpImapConnect siC, DataRow dr, string[] attachments)
        {
            string rep = Mail.SendMail(siC,
                $"{dr["MAIL_AD"]}",
                $"{dr["MAIL_SUBJECT"]}",
                $"{dr["MAIL_BODY"]}",
                attachments,
                $"{dr["MAIL_CC"]}",
                $"{dr["MAIL_CCI"]}", directSend: true);
            if (rep != "OK")
                General.MessageView(rep, "Action_QuerySendMail", 0,
                    General.TypeMessage.Normal);
        }
        /// <summary>
        /// An empty name returns the fixed Temp\Document.pdf that PolyReport compares against. In
        /// other names, characters invalid in file names become dashes. The first two characters
        /// are kept as they are, so a drive prefix such as C: keeps its colon. Backslashes are left
        /// alone, so folders survive.
        /// </summary>
        private static string GetFileNamePolyReport(string filename)
        {
            if (filename == "")
                return Path.GetFullPath(@".\Temp\Document.pdf");
            else
            {
                filename = filename[..Math.Min(2, filename.Length)] + filename[Math.Min(2, filename.Length)..].Replace("/", "-")
                    .Replace("\"", "-")
                    .Replace(":", "-")
                    .Replace("*", "-")
                    .Replace("?", "-")
                    .Replace("<", "-")
                    .Replace(">", "-")
                    .Replace("|", "-");
                // A bare name goes under Temp in the current directory. For example, Report A/B
                // becomes the full path of .\Temp\Report A-B.pdf, because .pdf is added when
                // missing.
                if (!filename.Contains('\\')) filename = @".\Temp\" + filename;
                if (!filename.ToLower().EndsWith(".pdf"))
                    filename += ".pdf";
                return Path.GetFullPath(filename);
            }
        }
        /// <summary>
        /// Builds a report from the connection string, PDF name and PARAMETRE, then loads it with
        /// ID, FILTER and the FUSION lines split on CRLF. On "NoData" it returns before printing,
        /// mailing or copying. Otherwise result is the produced file, which is used for print,
        /// upload and copy.
        /// </summary>
        private string LoadPolyReport(SmtpImapConnect siC, DataRow drp)
        {

            PolyReport.PolyReport PR = new(Pold.ConnectionString, $"{drp["PDFNAME"]}", $"{drp["PARAMETRE"]}");
            string result = PR.Load($"{drp["ID"]}", $"{drp["FILTER"]}", $"{drp["FUSION"]}".Split("\r\n"));
            if (result == "NoData")
                return "NoData";
            switch ($"{drp["TYPE"]}".ToLower())
            {
                case "imprimer":
                    // Printing runs in a task that is not awaited. The IMP printer is used only
                    // when it exists; otherwise default PrinterSettings apply.
                    Task.Run(() => {
                        var printerSettings = new PrinterSettings();
                        if (PrinterSettingsSerializer.PrinterExists($"{drp["IMP"]}")) printerSettings.PrinterName = $"{drp["IMP"]}";
                        PDF.PrintPdf(result, printerSettings);
                    });
                    break;
                case "envoi par mail":
                    // The mail attaches the PDFNAME value given to the report, plus each
                    // ¥-separated ATTACH path resolved to a full path.
                    string[] attachments = [$"{drp["PDFNAME"]}"];
                    if ($"{drp["ATTACH"]}" != "")
                    {
                        string[] S = $"{drp["ATTACH"]}".Split('¥');
                        foreach (string filename in S)
                            attachments = [.. attachments, Path.GetFullPath(filename)];
                    }
                    // siC.DoEvent selects General.SendMailDoEvent, which honours DIRECTSEND.
                    // Otherwise Mail.SendMail is called with directSend true and its reply is not
                    // checked.
                    if (siC.DoEvent)
                        General.SendMailDoEvent($"{drp["EMAIL"]}", $"{drp["SUBJECT"]}", $"{drp["BODY"]}",
                            attachments, $"{drp["CC"]}", $"{drp["CCI"]}",
                            General.IsTrue($"{drp["ACCUSE_RECEPTION_MAIL"]}"),
                            General.IsTrue($"{drp["ACCUSE_LECTURE_MAIL"]}"), $"{drp["IMPORTANCE_MAIL"]}",
                            General.IsTrue($"{drp["DIRECTSEND"]}"));
                    else
                        Mail.SendMail(siC,
                            $"{drp["EMAIL"]}", $"{drp["SUBJECT"]}", $"{drp["BODY"]}",
                            attachments, $"{drp["CC"]}", $"{drp["CCI"]}",
                            General.IsTrue($"{drp["ACCUSE_RECEPTION_MAIL"]}"),
                            General.IsTrue($"{drp["ACCUSE_LECTURE_MAIL"]}"), $"{drp["IMPORTANCE_MAIL"]}", directSend: true);
                    break;
            }
            if ($"{drp["COPY_PDF"]}" != "")
            {
                string fn = $"{drp["COPY_PDF"]}";
                if (fn.StartsWith("ftp://", StringComparison.InvariantCultureIgnoreCase) ||
                    fn.StartsWith("sftp://", StringComparison.InvariantCultureIgnoreCase))
                {
                    string[] param = fn.Split(';');
                    Http.UploadFileToFtp(param[0], result, param[1], param[2]);
                } else
                {
                    // A local target without a backslash is resolved against the current
                    // directory. Otherwise only its name part is cleaned, as in XlsFusion.
                    if (!fn.Contains('\\'))
                        fn = Path.GetFullPath(fn);
                    else
                    {
                        var path = fn[..fn.LastIndexOf('\\')];

                        fn = fn[(fn.LastIndexOf('\\') + 1)..];
                        fn = fn.Replace(@"\", " ")
                            .Replace("/", " ")
                            .Replace(":", " ")
                            .Replace("*", " ")
                            .Replace("?", " ")
                            .Replace("\"", " ")
                            .Replace("<", " ")
                            .Replace(">", " ")
                            .Replace("|", " ");
                        fn = path + @"\" + fn;
                    }
                    General.TestDirectory(fn[..fn.LastIndexOf('\\')]);
                    try
                    {
                        File.Copy(result, fn, true);
                    }
                    catch (Exception e)
                    {
                        // A failed copy is only shown, and the method still returns the report
                        // path.
                        General.MessageView($"Erreur de copie de fichier\r{e.Message}", "ActionPolyReport", -1,
                            General.TypeMessage.Normal);
                    }
                    
                }
                
            }
            return Path.GetFullPath(result);
        }
        #endregion
        #region Images
        /// <summary>
        /// With pars set to "name¶base64", it handles that single image. With an empty pars it
        /// handles every row of Image_Traitement_Table_Image. Each image is decoded, written under
        /// a free name, and then its database row is updated or deleted. It returns "Ok", or "ERR:"
        /// at the first failure, which leaves the remaining rows unhandled.
        /// </summary>
        public string Image(string pars)
        {
            DataTable? dt;
            if (pars != "")
            {
                dt = new DataTable();
                dt.Columns.Add("NOM_FICHIER");
                dt.Columns.Add("IMAGE", typeof(byte[]));
                // pars must contain ¶ followed by valid base64. This runs outside the try block,
                // so a bad value throws to the caller.
                var image = Convert.FromBase64String(pars.Split("¶")[1]);
                dt.Rows.Add(pars.Split("¶")[0], image);
            }
            else dt = Pold.GetDataQuery("SELECT * FROM Image_Traitement_Table_Image");
            // A null query result returns "" and nothing is written.
            if (dt == null) return "";
            
            foreach (DataRow dr in dt.Rows)
            {
                if (!Convert.IsDBNull(dr["IMAGE"]) && !Convert.IsDBNull(dr["NOM_FICHIER"]))
                {
                    string dossier, fichier, ext, path = dr["NOM_FICHIER"].ToString() ?? "";
                    if (path != "")
                    {
                        try
                        {
                            // NOM_FICHIER must contain a backslash. Without one, the substring
                            // throws and the catch returns ERR:.
                            dossier = path[..path.LastIndexOf('\\')];
                            fichier = path[(path.LastIndexOf('\\') + 1)..].Replace("\\", " ")
                                .Replace("/", " ")
                                .Replace(":", " ")
                                .Replace("?", " ")
                                .Replace("*", " ")
                                .Replace("<", " ")
                                .Replace(">", " ")
                                .Replace("|", " ");

                            // The extension is taken from the last dot and lower-cased; a name
                            // without a dot gets .jpg.
                            if (fichier.Contains('.'))
                            {
                                ext = fichier[fichier.LastIndexOf('.')..].ToLower();
                                fichier = fichier[..fichier.LastIndexOf('.')];
                            }
                            else
                            {
                                ext = ".jpg";
                            }

                            fichier = dossier + "\\" + fichier;
                            byte[] imageBytes = (byte[])dr["IMAGE"];
                            var stream = new MemoryStream(imageBytes);
                            // Bytes that cannot be decoded give a null bitmap. The row is then
                            // skipped and the database is left unchanged.
                            using var bitmap = SKBitmap.Decode(stream);
                            if (bitmap != null)
                            {
                                General.TestDirectory(dossier);
                                int i = 1;
                                string nomFinal = fichier;
                                // An existing file gets a numbered variant. For example, photo.jpg
                                // becomes photo (1).jpg, then photo (2).jpg.
                                while (File.Exists($@"{nomFinal + ext}"))
                                {
                                    nomFinal = fichier + " (" + i + ")";
                                    i++;
                                }
                                // Any extension other than bmp, png or gif, including .jpeg, is
                                // encoded as JPEG, while the file keeps its own extension.
                                var formatImage = ext switch
                                {
                                    ".bmp" => SKEncodedImageFormat.Bmp,
                                    ".png" => SKEncodedImageFormat.Png,
                                    ".gif" => SKEncodedImageFormat.Gif,
                                    _ => SKEncodedImageFormat.Jpeg
                                };
                                using var image = SKImage.FromBitmap(bitmap);
                                using var data = image.Encode(formatImage, 100);
                                using var output = File.OpenWrite(nomFinal + ext);
                                data.SaveTo(output);
                                // The row is written back only after the file exists.
                                if (File.Exists(nomFinal + ext))
                                {
                                    // Quotes are doubled so the ID and the path can sit inside SQL
                                    // string literals.
                                    string id = $"{dr["ID"]}".Replace("'", "''");
                                    // A table named IMAGE has the image cleared and the saved path
                                    // stored. Another table with an ID column has the matching
                                    // IMAGE row deleted. The table built from pars has no name and
                                    // no ID, so nothing is written back for it.
                                    if (dt.TableName == "IMAGE")  
                                        Pold.ExecuteQuery($"UPDATE IMAGE SET IMAGE = NULL, DOCUMENT_LIE = '{(nomFinal + ext).Replace("'", "''")}' WHERE ID = '{id}'");
                                    else if (dt.Columns.Contains("ID"))
                                        Pold.ExecuteQuery($"DELETE IMAGE WHERE ID = '{id}'");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            General.MessageView(ex.Message, "Action_Image", -1, General.TypeMessage.Error);
                            return $"ERR:{ex.Message}";
                        }
                    }
                }
            }
            return "Ok";
        }
        #endregion
    }
}
