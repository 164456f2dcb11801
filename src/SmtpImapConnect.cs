namespace PridaRen
{
    //---------------------------------------------------
    // Paramètres de connexion SMTP (envoi) et IMAP (copie dans les éléments envoyés, lecture)
    public class SmtpImapConnect
    {
        public string SmtpName = "";
        public string SmtpUsername = "";
        public string SmtpPassword = "";
        public string SmtpServer = "";
        public int SmtpPort = 25;
        public string SmtpSignature = "";
        public string ImapServer = "";
        public int ImapPort = 993;
        public string ImapUsername = "";
        public string ImapPassword = "";
        public bool DoEvent = false;
    }
}
