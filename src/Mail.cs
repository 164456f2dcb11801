/*
 * Sends mail over SMTP with MailKit and files a copy in the IMAP sent folder. It also counts IMAP
 * messages per folder and imports them into a database through PolyData. Each message is keyed by
 * its folder's text, "Ð" and its UID, and GetExcludeId supplies the keys already recorded in
 * TIERS_SUIVI.IMAP_ID. LoadImapFoldersInfos writes TOTAL and RESTE per folder into SYS_IMAP_RECUP.
 * LoadImapMails then reads the rows flagged RECUPERER = 1, imports the unrecorded messages and
 * zeroes RESTE. Errors go to General.MessageView, and SendMail also returns them as a status
 * string.
 */
using System.Data;
using System.Text.RegularExpressions;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MimeKit;

namespace PridaRen;

public static class Mail
{
    /// <summary>
    /// Returns "OK", "ERR:SMTP:…", "ERR:IMAP:…" or "ERR:…" for any other exception. The mailto, cc
    /// and cci lists are separated by ';'.
    /// </summary>
    public static string SendMail(SmtpImapConnect siC, string mailto, string subject, string body = "", string[]? attachments = default, string cc = "", string cci = "", bool originatorDeliveryReportRequested = false,
        bool readReceiptRequested = false,
        string importance = "Normal", bool withSignature = true, bool textBrut = false)
    {
        try
        {
            var message = new MimeMessage();

            message.From.Add(new MailboxAddress(siC.SmtpName, siC.SmtpUsername));
            message.Subject = subject;
            // The signature is appended before the format is chosen, so it gets the same newline
            // conversion as the body.
            if (withSignature) body += "\n" + siC.SmtpSignature;
            // RTF is chosen only when the body starts with {\rtf1 and textBrut is false; textBrut
            // forces plain text; anything else is HTML. An RTF body with textBrut true is
            // therefore sent as plain text.
            var text = body.StartsWith("{\\rtf1") && !textBrut ? new TextPart(MimeKit.Text.TextFormat.RichText) : textBrut ? new TextPart(MimeKit.Text.TextFormat.Plain) : new TextPart(MimeKit.Text.TextFormat.Html);
            // Newlines become HTML breaks: "a\r\nb" is first reduced to "a\nb" and then becomes
            // "a<br>b"; a lone "\r" also becomes "<br>".
            if (text.IsHtml) body = body.Replace("\r\n", "\n").Replace("\n", "<br>").Replace("\r", "<br>");
            text.Text = body;
            message.Body = text;

            if (mailto != "")
                foreach (var to in mailto.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                    if (IsValidEmail(to))
                        message.To.Add(new MailboxAddress("", to));

            if (cc != "")
                foreach (var tocc in cc.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                    if (IsValidEmail(tocc))
                        message.Cc.Add(new MailboxAddress("", tocc));

            if (cci != "")
                foreach (var toccI in cci.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                    if (IsValidEmail(toccI))
                        message.Bcc.Add(new MailboxAddress("", toccI));

            // Empty paths and paths to missing files are skipped.
            if (attachments != null)
                foreach (var attachment in attachments)
                    if (attachment != "" && File.Exists(Path.GetFullPath(attachment)))
                    {
                        // Each attachment wraps the current body in a new multipart/mixed, so two
                        // attachments nest as mixed{mixed{text, first}, second}.
                        var attachmentP = new MimePart
                        {
                            Content = new MimeContent(File.OpenRead(attachment)),
                            ContentDisposition = new ContentDisposition("attachment"),
                            ContentTransferEncoding = ContentEncoding.Base64,
                            FileName = Path.GetFileName(attachment)
                        };

                        // now create the multipart/mixed container to hold the message text and the attachment
                        message.Body = new Multipart("mixed") { message.Body, attachmentP };
                    }

            // English and French labels are accepted with exact case; any other value, such as
            // "high", gives Normal.
            message.Importance = importance switch
            {
                "Low" => MessageImportance.Low,
                "High" => MessageImportance.High,
                "Haute" => MessageImportance.High,
                "Basse" => MessageImportance.Low,
                _ => MessageImportance.Normal
            };

            // Both receipt headers point to the sending account's address.
            if (readReceiptRequested)
                message.Headers.Add("Disposition-Notification-To", siC.SmtpUsername);

            if (originatorDeliveryReportRequested)
                message.Headers.Add("Return-Receipt-To", siC.SmtpUsername);

            var smtp = new SmtpClient();

            // A failed connect is tried once more with the same options; a second failure reaches
            // the outer catch and returns "ERR:".
            try
            {
                smtp.Connect(siC.SmtpServer, siC.SmtpPort, MailKit.Security.SecureSocketOptions.Auto);
            }
            catch
            {
                smtp.Connect(siC.SmtpServer, siC.SmtpPort, MailKit.Security.SecureSocketOptions.Auto);
            }

            // If authentication or sending fails, the method returns here and the IMAP copy is
            // never made.
            try
            {
                smtp.Authenticate(siC.SmtpUsername, siC.SmtpPassword);
                smtp.Send(message);
                smtp.Disconnect(true);
            }
            catch (Exception ex)
            {
                smtp.Disconnect(true);
                General.MessageView(ex.Message, "SendMail", 0, General.TypeMessage.Error);
                return "ERR:SMTP:" + ex.Message;
            }

            // The mail has already gone out at this point, so "ERR:IMAP:" means only that the sent
            // copy could not be stored.
            var imap = new ImapClient();
            try
            {
                try
                {
                    imap.Connect(siC.ImapServer, siC.ImapPort, MailKit.Security.SecureSocketOptions.Auto);
                }
                catch
                {
                    imap.Connect(siC.ImapServer, siC.ImapPort, MailKit.Security.SecureSocketOptions.Auto);
                }

                imap.Authenticate(siC.ImapUsername, siC.ImapPassword);

                // If the Sent special folder is unavailable or the append throws, the first
                // personal folder whose name contains "sent" or "envoyé" (any case) receives the
                // copy. If no folder matches, no copy is kept and the method still returns "OK".
                try
                {
                    imap.GetFolder(MailKit.SpecialFolder.Sent).Append(message, MailKit.MessageFlags.Seen);
                }
                catch
                {
                    foreach (var folder in imap.GetFolders(imap.PersonalNamespaces[0]))
                        if (folder.Name.Contains("sent", StringComparison.CurrentCultureIgnoreCase) || folder.Name.Contains("envoyé", StringComparison.CurrentCultureIgnoreCase))
                        {
                            folder.Append(message, MailKit.MessageFlags.Seen);
                            break;
                        }
                }

                imap.Disconnect(true);
            }
            catch (Exception ex)
            {
                General.MessageView("Erreur envoi mail " + mailto + " \r\n" + ex.Message, "Mail_SendMail", -1, General.TypeMessage.Error);
                return "ERR:IMAP:" + ex.Message;
            }

            General.MessageView("OK:Mail à " + mailto + " bien envoyé", "Mail_SendMail", 0, General.TypeMessage.Normal);
            return "OK";
        }
        catch (Exception ex)
        {
            General.MessageView("Erreur envoi mail " + mailto + " \r\n" + ex.Message, "Mail_SendMail", -1, General.TypeMessage.Error);
            return "ERR:" + ex.Message;
        }
    }

    public static bool IsValidEmail(string email) => Regex.IsMatch(email, @"^[a-zA-Z0-9_.+-]+@[a-zA-Z0-9-]+\.[a-zA-Z0-9-.]+$");

    /// <summary>
    /// Records, for each folder holding messages, its message count (TOTAL) and the count not yet
    /// in the exclusion list (RESTE). Errors are only reported.
    /// </summary>
    public static void LoadImapFoldersInfos(PolyData pold, SmtpImapConnect siC)
    {
        var exclus = GetExcludeId(pold);

        using var client = new ImapClient();
        try
        {
            client.Connect(siC.ImapServer, siC.ImapPort, true);
            client.Authenticate(siC.ImapUsername, siC.ImapPassword);

            var folders = client.GetFolders(client.PersonalNamespaces[0]);
            foreach (var folder in folders)
            {
                // Folders that cannot be selected are skipped; opening them would throw and abort
                // every later folder.
                if ((folder.Attributes & (FolderAttributes.NoSelect | FolderAttributes.NonExistent)) != 0) continue;
                folder.Open(MailKit.FolderAccess.ReadOnly);
                var uids = folder.Search(SearchQuery.All);
                var nb = 0; var tot = 0;
                foreach (var uid in uids)
                {
                    tot++;
                    // For example, folder text INBOX and UID 42 give "INBOXÐ42". This must match
                    // the key built in LoadImapMails and stored in TIERS_SUIVI.
                    if (!exclus.Contains($"{folder}Ð{uid}")) nb++;
                }
                var folderSql = EscapeSql(folder);
                // This is an upsert keyed on UTILISATEUR = USER and DOSSIER. Empty folders get no
                // row, and an existing row keeps its old counts if the folder is now empty.
                if (tot > 0) pold.ExecuteQuery($"IF NOT EXISTS(SELECT * FROM SYS_IMAP_RECUP WHERE UTILISATEUR = USER AND DOSSIER = '{folderSql}') " +
                                               $"INSERT SYS_IMAP_RECUP(DOSSIER, TOTAL, RESTE) SELECT '{folderSql}',{tot},{nb} ELSE " +
                                               $"UPDATE SYS_IMAP_RECUP SET TOTAL = {tot}, RESTE = {nb} WHERE UTILISATEUR = USER AND DOSSIER = '{folderSql}'");
                folder.Close();
            }

            client.Disconnect(true);
        }
        catch (Exception ex)
        {
            General.MessageView("Erreur: " + ex.Message, "GetImapFolders", 0, General.TypeMessage.Error);
        }
    }

    public static void LoadImapMails(PolyData pold, SmtpImapConnect siC)
    {
        var exclus = GetExcludeId(pold);

        var infosFolder = pold.GetDataQuery("SELECT DOSSIER, RESTE FROM SYS_IMAP_RECUP WHERE UTILISATEUR = USER AND RECUPERER = 1");
        // When the query returns null, the method returns before connecting and shows no
        // completion message.
        if (infosFolder == null) return;

        using var client = new ImapClient();
        try
        {
            client.Connect(siC.ImapServer, siC.ImapPort, true);
            client.Authenticate(siC.ImapUsername, siC.ImapPassword);

            var folders = client.GetFolders(client.PersonalNamespaces[0]);
            foreach (var folder in folders)
            {
                // Folders are matched on the same folder text that LoadImapFoldersInfos stored in
                // DOSSIER.
                if (!infosFolder.AsEnumerable().Any(row => row.Field<string>("DOSSIER") == $"{folder}")) continue;

                // The counter starts at RESTE and drops only for imported messages. With RESTE 3
                // and the first message excluded, the progress line shows 3 twice.
                var nbTot = infosFolder.AsEnumerable().First(row => row.Field<string>("DOSSIER") == $"{folder}").Field<int>("RESTE");

                folder.Open(MailKit.FolderAccess.ReadOnly);
                var uids = folder.Search(SearchQuery.All);
                foreach (var uid in uids)
                {
                    // Every message is downloaded, including those the check below then skips.
                    var message = folder.GetMessage(uid);

                    var codeMail = $"{folder}Ð{uid}";
                        
                    General.MessageView($"Plus que {nbTot} messages à récupérer dans le dossier {folder}", "LoadImapMails");
                    if (exclus.Contains(codeMail)) continue;

                    // A null subject or text body is passed as ''. The date is formatted dd/MM/yy
                    // HH:mm:ss for the procedure.
                    pold.ExecuteQuery($"EXEC Specif_Imap_Mail '{EscapeSql(codeMail)}', '{EscapeSql(message.From)}','{EscapeSql(message.Cc)}','{message.Subject?.Replace("'", "''").Trim()}','{message.TextBody?.Replace("'", "''").Trim()}','{message.Date:dd/MM/yy HH:mm:ss}'");
                    nbTot--;
                }

                // RESTE is zeroed once the folder's loop finishes, whatever the counter reached.
                pold.ExecuteQuery($"UPDATE SYS_IMAP_RECUP SET RESTE = 0 WHERE UTILISATEUR = USER AND DOSSIER = '{EscapeSql(folder)}'");

                folder.Close();
            }

            client.Disconnect(true);
        }
        catch (Exception ex)
        {
            // Execution continues past the catch, so the completion message below is shown even
            // after an error.
            General.MessageView("Erreur: " + ex.Message, "GetImapFolders", 0, General.TypeMessage.Alert);
        }

        General.MessageView("Tous les messages ont été récupérés");
    }

    /// <summary>
    /// Returns the keys of messages already imported, or an empty list when the query returns null.
    /// Callers test membership with a linear List.Contains.
    /// </summary>
    private static List<string> GetExcludeId(PolyData pold)
    {
        var exclus = pold.GetDataQuery("SELECT IMAP_ID FROM TIERS_SUIVI WHERE IMAP_ID IS NOT NULL");
        var exclusList = new List<string>();
        if (exclus != null) foreach (DataRow row in exclus.Rows) exclusList.Add($"{row[0]}");
        return exclusList;
    }

    /// <summary>
    /// Null becomes an empty string, and quotes are doubled, so O'Neil becomes O''Neil.
    /// </summary>
    private static string EscapeSql(object? value) => $"{value}".Replace("'", "''");
}
