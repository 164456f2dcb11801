/*
 * Sends mail over SMTP using the settings in SmtpImapConnect and then appends a copy to the IMAP
 * sent folder. It also counts and imports IMAP messages into the database. LoadImapFoldersInfos
 * writes each folder's total and remaining counts to SYS_IMAP_RECUP, and LoadImapMails reads the
 * folders flagged RECUPERER and passes each new message to Specif_Imap_Mail. Both skip ids already
 * stored in TIERS_SUIVI.IMAP_ID, built as the folder text, "Ð" and the message uid, so all three
 * places must use the same format.
 */
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net.Security;

namespace PridaRen.Web
{
    public static class Mail
    {
        public static async void SendOauth2Gmail()
        {
        }
        /// <summary>
        /// Returns "OK" on success and "ERR:" when building the message or connecting fails. It
        /// returns "ERR:SMTP:" when authentication or sending fails, and "ERR:IMAP:" when the mail
        /// was already sent but the sent-folder copy failed.
        /// </summary>
        public static string SendMail(SmtpImapConnect siC, string mailto, string subject, string body = "", string[]? attachments = null, string cc = "", string cci = "", bool originatorDeliveryReportRequested = false, bool readReceiptRequested = false, string importance = "Normal", bool withSignature = true, bool textBrut = false)
        {
            MimeMessage message;
            try
            {
                message = new MimeMessage();
                message.From.Add(new MailboxAddress(siC.SmtpName, siC.SmtpUsername));
                message.Subject = subject;

                // The signature is appended before the format is chosen, so in HTML mode its
                // newline also becomes a <br>.
                if (withSignature)
                    body = body + "\n" + siC.SmtpSignature;

                TextPart textPart;
                // A body starting with the RTF header goes out as rich text unless textBrut is
                // set. textBrut gives plain text, and anything else is HTML with each line break
                // turned into "<br>", so "a\r\nb" becomes "a<br>b".
                if (body.StartsWith(@"{\rtf1") && !textBrut)
                {
                    textPart = new TextPart(MimeKit.Text.TextFormat.RichText);
                }
                else if (textBrut)
                {
                    textPart = new TextPart(MimeKit.Text.TextFormat.Plain);
                }
                else
                {
                    textPart = new TextPart(MimeKit.Text.TextFormat.Html);
                    body = body.Replace("\r\n", "\n").Replace("\n", "<br>").Replace("\r", "<br>");
                }
                textPart.Text = body;
                message.Body = textPart;

                if (mailto != "")
                {
                    // Addresses are separated by ';'. Entries that fail IsValidEmail are dropped without notice.
                    foreach (string ma in mailto.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (IsValidEmail(ma))
                            message.To.Add(new MailboxAddress("", ma));
                    }
                }
                if (cc != "")
                {
                    foreach (string mc in cc.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (IsValidEmail(mc))
                            message.Cc.Add(new MailboxAddress("", mc));
                    }
                }
                // cci entries become Bcc recipients and are filtered the same way as To and Cc.
                if (cci != "")
                {
                    foreach (string ma in cci.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (IsValidEmail(ma))
                            message.Bcc.Add(new MailboxAddress("", ma));
                    }
                }
                // Each file that exists wraps the current body in a new multipart/mixed, so two
                // attachments give mixed{mixed{text, file1}, file2}. Empty paths and missing files
                // are skipped.
                if (attachments != null)
                {
                    foreach (string att in attachments)
                    {
                        if (att != "" && File.Exists(Path.GetFullPath(att)))
                        {
                            var attachment = new MimePart
                            {
                                Content = new MimeContent(System.IO.File.OpenRead(att), ContentEncoding.Default)
                            };
                            attachment.ContentDisposition = new ContentDisposition(ContentDisposition.Attachment);
                            attachment.ContentTransferEncoding = ContentEncoding.Base64;
                            attachment.FileName = Path.GetFileName(att);
                            message.Body = new Multipart("mixed") { message.Body, attachment };
                        }
                    }
                }
                // Accepts the English and French values, case-sensitively. Any other value,
                // including "normal" in lower case, gives Normal.
                message.Importance = importance switch
                {
                    "Low" => MessageImportance.Low,
                    "High" => MessageImportance.High,
                    "Haute" => MessageImportance.High,
                    "Basse" => MessageImportance.Low,
                    _ => MessageImportance.Normal,
                };
                // Both receipt headers send the reply to the SMTP username.
                if (readReceiptRequested)
                    message.Headers.Add("Disposition-Notification-To", siC.SmtpUsername);
                if (originatorDeliveryReportRequested)
                    message.Headers.Add("Return-Receipt-To", siC.SmtpUsername);
            }
            catch (Exception ex)
            {
                General.ShowMsg("Erreur envoi mail " + mailto + " \r\n" + ex.Message, General.TypeMessage.Error);
                return "ERR:" + ex.Message;
            }

            try
            {
                // The connect is tried a second time with the same options. A second failure goes
                // to the outer catch and returns "ERR:".
                using var smtpClient = new SmtpClient();
                try
                {
                    smtpClient.Connect(siC.SmtpServer, siC.SmtpPort, SecureSocketOptions.Auto);
                }
                catch
                {
                    smtpClient.Connect(siC.SmtpServer, siC.SmtpPort, SecureSocketOptions.Auto);
                }
                try
                {
                    smtpClient.Authenticate(siC.SmtpUsername, siC.SmtpPassword);
                    smtpClient.Send(message);
                    smtpClient.Disconnect(true);
                }
                catch (Exception ex)
                {
                    // If Disconnect itself throws here, the exception reaches the outer catch and
                    // the result is "ERR:" instead of "ERR:SMTP:".
                    smtpClient.Disconnect(true);
                    General.ShowMsg(ex.Message, General.TypeMessage.Error);
                    return "ERR:SMTP:" + ex.Message;
                }

                // IMAP connexion
                try
                {
                    // From here on the mail has already been sent, so a failure only means the
                    // sent-folder copy is missing.
                    using var imapClient = new MailKit.Net.Imap.ImapClient();
                    try
                    {
                        imapClient.Connect(siC.ImapServer, siC.ImapPort, SecureSocketOptions.Auto);
                    }
                    catch
                    {
                        imapClient.Connect(siC.ImapServer, siC.ImapPort, SecureSocketOptions.Auto);
                    }
                    imapClient.Authenticate(siC.ImapUsername, siC.ImapPassword);
                    try
                    {
                        if (imapClient != null)
                        {

                            // The copy is marked Seen. When the special-folder lookup returns null
                            // nothing is appended. Only an exception leads to the name scan below.
                            MailKit.IMailFolder? sentFolder = imapClient.GetFolder(MailKit.SpecialFolder.Sent);
                            if (sentFolder != null)
                                sentFolder.Append(message, MessageFlags.Seen);
                        }
                    }
                    catch
                    {
                        // Falls back to the first folder in the personal namespace whose name
                        // contains "sent" or "envoyé", ignoring case. If none matches, no copy is
                        // stored.
                        var folders = imapClient.GetFolders(imapClient.PersonalNamespaces[0]);
                        foreach (var folder in folders)
                        {
                            if (folder.Name.Contains("sent", StringComparison.CurrentCultureIgnoreCase) || folder.Name.Contains("envoyé", StringComparison.CurrentCultureIgnoreCase))
                            {
                                folder.Append(message, MessageFlags.Seen);
                                break;
                            }
                        }
                    }
                    if (imapClient != null)
                        imapClient.Disconnect(true);
                }
                catch (Exception ex)
                {
                    General.ShowMsg("Erreur envoi mail " + mailto + " \r\n" + ex.Message, General.TypeMessage.Error);
                    return "ERR:IMAP:" + ex.Message;
                }
                General.ShowMsg("OK:Mail à " + mailto + " bien envoyé");
                return "OK";
            }
            catch (Exception ex)
            {
                General.ShowMsg("Erreur envoi mail " + mailto + " \r\n" + ex.Message, General.TypeMessage.Error);
                return "ERR:" + ex.Message;
            }

        }
        /// <summary>
        /// Requires letters, digits or _ . + - before the @, then a host label, a dot and more
        /// labels. A host without a dot fails, and so do accented letters.
        /// </summary>
        public static bool IsValidEmail(string email)

        {
            const string expression = @"^[a-zA-Z0-9_.+-]+@[a-zA-Z0-9-]+\.[a-zA-Z0-9-.]+$";
            return System.Text.RegularExpressions.Regex.IsMatch(email, expression);
        }

        /// <summary>
        /// Connects with SSL and scans every folder in the first personal namespace. Any exception
        /// stops the remaining folders and is shown as a message.
        /// </summary>
        public static void LoadImapFoldersInfos(PolyData pold, SmtpImapConnect siC)
        {
            List<string> lExclude = GetExcludeId(pold);
            using (var imapClient = new MailKit.Net.Imap.ImapClient())
            {
                try
                {
                    imapClient.Connect(siC.ImapServer, siC.ImapPort, true);
                    imapClient.Authenticate(siC.ImapUsername, siC.ImapPassword);

                    var folders = imapClient.GetFolders(imapClient.PersonalNamespaces[0]);
                    foreach (var folder in folders)
                    {
                        // Folders flagged NoSelect or NonExistent cannot be opened, so they are
                        // skipped.
                        if ((folder.Attributes & (FolderAttributes.NoSelect | FolderAttributes.NonExistent)) != 0) continue;
                        folder.Open(FolderAccess.ReadOnly);
                        // Récupérer les messages dans ce dossier
                        var uids = folder.Search(MailKit.Search.SearchQuery.All);

                        int restMsg = 0;
                        int totalMsg = 0;
                        foreach (var uid in uids)
                        {
                            totalMsg++;
                            // Uses the same key format as LoadImapMails and TIERS_SUIVI.IMAP_ID.
                            // For example, a folder with 10 messages of which 3 are already stored
                            // gives TOTAL 10 and RESTE 7.
                            if (!lExclude.Contains($"{folder}Ð{uid}"))
                                restMsg++;

                        }
                        string dossier = $"{folder}".Replace("'", "''");
                        // Inserts or updates the current database user's row for this folder.
                        // Empty folders write nothing, so any earlier counts stay as they were.
                        if (totalMsg > 0)
                            pold.ExecuteQuery($"IF NOT EXISTS(SELECT * FROM SYS_IMAP_RECUP WHERE UTILISATEUR = USER AND DOSSIER = '{dossier}') " +
                                $"INSERT SYS_IMAP_RECUP(DOSSIER, TOTAL, RESTE) SELECT '{dossier}',{totalMsg},{restMsg} ELSE " +
                                $"UPDATE SYS_IMAP_RECUP SET TOTAL = {totalMsg}, RESTE = {restMsg} WHERE UTILISATEUR = USER AND DOSSIER = '{dossier}'");
                        folder.Close();
                    }
                    imapClient.Disconnect(true);
                }
                catch (Exception ex)
                {
                    General.ShowMsg("Erreur: " + ex.Message, General.TypeMessage.Error);
                }
            }
        }
        /// <summary>
        /// Imports only folders whose SYS_IMAP_RECUP row has RECUPERER = 1. RESTE is used as a
        /// countdown shown for each message, and it is reset to 0 once a folder is done. The final
        /// message appears even after an error.
        /// </summary>
        public static void LoadImapMails(PolyData pold, SmtpImapConnect siC)
        {
            List<string> lExclude = GetExcludeId(pold);
            var dt = pold.GetDataQuery("SELECT DOSSIER, RESTE FROM SYS_IMAP_RECUP WHERE UTILISATEUR = USER AND RECUPERER = 1");
            if (dt == null) return;

            using (var imapClient = new MailKit.Net.Imap.ImapClient())
            {

                try
                {
                    imapClient.Connect(siC.ImapServer, siC.ImapPort, true);
                    imapClient.Authenticate(siC.ImapUsername, siC.ImapPassword);
                    foreach (MailKit.IMailFolder folder in imapClient.GetFolders(imapClient.PersonalNamespaces[0]))
                    {
                        // Rows match on the folder's string form, which is the same text that
                        // LoadImapFoldersInfos stores in DOSSIER.
                        if (dt.AsEnumerable().Any(row => row.Field<string>("DOSSIER") == $"{folder}"))
                        {
                            // A null RESTE makes Field<int> throw, and the outer catch then stops
                            // all the remaining folders.
                            int restMsg = dt.AsEnumerable().First(row => row.Field<string>("DOSSIER") == $"{folder}").Field<int>("RESTE");
                            folder.Open(MailKit.FolderAccess.ReadOnly);
                            // Récupérer les messages dans ce dossier
                            foreach (MailKit.UniqueId uid in folder.Search(MailKit.Search.SearchQuery.All))
                            {
                                // Each message is downloaded before the exclusion check, including
                                // messages that are already stored.
                                MimeKit.MimeMessage message = folder.GetMessage(uid);
                                string imapId = $"{folder}Ð{uid}";
                                General.ShowMsg($"Plus que {restMsg} messages à récupérer dans le dossier {folder}");
                                if (!lExclude.Contains(imapId))
                                {
                                    // Passes the id, sender, Cc, subject, text body and a date
                                    // formatted dd/MM/yy HH:mm:ss, with quotes doubled. A null
                                    // subject or body is sent as ''.
                                    pold.ExecuteQuery($"EXEC Specif_Imap_Mail '{imapId.Replace("'", "''")}', '{message.From.ToString().Replace("'", "''")}','{message.Cc.ToString().Replace("'", "''")}','{message.Subject?.Replace("'", "''").Trim()}','{message.TextBody?.Replace("'", "''").Trim()}','{message.Date:dd/MM/yy HH:mm:ss}'");
                                    restMsg--;
                                }
                            }
                            pold.ExecuteQuery($"UPDATE SYS_IMAP_RECUP SET RESTE = 0 WHERE UTILISATEUR = USER AND DOSSIER = '{$"{folder}".Replace("'", "''")}'");
                            folder.Close();
                        }

                    }
                    imapClient.Disconnect(true);
                }
                catch (Exception ex)
                {
                    General.ShowMsg("Erreur: " + ex.Message, General.TypeMessage.Alert);
                }
            }
            General.ShowMsg("Tous les messages ont été récupérés");

        }

        /// <summary>
        /// Collects every IMAP_ID stored in TIERS_SUIVI, not only those of the current user. It
        /// returns an empty list when the query gives null.
        /// </summary>
        private static List<string> GetExcludeId(PolyData pold)
        {
            var dtEx = pold.GetDataQuery("SELECT IMAP_ID FROM TIERS_SUIVI WHERE IMAP_ID IS NOT NULL");
            List<string> lExclude = new List<string>();
            if (dtEx != null)
            {
                foreach (DataRow dr in dtEx.Rows)
                {
                    lExclude.Add($"{dr[0]}");
                }
            }

            return lExclude;
        }

    }
}
