/*
 * Runs a list of configured actions read from an XML element. Each row of an action table is
 * filtered by its INACTIF flag and CONDITION, then dispatched by its ACTION text to a query
 * export, a PolyReport run, an Excel template fill, a Word mail merge, or an HTTP GET or POST.
 * Parameters arrive as strings split on ¶, ¥ or ¤ separators, and pieces are evaluated through
 * Pold.CompileFunction or ReplaceAcc against the caller's rows before use. Errors are mostly
 * reported through ShowMsg rather than thrown. Mail sending shares the SmtpImapConnect passed into
 * Action.
 */
using PridaRen.Export;
using PridaRen.PolyReport;
using PridaRen.Web;
using PridaRen;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml;
using static PridaRen.General;
using static PridaRen.Web.Http;

namespace PridaRen.Appli
{
    /// <summary>
    /// Holds no fields; every method works from its arguments and from the statically reachable
    /// Pold and General members.
    /// </summary>
    public class Actions
    {
        public Actions() { }

        /// <summary>
        /// Builds the action table from the actionlist child of elt and runs its rows in table
        /// order. A row runs when INACTIF is not true and its compiled CONDITION is empty or true.
        /// If the condition is not true but IsQuit recognises it, the loop stops and every later
        /// row is skipped. ACTION values not matched by the switch do nothing.
        /// </summary>
        public void Action(SmtpImapConnect siC, XmlElement elt, List<DataRow> ReplaceDatas)
        {
            try
            {
                // The schema comes from TablesDefinition, so the columns read below exist even
                // when elt has no actionlist node; in that case the table stays empty and the loop
                // runs zero times.
                DataTable dt = TablesDefinition.GetActionListDt();
                XmlElement? xe = elt.SelectSingleNode("actionlist") as XmlElement;
                if (xe != null)
                {
                    XmlUtilities.FillDataTableWithXml(xe, dt);
                }
                foreach (DataRow dr in dt.Rows)
                {
                    if (!Convert.ToBoolean(Isnull(dr["INACTIF"], false)))
                    {
                        string condition = Pold.CompileFunction("" + dr["CONDITION"], false).ToString() ?? "";
                        // An empty compiled condition means the row runs unconditionally; a
                        // non-empty one that is neither true nor a quit value just skips this row.
                        if (condition == "" || IsTrue(condition))
                        {
                            // ToLower makes the match ignore case, but the French labels must
                            // otherwise match exactly, accents included, e.g. "Requête" selects
                            // Query while "Requete" selects nothing.
                            switch ($"{dr["ACTION"]}".ToLower())
                            {
                                case "requête":
                                    Query(siC, dr);
                                    break;
                                case "polyreport":
                                    DataTable dtr = TablesDefinition.GetPolyReportParams();
                                    LoadDatatableWithStringValue(dtr, $"{dr["PARAMETERS"]}");
                                    // The report runs only when PARAMETERS parses into exactly one
                                    // row; zero or several rows skip the action without a message.
                                    if (dtr.Rows.Count == 1) PolyReport(siC, dtr.Rows[0], ReplaceDatas);
                                    break;
                                case "fusion excel":
                                    // XlsFusion and Publipostage are static and receive Pold
                                    // explicitly; their returned strings, including any ERR: text,
                                    // are ignored here.
                                    XlsFusion(siC, Pold, dr, ReplaceDatas);
                                    break;
                                case "publipostage":
                                    Publipostage(Pold, dr, ReplaceDatas);
                                    break;
                                case "api post":
                                    // ApiPost and ApiGet are async void, so Action moves on to the
                                    // next row without waiting for the HTTP work, and their
                                    // exceptions are handled inside them rather than by the catch
                                    // below.
                                    ApiPost(dr, ReplaceDatas);
                                    break;
                                case "api get":
                                    ApiGet(dr, ReplaceDatas);
                                    break;
                            }
                        }
                        else if (IsQuit(condition))
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception escaping a handler ends the whole action list at that row; only
                // its message is shown.
                ShowMsg(ex.Message, TypeMessage.Error);
            }
        }

        /// <summary>
        /// API GET'actionlist/actionl[0]
        /// Adresse/http://localhost:3000/api/utilisateurs¶userMail/{MAILINT}¶userPass/motdepasse¶token/¶sqlproc/myFunctionJsonAction¶file/c:\temp\test.pdf
        /// retourne un Json dont le premier champ doit pointer sur un message utilisateur.
        /// userMail/{MAILINT}¶userPass/motdepasse sont optionnels et servent à la récupération d'un token SI le token n'est pas renseigné.
        /// le second champs peut recevoir le nom d'une procédure stockée, le résultat du premier champ de la procédure doit être un tableau de type TABLE des TABLEAUX_TABLES (PROC EXEC @RET = proc @JsonResult = AppliJsonResult OUTPUT)
        /// le troisième est la possibilité pour télécharger un fichier.
        /// </summary>
        /// <param name="dr"></param>
        /// <param name="rDatas"></param>
        private static async void ApiGet(DataRow dr, List<DataRow> rDatas)
        {
            try
            {
                // Column 2 of the row holds the ¶-separated parameters, read by position as URL,
                // mail, password, token, procedure and file. Fewer than six parts make an index
                // throw, which the catch below turns into a message.
                var prm = $"{dr[2]}".Split("¶");
                string url = $"{Pold.CompileFunction(rDatas, prm[0], false, false, false)}";
                if (url == "")
                {
                    ShowMsg("L'action API GET n'est pas correctement paramétrée, il n'y a pas d'URL spécifiée.", TypeMessage.Error);
                    return;
                }
                string userMail = $"{Pold.CompileFunction(rDatas, prm[1], false, false, false)}";
                string userPass = $"{Pold.CompileFunction(rDatas, prm[2], false, false, false)}";
                string token = $"{Pold.CompileFunction(rDatas, prm[3], false, false, false)}";
                string proc = $"{Pold.CompileFunction(rDatas, prm[4], false, false, false)}";
                string file = $"{Pold.CompileFunction(rDatas, prm[5], false, false, false)}";

                // A token is requested only when both mail and password are non-empty, from the
                // same URL used for the data; the result replaces any token given in the fourth
                // part.
                if (userMail!="" && userPass!="")
                {
                    // Contacter notre API pour obtenir le token
                    token = await Api.GetOAuthToken(url, userMail, userPass);
                }
                // The procedure name gates the GET itself: with an empty proc no JSON is fetched,
                // though a file download can still follow below.
                if (proc != "")
                {
                    // Contacter notre API pour obtenir un Json
                    HttpResponseMessage response = await Api.GetAsync(url, token);
                    if (!response.IsSuccessStatusCode)
                    {
                        ShowMsg($"Erreur de récupération de contnu depuis API GET\r\n" +
                            $"{response.StatusCode} : {response.ReasonPhrase}", TypeMessage.Error);
                    }
                    else
                    {
                        string jsonResult = await response.Content.ReadAsStringAsync();
                        // The whole response body becomes one quoted string argument to the
                        // procedure; doubling apostrophes keeps it a single literal, e.g.
                        // {"n":"l'x"} is sent as '{"n":"l''x"}'. The returned scalar is shown as
                        // an OK message when non-empty.
                        string msg = $"{Pold.GetDataScalar($"EXEC {proc} '{jsonResult.Replace("'", "''")}'")}";
                        if (msg != "")
                            ShowMsg(msg, TypeMessage.Ok);
                    }
                }
                if (file != "")
                {
                    // The download uses the same URL and token as the GET above, so with both proc
                    // and file set the URL is requested twice.
                    await Api.DownloadFileAsync(url, file, token);
                }
            }
            catch (Exception ex)
            {
                ShowMsg(ex.Message, TypeMessage.Error);
            }
        }

        /// <summary>
        /// API POST'actionlist/actionl[1]
        /// Adresse/http://localhost:3000/api/upload¶token/¶json/¶file/*.axs
        /// </summary>
        /// <param name="dr"></param>
        /// <param name="rDatas"></param>
        private static async void ApiPost(DataRow dr, List<DataRow> rDatas)
        {
            try
            {
                // Same six positional ¶ parts as ApiGet, with the last two being JSON content and
                // file paths; fewer parts throw and are reported by the outer catch.
                var prm = $"{dr[2]}".Split("¶");
                string url = $"{Pold.CompileFunction(rDatas, prm[0], false, false, false)}";
                if (url == "")
                {
                    ShowMsg("L'action API POST n'est pas correctement paramétrée, il n'y a pas d'URL spécifiée.", TypeMessage.Error);
                    return;
                }
                string userMail = $"{Pold.CompileFunction(rDatas, prm[1], false, false, false)}";
                string userPass = $"{Pold.CompileFunction(rDatas, prm[2], false, false, false)}";
                string token = $"{Pold.CompileFunction(rDatas, prm[3], false, false, false)}";
                string content = $"{Pold.CompileFunction(rDatas, prm[4], false, false, false)}";
                string contentFile = $"{Pold.CompileFunction(rDatas, prm[5], false, false, false)}";

                if (userMail!="" && userPass!="")
                {
                    // Contacter notre API pour obtenir le token
                    token = await Api.GetOAuthToken(url, userMail, userPass);
                }
                // Unlike ApiGet, POST stops when no token is available, whether it was given
                // directly or obtained just above.
                if (token == "") 
                {
                    ShowMsg("L'action API POST n'est pas correctement paramétrée, nous ne recevons pas de token.", TypeMessage.Error);
                    return;
                }
                // JSON and file uploads are independent; a failed JSON post is reported but the
                // file uploads below still run.
                if (content != "")
                {
                    // Contacter notre API pour envoi du jons
                    HttpResponseMessage response = await Api.PostJsonAsync(url, token, content);
                    if (!response.IsSuccessStatusCode)
                    {
                        ShowMsg($"Erreur d'envoi de contnu vers API POST\r\n" +
                            $"{response.StatusCode} : {response.ReasonPhrase}", TypeMessage.Error);
                    }
                }
                if (contentFile != "")
                {
                    // Contacter notre API pour envoi du fichier en Multipart/form-data
                    foreach (string file in contentFile.Split("¥"))
                    {
                        // An entry containing "*." is split into directory and pattern, e.g.
                        // c:\temp\*.axs enumerates c:\temp with the pattern *.axs.
                        if (file.Contains("*."))
                        {
                            // Je prépare l'envoi de tous les fichiers qui corespondent
                            try
                            {
                                foreach (string fileSend in Directory.EnumerateFiles(Path.GetDirectoryName(file)!, Path.GetFileName(file)))
                                {
                                    HttpResponseMessage response = await Api.PostFileAsync(url, token, fileSend);
                                    if (!response.IsSuccessStatusCode)
                                    {
                                        ShowMsg($"Erreur d'envoi de fichier vers API POST\r\n" +
                                            $"{response.StatusCode} : {response.ReasonPhrase}", TypeMessage.Error);
                                        // The first failed upload of a pattern returns from the
                                        // method, so later matches and later ¥ entries are not
                                        // sent.
                                        return;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Errors from path splitting, enumeration or an upload inside this
                                // pattern are shown, and the loop continues with the next ¥ entry.
                                ShowMsg("Erreur de préparation de fichier vers API POST\r" + ex.Message, TypeMessage.Error);
                            }
                        }
                        else
                        {
                            // A plain path that does not exist is skipped with no message; a
                            // failed upload here is reported and the loop continues.
                            if (File.Exists(file))
                            {
                                HttpResponseMessage response = await Api.PostFileAsync(url, token, file);
                                if (!response.IsSuccessStatusCode)
                                {
                                    ShowMsg($"Erreur d'envoi de fichier vers API POST\r" +
                                        $"{response.StatusCode} : {response.ReasonPhrase}", TypeMessage.Error);
                                }
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                ShowMsg(ex.Message, TypeMessage.Error);
            }
        }




        /// <summary>
        /// QUERY'actionlist/actionl[0]
        /// Téléchargement/fcgm%20lsac%20r/-¶Oui¶Proposer¶2020-05-15¶Toutes¶Non¶Non¶Non¶vide
        /// </summary>
        /// <param name="siC"></param>
        /// <param name="dr"></param>
        /// <see cref="TablesDefinition.GetQueryParams"/>
        private void Query(SmtpImapConnect siC, DataRow dr)
        {
            // raquête1¶sql/§CA¤OUI¤¤¤fichier.csv¤Oui§
            try
            {
                // An empty PARAMETERS string ends the action with no message.
                if ($"{dr["PARAMETERS"]}" == "") return;
                DataTable dtp = TablesDefinition.GetQueryParams();
                LoadDatatableWithStringValue(dtp, dr["PARAMETERS"]?.ToString() ?? "");
                // Only a single parsed parameter row is handled; zero or several rows do nothing.
                if (dtp.Rows.Count == 1)
                {
                    DataRow drp = dtp.Rows[0];
                    string query = "" + drp["SQL"];

                    string action = ("" + drp["TYPE"]).ToLower();
                    // FILENAME is compiled first; an empty result falls back to a rooted default
                    // name beginning with a backslash.
                    string fileDest = Pold.CompileFunction(drp["FILENAME"]?.ToString(), false)?.ToString() ?? "";
                    if (fileDest == "") fileDest = @"\Requête Séquoia.csv";
                    DataTable? dte = Pold.GetDataQuery(query);
                    // A null query result ends the action silently; an empty table still goes on
                    // to be written or mailed.
                    if (dte == null) return;
                    // TYPE was lowercased above, so matching ignores case; any other value runs
                    // the query and then does nothing with it.
                    switch (action)
                    {
                        case "envoyer par mail":
                            // Without MAIL_DISPATCH the whole result is written once, with an
                            // empty separator default here, and mailed as one attachment using the
                            // mail columns of the parameter row.
                            if (!Convert.ToBoolean(Isnull(drp["MAIL_DISPATCH"], false)))
                            {
                                SaveDataTableToFile(dte, fileDest, Convert.ToBoolean(Isnull(drp["FILE_APPEND"], false)), Convert.ToBoolean(Isnull(drp["FILE_HEADER"], false)), drp["FILE_SEPARATOR"]?.ToString() ?? "",
                                    false, drp["FILE_ENCODING"]?.ToString() ?? "");
                                QuerySendMail(siC, drp, new string[] { fileDest });
                            }
                            else
                            {
                                // With MAIL_DISPATCH every result row is its own mail, so the
                                // query must supply at least five columns.
                                if (dte.Columns.Count < 5)
                                {
                                    ShowMsg("Le paramétrage de votre requête doit comporter au moins 5 Colonnes", TypeMessage.Error);
                                    return;
                                }
                                // The first five columns are renamed by position to address, CC,
                                // BCC, subject and body, whatever their names in the query, so
                                // QuerySendMail can read the row directly.
                                dte.Columns[0].ColumnName = "MAIL_AD";
                                dte.Columns[1].ColumnName = "MAIL_CC";
                                dte.Columns[2].ColumnName = "MAIL_CCI";
                                dte.Columns[3].ColumnName = "MAIL_SUBJECT";
                                dte.Columns[4].ColumnName = "MAIL_BODY";
                                // MAIL_DIRECTSEND is added and copied from the parameter row onto
                                // each result row before that row is mailed without attachments.
                                dte.Columns.Add("MAIL_DIRECTSEND", typeof(bool));
                                foreach (DataRow r in dte.Rows)
                                {
                                    r["MAIL_DIRECTSEND"] = drp["MAIL_DIRECTSEND"];
                                    QuerySendMail(siC, r, Array.Empty<string>());
                                }
                            }
                            break;
                        case "fichier texte":
                            // The text file uses ";" as separator when FILE_SEPARATOR is null,
                            // unlike the mail branch above.
                            SaveDataTableToFile(dte, fileDest, Convert.ToBoolean(Isnull(drp["FILE_APPEND"], false)), Convert.ToBoolean(Isnull(drp["FILE_HEADER"], false)), drp["FILE_SEPARATOR"]?.ToString() ?? ";",
                                false, drp["FILE_ENCODING"]?.ToString() ?? "");
                            // The text file is mailed only when at least one of address, CC or BCC
                            // is filled in the parameter row.
                            if ($"{drp["MAIL_AD"]}" != "" || $"{drp["MAIL_CC"]}" != "" || $"{drp["MAIL_CCI"]}" != "")
                                QuerySendMail(siC, drp, new string[] { fileDest });
                            break;
                        case "fichier xml":
                            // XML export takes its schema flag and root and child element names
                            // from the parameter row and never sends mail.
                            XmlUtilities.SaveDataTableToXml(dte, fileDest, Convert.ToBoolean(Isnull(drp["FILE_WITHSCHEMA"], false)), false, drp["FILE_ROOTXML"]?.ToString() ?? "", drp["FILE_CHILDXML"]?.ToString() ?? "");
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                ShowMsg(ex.Message ?? "", TypeMessage.Error);
            }

        }

        /// <summary>
        /// Produces one or more reports and returns the produced paths joined by \r. When column 2
        /// holds a dispatch query, each result row overwrites fields of drParam in place and
        /// triggers one report. Otherwise each field is evaluated once from RDatas and a single
        /// report is produced.
        /// </summary>
        public string PolyReport(SmtpImapConnect siC, DataRow drParam, List<DataRow> RDatas)
        {
            // dispatch(poly)¨IMP'PARAMETRE'PDFNAME'EMAIL'SUBJECT¤BODY¤CC¤CCI¤MAIL FROM¤Copie PDF ¤ATTACH¤FUSION

            string r = "";
            // Column 1 is the filter template and PDFNAME the name template; both are saved before
            // the loop because drParam is overwritten on every row.
            string filterParam = $"{drParam[1]}";
            string pdfParam = $"{drParam["PDFNAME"]}";
            if ($"{drParam[2]}" != "")
            {
                bool inError = false;
                // The dispatch query is first passed through ReplaceAcc with RDatas; a null table
                // returns an empty string with no report.
                DataTable? dte = Pold.GetDataQuery(ReplaceAcc(RDatas, $"{drParam[2]}", ref inError), "", false, false, false);
                if (dte == null) return "";
                // TYPE prefixes are compared ignoring case, so both "Export..." and "imp..."
                // select the file-name-from-column-1 path below.
                bool isexport = $"{drParam["TYPE"]}".StartsWith("export", StringComparison.InvariantCultureIgnoreCase);
                bool isImport = $"{drParam["TYPE"]}".StartsWith("imp", StringComparison.InvariantCultureIgnoreCase);
                int cols = dte.Columns.Count;
                int nbrEnr = 0;
                int nbrRow = dte.Rows.Count;
                foreach (DataRow rv in dte.Rows)
                {
                    // For export or import, column 1 names the output file; otherwise column 1 is
                    // the mail address, and the name comes from column 8 when the query has at
                    // least nine columns, falling back to the saved template.
                    if (isexport | isImport)
                        drParam["PDFNAME"] = GetFileNamePolyReport($"{rv[1]}");
                    else
                    {
                        drParam["EMAIL"] = rv[1];
                        if (rv.Table.Columns.Count >= 9)
                            drParam["PDFNAME"] = $"{rv[8]}" == "" ? GetFileNamePolyReport(pdfParam) : GetFileNamePolyReport($"{rv[8]}");
                        else
                        {
                            bool ie = false;
                            // With fewer than nine columns the saved template is evaluated from
                            // RDatas, not from the current query row.
                            drParam["PDFNAME"] = GetFileNamePolyReport(Pold.CompileFunction(ReplaceAcc(RDatas, pdfParam, ref ie), false).ToString() ?? "");
                        }
                    }
                    // StopMessage is cleared only around the progress message and set again before
                    // the report runs; it is cleared once more after the loop before the final
                    // message.
                    General.StopMessage = false;
                    ShowMsg($"Création document {nbrEnr + 1}/{nbrRow}");
                    General.StopMessage = true;
                    string pdfname = $"{drParam["PDFNAME"]}";
                    // Optional columns by position: 2 subject, 3 body, 4 file name, 5 CC, 6 BCC, 7
                    // sender, 8 copy target, 9 extra attachments, 10 fusion. With four columns,
                    // e.g., only subject and body are set, and the other fields keep whatever
                    // earlier rows or the caller left in drParam.
                    if (cols > 2) drParam["SUBJECT"] = rv[2];
                    if (cols > 3) drParam["BODY"] = rv[3];
                    if (cols > 4) pdfname = $"{rv[4]}"; // PDFNAME
                    if (cols > 5) drParam["CC"] = rv[5];
                    if (cols > 6) drParam["CCI"] = rv[6];
                    if (cols > 7) drParam["MAILFROM"] = rv[7];
                    if (cols > 8) drParam["COPY_PDF"] = rv[8]; // Copie
                    if (cols > 9) drParam["ATTACH"] = rv[9]; // Autres fichiersà joindre
                    if (cols > 10) drParam["FUSION"] = rv[10];
                    // {dispatch} in the filter template is replaced, ignoring case, by column 0
                    // with apostrophes doubled, e.g. O'Neil in CODE='{dispatch}' gives
                    // CODE='O''Neil'.
                    drParam["FILTER"] = filterParam.Replace("{dispatch}", $"{rv[0]}".Replace("'", "''"), StringComparison.InvariantCultureIgnoreCase);
                    // A name from column 4 skipped GetFileNamePolyReport, so it is normalised
                    // here. An empty name or the default temp Document.pdf becomes a GUID name, so
                    // rows do not write to the same file.
                    if (pdfname == "" || pdfname == GetFileNamePolyReport("")) pdfname = GetTmpFile($"{Guid.NewGuid()}.pdf");
                    // A bare file name is placed through GetTmpFile, and .pdf is appended when
                    // missing, in any case.
                    if (Path.GetFileName(pdfname) == pdfname)
                        pdfname = GetTmpFile(pdfname ?? "");
                    if (!pdfname.EndsWith(".pdf", StringComparison.InvariantCultureIgnoreCase)) pdfname = pdfname + ".pdf";

                    drParam["PDFNAME"] = pdfname;
                    // Each report's returned path, or NoData, is appended followed by \r.
                    r = r + LoadPolyReport(siC, drParam) + "\r";
                    nbrEnr++;
                }
                General.StopMessage = false;
                ShowMsg("Traitement Terminé");
            }
            else
            {
                bool inError = false;
                // Without a dispatch query every field is evaluated once from RDatas; EMAIL, CC,
                // CCI and MAILFROM pass an extra false to ReplaceAcc, unlike the other fields.
                drParam["FILTER"] = Pold.CompileFunction(ReplaceAcc(RDatas, filterParam, ref inError), false);
                drParam["PDFNAME"] = GetFileNamePolyReport(Pold.CompileFunction(ReplaceAcc(RDatas, $"{drParam["PDFNAME"]}", ref inError), false).ToString() ?? "");
                drParam["EMAIL"] = Pold.CompileFunction(ReplaceAcc(RDatas, $"{drParam["EMAIL"]}", ref inError, false), false);
                drParam["SUBJECT"] = Pold.CompileFunction(ReplaceAcc(RDatas, $"{drParam["SUBJECT"]}", ref inError), false);
                drParam["BODY"] = Pold.CompileFunction(ReplaceAcc(RDatas, $"{drParam["BODY"]}", ref inError), false);
                drParam["CC"] = Pold.CompileFunction(ReplaceAcc(RDatas, $"{drParam["CC"]}", ref inError, false), false);
                drParam["CCI"] = Pold.CompileFunction(ReplaceAcc(RDatas, $"{drParam["CCI"]}", ref inError, false), false);
                drParam["MAILFROM"] = Pold.CompileFunction(ReplaceAcc(RDatas, $"{drParam["MAILFROM"]}", ref inError, false), false);
                drParam["COPY_PDF"] = Pold.CompileFunction(ReplaceAcc(RDatas, $"{drParam["COPY_PDF"]}", ref inError), false);
                drParam["ATTACH"] = Pold.CompileFunction(ReplaceAcc(RDatas, $"{drParam["ATTACH"]}", ref inError), false);
                drParam["FUSION"] = Pold.CompileFunction(ReplaceAcc(RDatas, $"{drParam["FUSION"]}", ref inError), false);
                return LoadPolyReport(siC, drParam);
            }
            return r;
        }

        /// <summary>
        /// Copies a workbook template, fills sheets with query results at given cells, then mails
        /// the copy or opens it. PARAMETERS must split on ¥ into exactly two parts: the file and
        /// mail settings, then the sheet link rows. With doEventMail the mail goes through
        /// SendMailDoEvent; otherwise it is sent on an unawaited task.
        /// </summary>
        public static string XlsFusion(SmtpImapConnect siC, PolyData pold, DataRow dr, List<DataRow> rDatas, bool doEventMail = false)
        {
            // Fichier¶L:\CEGID_EXPERT\ERP\Référentiel\SEQUOIA-REPRISES-PXPX-PZ-PE\ControleProd2025-10-08.xlsx¤Tester
            // Onglet¶Test¤SELECT '''ceci est un test avec des apostrophes en premier caractère''' number_col,6 age_col,8 height_col,5 start_date¥Test¤URixxxxx¤SELECT 'eooo' Titre,'deadsdfdslldssd|qkdld|dmlsdmddmsxcxxc' soutitre¥Essai¤A100¤SELECT 6.456 Pi,'2025-10-05' Date_du_jour,'¡PdF & Co¢ ±Při£ 9,99€¥'½ Étiquette¥Test¤B9¤select substring(lib,1,255) lib from NAT_TABLE order by ARRET¥sql¤A10¤¤M:\Expert2018-2017_17-326\Données Affaires Archivées\1102\NAT_TABLE_NAT00001.xml
            DataTable dtPrm = TablesDefinition.GetXlsFusionParams();
            DataTable dtOng = TablesDefinition.GetXlsFusionLinks();
            string[] parms = $"{dr["PARAMETERS"]}".Split("¥");
            // Any other number of ¥ parts shows a parameter error and returns an empty string.
            if (parms.Length == 2)
            {
                LoadDatatableWithStringValue(dtPrm, parms[0]);
                LoadDatatableWithStringValue(dtOng, parms[1]);
                // Both parsed tables need at least one row; only the first settings row is used.
                if (dtPrm.Rows.Count > 0 && dtOng.Rows.Count > 0)
                {
                    DataRow prm = dtPrm.Rows[0];
                    if ($"{prm["FILENAME"]}" == "")
                        return "";
                    DateTime DT = DateTime.Now;
                    string fileName = $"{pold.CompileFunction(rDatas, $"{prm["FILENAME"]}", false, false, false)}";
                    string fileDest = $"{pold.CompileFunction(rDatas, $"{prm["DESTINATION"]}", false, false, false)}";
                    string mailTo = $"{pold.CompileFunction(rDatas, $"{prm["MAIL_AD"]}", false, false, false)}";
                    string cc = $"{pold.CompileFunction(rDatas, $"{prm["MAIL_CC"]}", false, false, false)}";
                    string cci = $"{pold.CompileFunction(rDatas, $"{prm["MAIL_CCI"]}", false, false, false)}";
                    ShowMsg($"Préparation du transfert vers votre feuille de calcul");
                    // Without a destination the copy goes to the temp folder, named from the
                    // current time plus the source extension, e.g. "Fusion ddMMyy HHmmss.xlsx";
                    // the extension slice needs a dot in the source name.
                    if (fileDest == "")
                        fileDest = GetTmpFile($"Fusion {DT:ddMMyy HHmmss}{fileName[(fileName.LastIndexOf('.'))..]}");
                    else
                    {
                        // Ici nettoyage des paramètres de path pour éviter les path traversal
                        fileDest = ReplaceAcc(rDatas, fileDest);
                        // A destination without a backslash is first made absolute against the
                        // current directory; then only its final name is cleaned, characters
                        // invalid in names becoming spaces, while the directory part is kept as
                        // given.
                        if (!fileDest.Contains('\\'))
                            fileDest = Path.GetFullPath(fileDest);
                        var dir = Path.GetDirectoryName(fileDest)!;
                        fileDest = Path.GetFileName(fileDest);
                        fileDest = fileDest.Replace("\\", " ").Replace("/", " ").Replace(":", " ").Replace("*", " ").Replace("?", " ").Replace("\"", " ").Replace("<", " ").Replace(">", " ").Replace("|", " ");
                        fileDest = Path.Combine(dir, fileDest);
                    }
                    TestDirectory(Path.GetDirectoryName(fileDest)!);
                    try
                    {
                        // The template overwrites any existing destination; a copy failure stops
                        // the action and returns ERR: followed by the message.
                        File.Copy(fileName, fileDest, true);
                    }
                    catch (Exception ex)
                    {
                        ShowMsg("Attention, le Fichier ne peut-être ouvert.\r" + ex.Message, TypeMessage.Error);
                        return "ERR:" + ex.Message;
                    }
                    string sqAll = "";
                    // All QUERY texts are joined with ¥, passed through ReplaceAcc in one call,
                    // then split back into their rows, e.g. Q1 and Q2 become "Q1¥Q2¥".
                    foreach (DataRow drOng in dtOng.Rows) sqAll = $"{sqAll}{drOng["QUERY"]}¥";
                    if (sqAll != "")
                    {
                        // Drops the trailing ¥. Splitting back assumes the substituted values add
                        // or remove no ¥, otherwise queries shift between rows or the row index
                        // overruns.
                        sqAll = sqAll[0..^1];
                        sqAll = ReplaceAcc(rDatas, sqAll);
                        string[] eachRequest = sqAll.Split("¥");
                        int nbrRequests = dtOng.Rows.Count;
                        for (int i = 0; i < eachRequest.Length; i++) dtOng.Rows[i]["QUERY"] = eachRequest[i];
                        for (int i = 0; i < nbrRequests; i++)
                        {
                            DataRow drOng = dtOng.Rows[i];
                            // A link row is used only when sheet, cell and query are all filled;
                            // others are skipped silently.
                            if ($"{drOng["SHEET"]}" != "")
                            {
                                if ($"{drOng["CELL"]}" != "")
                                {
                                    if ($"{drOng["QUERY"]}" != "")
                                    {
                                        ShowMsg($"Traitement de la requête N° {i + 1}/{nbrRequests}");
                                        DataTable? dt = pold.GetDataQuery($"{drOng["QUERY"]}");
                                        if (dt != null)
                                        {
                                            // CELL is either a start cell or start:end; the
                                            // appended colon guarantees two parts, so A10 gives
                                            // A10 and an empty end, which is passed as null.
                                            string[] cellToStart = $"{drOng["CELL"]}:".Split(":");
                                            // WITH_FORMAT matches "true" ignoring case, while
                                            // PIVOT must be exactly "True".
                                            bool withFormat = String.Equals($"{drOng["WITH_FORMAT"]}", "true", StringComparison.CurrentCultureIgnoreCase);
                                            if ($"{drOng["PIVOT"]}" == "True")
                                            {
                                                // Traitement pivot
                                                if (dt.Rows.Count == 0) continue;
                                                // Pivot mode writes only the first result row, each
                                                // column as its own one-row table, stepping one row
                                                // down per column, e.g. columns Pi and Date starting
                                                // at A100 land at A100 and A101.
                                                foreach (DataColumn dc in dt.Columns)
                                                {
                                                    (int rw, int cl) = Export.XlsExport.GetRowColumnFromCell(cellToStart[0]);
                                                    DataTable dtpivot = new(dt.TableName);
                                                    dtpivot.Columns.Add(dc.ColumnName, dc.DataType);
                                                    DataRow drr = dtpivot.NewRow();
                                                    drr[dc.ColumnName] = dt.Rows[0][dc.ColumnName];
                                                    dtpivot.Rows.Add(drr);
                                                    Export.XlsExport.InsertData(fileDest, dtpivot, null, $"{drOng["SHEET"]}", cellToStart[0], cellToStart[0], false, withoutFormat: !withFormat);
                                                    rw = rw + 1;
                                                    cellToStart[0] = Export.XlsExport.GetCellRef(cl, rw, false);
                                                }
                                            }
                                            else
                                            {

                                                Export.XlsExport.InsertData(fileDest, dt, null, $"{drOng["SHEET"]}", cellToStart[0], cellToStart[1] == "" ? null : cellToStart[1], false, withoutFormat: !withFormat);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Mail is sent when any recipient field is filled; otherwise the copy is
                    // opened unless NOT_OPEN is true.
                    if (mailTo != "" || cc != "" || cci != "")
                    {
                        string subject = $"{pold.CompileFunction(rDatas, $"{prm["MAIL_SUBJECT"]}", false, false, false)}";
                        string body = $"{pold.CompileFunction(rDatas, $"{prm["MAIL_BODY"]}", false, false, false)}";
                        bool directSend = IsTrue($"{dtPrm.Rows[0]["MAIL_DIRECTSEND"]}");
                        // The background SendMail task is not awaited, so this method returns
                        // before the mail is sent and its result is discarded; SendMailDoEvent
                        // also receives the MAIL_DIRECTSEND flag.
                        if (doEventMail)
                            SendMailDoEvent(mailTo, subject, body, new string[] { fileDest }, cc, cci, false, false, "Normal", directSend);
                        else
                            Task.Run(() => {return Web.Mail.SendMail(siC, mailTo, subject, body, new string[] { fileDest }, cc, cci, false, false, "Normal"); });
                    }
                    else if (!IsTrue($"{dtPrm.Rows[0]["NOT_OPEN"]}")) FollowHyperlink(fileDest);
                }
            }
            else
            {
                ShowMsg("L'action est mal paramétrée", TypeMessage.Error);
            }
            return "";
        }

        /// <summary>
        /// Runs a Word mail merge. PARAMETERS split on ¥ supplies the template path in part 0, an
        /// optional query in part 1, the result path in part 3, and an optional part 4 that, when
        /// true, keeps the result from being opened.
        /// </summary>
        public static string Publipostage(PolyData pold, DataRow dr, List<DataRow> rDatas)
        {

            //c:\temp\MonDoc.docx¶sql/¥c:\temp\NomResultat.docx¥Non
            string[] parms = $"{dr["PARAMETERS"]}".Split("¥");
            // Three or fewer parts return an empty string with no message.
            if (parms.Length > 3)
            {
                List<DataRow> drs = new();
                string fileSrc = $"{pold.CompileFunction(rDatas, parms[0], false, false, false)}";
                if (!File.Exists(fileSrc))
                {
                    ShowMsg("L'action pointe sur un fichier " + fileSrc + " qui n'existe pas", TypeMessage.Alert);
                    return "";
                }
                // An empty query falls back to the first row of rDatas alone; without rDatas the
                // action stops with an alert.
                string query = ReplaceAcc(rDatas, parms[1]) ?? "";
                if (query == "")
                {
                    // On utilse le rDatas fourni par le pelsanex
                    if (rDatas == null || rDatas.Count == 0)
                    {
                        ShowMsg("L'action de publipostage doit comporter une requête de sélection ou ouverte à partir d'un pelsanex.", TypeMessage.Alert);
                        return "";
                    }
                    drs.Add(rDatas[0]);
                }
                else
                {
                    // on utilise la requête fournie
                    DataTable? dt = pold.GetDataQuery(query, "", false);
                    if (dt == null)
                    {
                        ShowMsg("Votre requête de publipostage n'est pas correcte" + "\r" + query, TypeMessage.Alert);
                        return "";
                    }
                    // With a query, every result row becomes one merge record, in query order.
                    foreach (DataRow dr1 in dt.Rows) drs.Add(dr1);
                }
                string fileDest = $"{pold.CompileFunction(rDatas, parms[3], false, false, false)}";
                // Fusion returns either an ERR: message, which is shown, or the result path, which
                // is opened unless part 4 is true.
                string resultat = WordExport.Fusion(fileSrc, fileDest, drs);
                if (resultat.StartsWith("ERR:"))
                    ShowMsg(resultat, TypeMessage.Error);
                else
                {
                    if (parms.Length < 5 || !IsTrue(parms[4]))
                        FollowHyperlink(resultat);
                }
            }
            return "";
        }

        /// <summary>
        /// Turns a report name into a full .pdf path. Empty becomes Document.pdf in the temp
        /// folder, and invalid characters after the first two become "-", so a drive prefix such as
        /// C: keeps its colon. A bare name is placed in the temp folder.
        /// </summary>
        static string GetFileNamePolyReport(string filename)
        {
            if (filename == "")
                return GetTmpFile(@"Document.pdf");
            else
            {
                // E.g. on Windows C:\out/a:b?.pdf keeps "C:", then "/", ":" and "?" become "-",
                // giving C:\out-a-b-.pdf; backslashes are kept, and slashes too where the
                // separator is "/".
                filename = filename[..Math.Min(2, filename.Length)] +
                    filename[Math.Min(2, filename.Length)..].Replace("/", Path.DirectorySeparatorChar == '/' ? "/" : "-").Replace("\"", "-").Replace(":", "-").Replace("*", "-").Replace("?", "-").Replace("<", "-").Replace(">", "-").Replace("|", "-");
                if (Path.GetFileName(filename) == filename)
                    filename = GetTmpFile(filename);
                if (!filename.ToLower().EndsWith(".pdf"))
                    filename = filename + ".pdf";
            }
            return Path.GetFullPath(filename);
        }

        /// <summary>
        /// En retour le nom du fichier
        /// </summary>
        /// <param name="siC"></param>
        /// <param name="drp"></param>
        /// <returns></returns>
        private string LoadPolyReport(SmtpImapConnect siC, DataRow drp)
        {
            // Builds the report from the connection string, PDFNAME and PARAMETRE, then blocks on
            // Load with ID, FILTER and FUSION split into lines on CRLF. The returned value is used
            // as the produced file path; NoData returns at once, with no print, mail or copy.
            PolyReport.PolyReport pdf = new(Pold.ConnectionString, $"{drp["PDFNAME"]}", $"{drp["PARAMETRE"]}");
            string result = pdf.Load($"{drp["ID"]}", $"{drp["FILTER"]}", $"{drp["FUSION"]}".Split("\r\n")).GetAwaiter().GetResult();
            if (result == "NoData")
                return "NoData";
            string[] files;
            // Printing runs on an unawaited task; mail attaches PDFNAME rather than the returned
            // path. Other TYPE values only produce the file and any copy.
            switch (($"{drp["TYPE"]}").ToLower())
            {
                case "imprimer":
                    Task.Run(() => { PDF.PrintPdf(result, "", $"{drp["IMP"]}", false); });
                    break;
                case "envoi par mail":
                    files = new string[] { $"{drp["PDFNAME"]}" };
                    if ($"{drp["ATTACH"]}" != "")
                    {
                        // Il y a des pièces jointes supplémentaires, ATTENTION ce sont les chemins qui doivent être indiqués
                        string[] moreFiles = $"{drp["ATTACH"]}".Split("¥");
                        foreach (string file in moreFiles)
                        {
                            // Each ¥-separated ATTACH entry is made absolute against the current
                            // directory and appended after the report file.
                            files = [.. files, Path.GetFullPath(file)];
                        }
                    }
                    // siC.DoEvent chooses SendMailDoEvent, which also receives DIRECTSEND, over a
                    // direct SendMail call.
                    if (siC.DoEvent)
                        SendMailDoEvent($"{drp["EMAIL"]}", $"{drp["SUBJECT"]}", $"{drp["BODY"]}", files, $"{drp["CC"]}"
                            , $"{drp["CCI"]}", IsTrue($"{drp["ACCUSE_RECEPTION_MAIL"]}"), IsTrue($"{drp["ACCUSE_LECTURE_MAIL"]}")
                            , $"{drp["IMPORTANCE_MAIL"]}", IsTrue($"{drp["DIRECTSEND"]}"));
                    else
                        Web.Mail.SendMail(siC, $"{drp["EMAIL"]}", $"{drp["SUBJECT"]}", $"{drp["BODY"]}", files, $"{drp["CC"]}"
                            , $"{drp["CCI"]}", IsTrue($"{drp["ACCUSE_RECEPTION_MAIL"]}"), IsTrue($"{drp["ACCUSE_LECTURE_MAIL"]}")
                            , $"{drp["IMPORTANCE_MAIL"]}");

                    break;
            }
            if ($"{drp["COPY_PDF"]}" != "")
            {
                // On fait une copie du document
                string destPath = $"{drp["COPY_PDF"]}";
                // FTP targets carry credentials after the URL as url;user;password. Uri gives -1
                // for a scheme without a known default port, so an sftp URL with no port uses 22;
                // the remote path is the unescaped URI path.
                if (destPath.StartsWith("ftp://", StringComparison.InvariantCultureIgnoreCase) || destPath.StartsWith("sftp://", StringComparison.InvariantCultureIgnoreCase))
                {
                    var infoFtp = destPath.Split(';');
                    Uri uri = new(infoFtp[0]);
                    if (uri.Scheme == "sftp") Sftp.UploadFile(uri.Host, infoFtp[1], infoFtp[2], uri.Port > 0 ? uri.Port : 22, result, Uri.UnescapeDataString(uri.AbsolutePath));
                    else UploadFileToFtp(infoFtp[0], result, infoFtp[1], infoFtp[2]);
                }
                else
                {
                    // A local target without a backslash is made absolute; otherwise it is split
                    // at the last backslash and only the name part has invalid characters turned
                    // into spaces.
                    if (!destPath.Contains('\\'))
                        destPath = Path.GetFullPath(destPath);
                    else
                    {
                        var dir = destPath[..destPath.LastIndexOf('\\')];
                        destPath = destPath[(destPath.LastIndexOf('\\') + 1)..];
                        destPath = destPath.Replace("\\", " ").Replace("/", " ").Replace(":", " ").Replace("*", " ").Replace("?", " ").Replace("\"", " ").Replace("<", " ").Replace(">", " ").Replace("|", " ");
                        destPath = dir + "\\" + destPath;
                    }
                    TestDirectory(Path.GetDirectoryName(destPath)!);
                    // A failed copy is only shown; the method still returns the report path.
                    try { File.Copy(result, destPath, true); } catch (Exception ex) { ShowMsg("Erreur de copie de fichier\r" + ex.Message); }
                }
            }
            return Path.GetFullPath(result);
        }

        /// <summary>
        /// Test les données du Datarow pour Mail et fichiers à joindre
        /// </summary>
        /// <param name="siC"></param>
        /// <param name="dr"></param>
        /// <param name="attachments"></param>
        private static void QuerySendMail(SmtpImapConnect siC, DataRow dr, string[] attachments)
        {
            // Reads the MAIL_ columns from whichever row it gets, either the query parameter row
            // or a renamed result row, so both must carry those names; any reply other than OK is
            // shown.
            string res = Web.Mail.SendMail(siC, $"{dr["MAIL_AD"]}", $"{dr["MAIL_SUBJECT"]}", $"{dr["MAIL_BODY"]}",
                attachments, $"{dr["MAIL_CC"]}", $"{dr["MAIL_CCI"]}", false, false);
            if (res != "OK")
                ShowMsg(res);
        }

    }
}
