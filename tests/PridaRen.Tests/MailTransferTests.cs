/*
 * Sends mail, loads IMAP folders, and moves files over FTP, HTTP and SFTP against real local
 * servers, most checks running twice through the Web and non-Web versions chosen by a web flag.
 * Results are checked from the servers' side: the .eml files of the SMTP sink, the IMAP Sent
 * folder, and the FTP and SFTP roots read as local folders under Srv. Each test instance has its
 * own temp folder and a 12-character id put into subjects, paths and folder names, so runs do not
 * see each other's messages or files. MailImapLoadTests puts one message into a new IMAP folder
 * and checks the rows the load functions write.
 */
using System.Data;
using System.Net;
using System.Net.Sockets;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;
using Xunit;

namespace PridaRen.Tests;

// J22 mail and J23 transfers on the real servers that `.ci/servers.sh` starts (run it first, as root):
// IMAP 127.0.0.1:993 (TLS; test CA trusted by the machine, its CRL on :2580), SMTP 127.0.0.1:2525
// (AUTH; writes what it receives to /srv/pridaren/smtp), FTP 127.0.0.1:21 (root /srv/pridaren/ftp),
// SFTP 127.0.0.1:2222 (home /srv/pridaren/sftp). Each test fails at once, naming the script, when a
// server is absent.
public class MailTransferTests
{
    /// <summary>
    /// The same password serves the mail account and the FTP/SFTP user.
    /// </summary>
    const string Host = "127.0.0.1", Pwd = "MotDePasse1", MailUser = "test@pridaren.test", FtpUser = "pridaren";
    const string Srv = "/srv/pridaren";
    readonly string tmp = Directory.CreateTempSubdirectory("pridaren-mt").FullName;
    /// <summary>
    /// Takes the first 12 hex digits of a GUID written without dashes.
    /// </summary>
    readonly string id = Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// xUnit builds a new instance for each test, so every test checks the five ports first.
    /// </summary>
    public MailTransferTests()
    {
        foreach (int port in new[] { 993, 2525, 21, 2222, 2580 })
        {
            using TcpClient c = new();
            // Wait returns false on timeout and a refused connection surfaces as
            // AggregateException; either way Connected stays false and the test fails with the
            // message below.
            try { c.ConnectAsync(Host, port).Wait(2000); } catch (AggregateException) { }
            if (!c.Connected)
                Assert.Fail($"Nothing listens on {Host}:{port}: run `bash .ci/servers.sh` (as root) before these tests.");
        }
    }

    /// <summary>
    /// The default argument lets error tests give a wrong password to SMTP and IMAP at once.
    /// </summary>
    static SmtpImapConnect Connect(string pwd = Pwd) => new()
    {
        SmtpName = "Pridaren Test", SmtpUsername = MailUser, SmtpPassword = pwd, SmtpServer = Host, SmtpPort = 2525,
        SmtpSignature = "Cordialement, le service", ImapServer = Host, ImapPort = 993, ImapUsername = MailUser, ImapPassword = pwd,
    };

    /// <summary>
    /// The recipient list mixes "; " and ";" separators and ends with an entry that is not an
    /// address; the Sent test expects only the two valid To addresses.
    /// </summary>
    static string Send(bool web, SmtpImapConnect siC, string subject, string[]? files = null) => web
        ? Web.Mail.SendMail(siC, "dest@pridaren.test; autre@pridaren.test;pas-une-adresse", subject, "Bonjour\nligne 2", files, "copie@pridaren.test", "cachee@pridaren.test", true, true, "Haute")
        : Mail.SendMail(siC, "dest@pridaren.test; autre@pridaren.test;pas-une-adresse", subject, "Bonjour\nligne 2", files, "copie@pridaren.test", "cachee@pridaren.test", true, true, "Haute");

    /// <summary>
    /// Tries 100 times, about ten seconds, and returns the first sink file whose raw text holds the
    /// subject; the sleep sits in the increment, so the first pass does not wait.
    /// </summary>
    static MimeMessage Received(string subject)
    {
        for (int i = 0; i < 100; i++, Thread.Sleep(100))
            foreach (string f in Directory.GetFiles($"{Srv}/smtp", "*.eml"))
                if (File.ReadAllText(f).Contains(subject))
                    return MimeMessage.Load(f);
        // Throwing XunitException fails the calling test and names the missing subject.
        throw new Xunit.Sdk.XunitException($"SMTP sink got no message '{subject}'");
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SendMail_delivers_and_files_a_copy_in_Sent(bool web)
    {
        string subject = $"Facture {id}";
        string[] files = [Path.Combine(tmp, "facture 12.pdf"), Path.Combine(tmp, "bon.txt")];
        File.WriteAllText(files[0], "%PDF-1.4 test");
        File.WriteAllText(files[1], "bon de livraison");

        // "OK" is the success result; failures start with "ERR:".
        Assert.Equal("OK", Send(web, Connect(), subject, files));

        MimeMessage m = Received(subject);
        Assert.Equal(["dest@pridaren.test", "autre@pridaren.test"], m.To.Mailboxes.Select(a => a.Address));
        Assert.Equal(["copie@pridaren.test"], m.Cc.Mailboxes.Select(a => a.Address));
        // The blind-copy address is looked for among the envelope recipients that the sink records
        // in X-Envelope-To.
        Assert.Contains("cachee@pridaren.test", m.Headers["X-Envelope-To"]);
        // The importance passed as "Haute" maps to MimeKit's High.
        Assert.Equal(MessageImportance.High, m.Importance);
        Assert.Equal(MailUser, m.Headers["Disposition-Notification-To"]);
        Assert.Equal(MailUser, m.Headers["Return-Receipt-To"]);
        // Body newlines become <br>, and the signature follows the body.
        Assert.Contains("Bonjour<br>ligne 2<br>Cordialement, le service", m.HtmlBody);
        // Order().Reverse() gives descending names, so "facture 12.pdf" comes before "bon.txt".
        Assert.Equal(["facture 12.pdf", "bon.txt"], m.Attachments.Select(a => a.ContentDisposition.FileName).Order().Reverse());
        // Reading the attachment back checks that its bytes arrived unchanged.
        Assert.Equal("bon de livraison", new StreamReader(((MimePart)m.Attachments.Single(a => a.ContentDisposition.FileName == "bon.txt")).Content.Open()).ReadToEnd());

        using ImapClient imap = new();
        imap.Connect(Host, 993, true);
        imap.Authenticate(MailUser, Pwd);
        // The copy filed in Sent must be findable by id, flagged Seen, and carry both attachments.
        IMailFolder sent = imap.GetFolder(SpecialFolder.Sent);
        sent.Open(FolderAccess.ReadOnly);
        // Single holds because each theory case runs in its own instance with its own id.
        UniqueId uid = Assert.Single(sent.Search(SearchQuery.SubjectContains(id)));
        Assert.True(sent.Fetch([uid], MessageSummaryItems.Flags)[0].Flags!.Value.HasFlag(MessageFlags.Seen));
        Assert.Equal(2, sent.GetMessage(uid).Attachments.Count());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SendMail_errors_and_IsValidEmail(bool web)
    {
        // With both passwords wrong, the SMTP failure is the one reported.
        Assert.StartsWith("ERR:SMTP:", Send(web, Connect("mauvais"), $"Refus {id}"));
        SmtpImapConnect noImap = Connect();
        noImap.ImapPassword = "mauvais";
        // With only the IMAP password wrong, delivery still happens, but filing the copy fails
        // with an ERR:IMAP: result.
        Assert.StartsWith("ERR:IMAP:", Send(web, noImap, $"Sans copie {id}"));
        // Received throws if the sink never got the message, so this call is itself the check that
        // it was sent.
        Received($"Sans copie {id}");
        SmtpImapConnect noServer = Connect();
        // Nothing listens on port 1, so the connection itself fails.
        noServer.SmtpPort = 1;
        Assert.StartsWith("ERR:", Send(web, noServer, $"Pas de serveur {id}"));
        // A name of this machine that the servers' certificate does not carry
        SmtpImapConnect otherName = Connect();
        otherName.SmtpServer = Dns.GetHostName();
        Assert.StartsWith("ERR:", Send(web, otherName, $"Autre nom {id}"));
        otherName = Connect();
        otherName.ImapServer = Dns.GetHostName();
        // With only the IMAP host changed, the error comes from the IMAP step.
        Assert.StartsWith("ERR:IMAP:", Send(web, otherName, $"Autre nom IMAP {id}"));

        Func<string, bool> valid = web ? Web.Mail.IsValidEmail : Mail.IsValidEmail;
        Assert.True(valid("jean.dupont+devis@exemple-sa.fr"));
        // A domain without a dot and a local part with a space are both rejected.
        Assert.False(valid("jean@localhost"));
        Assert.False(valid("jean dupont@exemple.fr"));
    }

    [Fact]
    public void SendMailDoEvent_writes_an_unsent_eml()
    {
        string pj = Path.Combine(tmp, "devis.txt");
        File.WriteAllText(pj, "devis");
        // No server is involved: the message is written to a file, and "absent.txt" is skipped
        // because no such file exists.
        string file = General.SendMailDoEvent("a@pridaren.test;b@pridaren.test", $"Devis {id}", "Corps", [pj, "absent.txt"], "c@pridaren.test", "d@pridaren.test", importance: "High");
        MimeMessage m = MimeMessage.Load(file);
        Assert.Equal(2, m.To.Count);
        Assert.Equal("c@pridaren.test", m.Cc.Mailboxes.Single().Address);
        Assert.Equal("d@pridaren.test", m.Bcc.Mailboxes.Single().Address);
        Assert.Equal(MessageImportance.High, m.Importance);
        Assert.Equal("1", m.Headers["X-Unsent"]);
        Assert.Equal("devis.txt", Assert.Single(m.Attachments).ContentDisposition.FileName);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Ftp_upload_list_delete(bool web)
    {
        // An accented name with a space checks how paths are encoded in FTP URLs.
        string local = Path.Combine(tmp, "état 1.txt");
        File.WriteAllText(local, "contenu");
        // The folder is made directly on the FTP root's disk before any upload.
        Directory.CreateDirectory($"{Srv}/ftp/{id}");
        Action<string, string, string, string> upload = web ? Web.Ftp.UploadFileToFtp : Ftp.UploadFileToFtp;
        Func<string, string, string, string?> list = web ? Web.Ftp.GetFiles : Ftp.GetFiles;
        Func<string, string, string, bool?> delete = web ? Web.Ftp.DeleteFile : Ftp.DeleteFile;

        upload($"ftp://{Host}/{id}/état 1.txt", local, FtpUser, Pwd);
        upload($"ftp://{Host}/{id}/b.csv", local, FtpUser, Pwd);
        Assert.Equal("contenu", File.ReadAllText($"{Srv}/ftp/{id}/état 1.txt"));
        Assert.Equal($"{Host}/{id}/état 1.txt", list($"ftp://{Host}/{id}/*.txt", FtpUser, Pwd));
        // The source also works without a scheme; entries come one per line, so both line ends are
        // split (0 is StringSplitOptions.None).
        Assert.Equal([$"{Host}/{id}/b.csv", $"{Host}/{id}/état 1.txt"], list($"{Host}/{id}/*.*", FtpUser, Pwd)!.Split(["\r\n", "\n"], 0).Order());
        // No match gives an empty string, while a failed login gives null.
        Assert.Equal("", list($"ftp://{Host}/{id}/*.xml", FtpUser, Pwd));

        Assert.True(delete($"ftp://{Host}/{id}/b.csv", FtpUser, Pwd));
        Assert.False(File.Exists($"{Srv}/ftp/{id}/b.csv"));
        // A second delete of the same file returns false.
        Assert.False(delete($"ftp://{Host}/{id}/b.csv", FtpUser, Pwd));
        Assert.Null(list($"ftp://{Host}/{id}/*.txt", FtpUser, "mauvais"));
        // Unlike listing, an upload with a wrong password throws.
        Assert.ThrowsAny<Exception>(() => upload($"ftp://{Host}/{id}/c.txt", local, FtpUser, "mauvais"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Http_UploadFileToFtp(bool web)
    {
        string local = Path.Combine(tmp, "export 1.csv");
        File.WriteAllText(local, "A;B");
        Directory.CreateDirectory($"{Srv}/ftp/{id}");
        Action<string, string, string, string> upload = web ? Web.Http.UploadFileToFtp : Http.UploadFileToFtp;

        upload($"ftp://{Host}/{id}/export 1.csv", local, FtpUser, Pwd);
        Assert.Equal("A;B", File.ReadAllText($"{Srv}/ftp/{id}/export 1.csv"));
        Assert.ThrowsAny<Exception>(() => upload($"ftp://{Host}/{id}/autre.csv", local, FtpUser, "mauvais"));
        // The failed upload leaves no partial file behind.
        Assert.False(File.Exists($"{Srv}/ftp/{id}/autre.csv"));
    }

    [Fact]
    public void Sftp_upload_download_and_errors()
    {
        string local = Path.Combine(tmp, "relevé.txt");
        File.WriteAllText(local, "relevé de compte");
        // The remote folder depot-id does not exist beforehand, so UploadFile must create it.
        Web.Sftp.UploadFile(Host, FtpUser, Pwd, 2222, local, $"depot-{id}");
        Assert.Equal("relevé de compte", File.ReadAllText($"{Srv}/sftp/depot-{id}/relevé.txt"));

        string back = Directory.CreateDirectory(Path.Combine(tmp, "retour")).FullName;
        Web.Sftp.DownloadFile(Host, FtpUser, Pwd, 2222, $"depot-{id}/relevé.txt", back);
        Assert.Equal("relevé de compte", File.ReadAllText(Path.Combine(back, "relevé.txt")));

        // A missing remote file neither throws nor creates a local file.
        Web.Sftp.DownloadFile(Host, FtpUser, Pwd, 2222, $"depot-{id}/absent.txt", back);
        Assert.False(File.Exists(Path.Combine(back, "absent.txt")));
        // A wrong password does not throw, and the remote folder is not created.
        Web.Sftp.UploadFile(Host, FtpUser, "mauvais", 2222, local, $"refus-{id}");
        Assert.False(Directory.Exists($"{Srv}/sftp/refus-{id}"));
    }

    [Fact]
    public void CopyFiles_to_and_from_ftp()
    {
        string local = Path.Combine(tmp, "commande 7.txt");
        File.WriteAllText(local, "commande");
        // After copying to FTP the local file is gone, so this call moves the file.
        Appli.StandardFunctions.CopyFiles([], local, $"ftp://{Host}/{id}/commande 7.txt", true, FtpUser, Pwd, true, true);
        Assert.Equal("commande", File.ReadAllText($"{Srv}/ftp/{id}/commande 7.txt"));
        Assert.False(File.Exists(local));

        string back = Directory.CreateDirectory(Path.Combine(tmp, "recu")).FullName;
        // A mask on the FTP side downloads matching files and removes them from the server.
        Appli.StandardFunctions.CopyFiles([], $"ftp://{Host}/{id}/*.txt", back, true, FtpUser, Pwd, true, true);
        Assert.Equal("commande", File.ReadAllText(Path.Combine(back, "commande 7.txt")));
        Assert.False(File.Exists($"{Srv}/ftp/{id}/commande 7.txt"));

        // Local files: a mask as source, a folder written with a trailing "*.*" as destination
        Appli.StandardFunctions.CopyFiles([], Path.Combine(back, "*.txt"), Path.Combine(tmp, "copie", "*.*"), true, "", "", true, false);
        Assert.Equal("commande", File.ReadAllText(Path.Combine(tmp, "copie", "commande 7.txt")));
        Appli.StandardFunctions.CopyFiles([], Path.Combine(back, "commande 7.txt"), Directory.CreateDirectory(Path.Combine(tmp, "copie2")).FullName + "/*.*", true, "", "", true, false);
        Assert.Equal("commande", File.ReadAllText(Path.Combine(tmp, "copie2", "commande 7.txt")));
    }
}

// LoadImapFoldersInfos and LoadImapMails: an IMAP folder of the test user (dovecot, .ci/servers.sh) into the SQL Server stand-in
[Collection("db")]
public class MailImapLoadTests(DbFixture db)
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Imap_folders_and_mails_go_into_the_database(bool web)
    {
        var pold = db.Connect();
        // UTILISATEUR defaults to USER, which the checks below expect to be 'dbo'.
        pold.ExecuteQuery("CREATE TABLE SYS_IMAP_RECUP (UTILISATEUR nvarchar(128) NOT NULL DEFAULT USER, DOSSIER nvarchar(255) NOT NULL, TOTAL int NOT NULL DEFAULT 0, RESTE int NOT NULL DEFAULT 0, RECUPERER bit NULL DEFAULT 0)");
        pold.ExecuteQuery("CREATE TABLE TIERS_SUIVI (ID int IDENTITY(1,1) PRIMARY KEY, DATE_SUIVI datetime NULL, OBJET nvarchar(500) NULL, TEXTE nvarchar(max) NULL, E_MAIL nvarchar(500) NULL, CC nvarchar(max) NULL, IMAP_ID nvarchar(500) NULL)");
        // CONVERT style 3 reads day/month/year, so the loader must pass dates in that order.
        pold.ExecuteQuery("CREATE PROCEDURE Specif_Imap_Mail @IMAP_ID nvarchar(500), @DE nvarchar(500), @CC nvarchar(max), @OBJET nvarchar(max), @TEXTE nvarchar(max), @DATE nvarchar(30) AS " +
            "INSERT TIERS_SUIVI(DATE_SUIVI, OBJET, TEXTE, E_MAIL, CC, IMAP_ID) SELECT CONVERT(datetime, @DATE, 3), @OBJET, @TEXTE, @DE, @CC, @IMAP_ID");
        string dossier = "Test-" + Guid.NewGuid().ToString("N")[..8];
        var siC = new SmtpImapConnect { ImapServer = "127.0.0.1", ImapPort = 993, ImapUsername = "test@pridaren.test", ImapPassword = "MotDePasse1" };
        using ImapClient imap = new();
        imap.Connect(siC.ImapServer, 993, true);
        imap.Authenticate(siC.ImapUsername, siC.ImapPassword);
        // The folder is created under the first personal namespace, able to hold messages.
        IMailFolder folder = imap.GetFolder(imap.PersonalNamespaces[0]).Create(dossier, true);
        MimeMessage m = new() { Subject = "Relance d'O'Brien", Date = new DateTimeOffset(2025, 3, 4, 10, 20, 30, TimeSpan.FromHours(1)), Body = new TextPart("plain") { Text = "Bonjour" } };
        m.From.Add(new MailboxAddress("Client", "client@exemple.fr"));
        m.Cc.Add(new MailboxAddress("", "compta@exemple.fr"));
        // The uid of the appended message is what IMAP_ID must carry.
        UniqueId uid = folder.Append(m)!.Value;
        // A folder that only holds folders (\Noselect): made by creating its child alone, which MailKit's Create refuses
        using (TcpClient t = new(siC.ImapServer, 993))
        using (System.Net.Security.SslStream tls = new(t.GetStream()))
        {
            tls.AuthenticateAsClient(siC.ImapServer);
            // The raw LOGIN sends the user and password unquoted, then CREATE makes "dossier-c/x"
            // directly.
            new StreamWriter(tls) { AutoFlush = true }.Write($"a LOGIN {siC.ImapUsername} {siC.ImapPassword}\r\nb CREATE {dossier}-c/x\r\nc LOGOUT\r\n");
            // ReadToEnd returns once the server closes the connection after LOGOUT, so the CREATE
            // has finished before the test goes on.
            new StreamReader(tls).ReadToEnd();
        }
        Action<PolyData, SmtpImapConnect> infos = web ? Web.Mail.LoadImapFoldersInfos : Mail.LoadImapFoldersInfos;
        Action<PolyData, SmtpImapConnect> mails = web ? Web.Mail.LoadImapMails : Mail.LoadImapMails;
        try
        {
            infos(pold, new SmtpImapConnect { ImapServer = "127.0.0.1", ImapPort = 993, ImapUsername = siC.ImapUsername, ImapPassword = "mauvais" });
            // A failed login writes no rows at all.
            Assert.Equal(0, (int?)pold.GetDataScalar("SELECT COUNT(*) FROM SYS_IMAP_RECUP"));

            infos(pold, siC);
            // TOTAL|RESTE of 1|1: one message in the folder, none fetched yet.
            Assert.Equal("1|1", $"{pold.GetDataScalar($"SELECT CONCAT(TOTAL, '|', RESTE) FROM SYS_IMAP_RECUP WHERE UTILISATEUR = 'dbo' AND DOSSIER = '{dossier}'")}");
            // Only folders with RECUPERER = 1 are then loaded.
            pold.ExecuteQuery($"UPDATE SYS_IMAP_RECUP SET RECUPERER = 1 WHERE DOSSIER = '{dossier}'");
            mails(pold, siC);
            // The second load must not add a second row, as Single below shows.
            mails(pold, siC);
            DataRow r = pold.GetDataQuery("SELECT * FROM TIERS_SUIVI")!.Rows.Cast<DataRow>().Single();
            // IMAP_ID is the folder name, "Ð", and the message uid.
            Assert.Equal($"{dossier}Ð{uid}", r["IMAP_ID"]);
            Assert.Equal(("Relance d'O'Brien", "Bonjour", "compta@exemple.fr"), (r["OBJET"], r["TEXTE"], r["CC"]));
            Assert.Contains("client@exemple.fr", $"{r["E_MAIL"]}");
            // The stored time is the message's own clock time, with its offset dropped.
            Assert.Equal(new DateTime(2025, 3, 4, 10, 20, 30), r["DATE_SUIVI"]);
            Assert.Equal(0, (int?)pold.GetDataScalar($"SELECT RESTE FROM SYS_IMAP_RECUP WHERE DOSSIER = '{dossier}'"));
            infos(pold, siC);
            // Refreshing the folder info keeps RESTE at 0, so fetched messages stay counted as
            // fetched.
            Assert.Equal("1|0", $"{pold.GetDataScalar($"SELECT CONCAT(TOTAL, '|', RESTE) FROM SYS_IMAP_RECUP WHERE DOSSIER = '{dossier}'")}");
        }
        finally { folder.Delete(); imap.GetFolder($"{dossier}-c/x").Delete(); }
    }
}
