using FluentFTP;
using System.IO;
using System.Net;


namespace PridaRen;

public static class Ftp
{
    /// <summary>
    /// Retours un liste de tous les fichiers d'un répértoire.
    /// </summary>
    /// <param name="ftp">Le dossier à lister ftp.monftp.com/monrep</param>
    /// <param name="user">Utilisateur de connection</param>
    /// <param name="password">Mot de pass</param>
    /// <returns></returns>
    public static string? GetFiles(string ftp, string user, string password)
    {
        try
        {
            ftp = GetValidFtpName(ftp);
            // The last path segment is treated as a file pattern, such as "*.txt". A segment
            // without a dot throws here, and the catch turns that into null.
            var extention = ftp[(ftp.LastIndexOf('/') + 1)..].Split(".")[1];
            var tmp = "";
            var c = GetNewFtpClient(ftp, user, password);
            c.Connect();

            foreach (FtpListItem x in c.GetListing(ftp[(ftp.IndexOf('/') + 1)..(ftp.LastIndexOf('/') + 1)]))
            {
                // An extension of "*" matches every entry. Any other value matches names ending
                // with it, ignoring case.
                if (x.Name.EndsWith(extention, StringComparison.OrdinalIgnoreCase) || extention == "*")
                {
                    // Each line is the host and directory of the input, plus the entry name.
                    tmp = tmp + ftp.Substring(0, ftp.LastIndexOf('/')) + "/" + x.Name + Environment.NewLine;
                }
            }
            c.Disconnect();

            // Removes the trailing newline.
            if (tmp.Length > 0) tmp = tmp[..^Environment.NewLine.Length];
            return tmp;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Supprimer un fichier sur le ftp indiqué.
    /// </summary>
    /// <param name="ftp">ftp.monftp.com/monrep</param>
    /// <param name="user"></param>
    /// <param name="password"></param>
    /// <returns>true si OK</returns>
    public static bool? DeleteFile(string ftp, string user, string password)
    {
        try
        {
            ftp = GetValidFtpName(ftp);
            FtpClient c = GetNewFtpClient(ftp, user, password);
            c.Connect();
            // The remote path is everything after the first slash. For example, "host/dir/a.txt"
            // deletes "dir/a.txt".
            c.DeleteFile(ftp[(ftp.IndexOf('/') + 1)..]);
            c.Disconnect();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Retours ftp.monftp.com/monrep depuis ftp://ftp.monftp.com/monrep
    /// </summary>
    /// <param name="ftp">l'adresse incluant ou non ftp://</param>
    /// <returns></returns>
    public static string GetValidFtpName(string ftp)
    {
        return ftp.StartsWith("ftp://", StringComparison.CurrentCultureIgnoreCase) ? ftp[6..] : ftp;
    }

    /// <summary>
    /// Crée une Instance de FtpClient
    /// </summary>
    /// <param name="ftp">ftp.monftp.com/monrep</param>
    /// <param name="user">utilisateur</param>
    /// <param name="password">Mot de passe</param>
    /// <returns></returns>
    public static FtpClient GetNewFtpClient(string ftp, string user, string password)
    {
        FtpClient f = new();
        // The host is the text before the first slash. An input with no slash throws here.
        f.Host = ftp[..ftp.IndexOf('/')];
        f.Credentials = new NetworkCredential(user, password);
        return f;
    }

    /// <summary>
    /// Méthode pour télécharger un fichier vers un serveur FTP
    /// </summary>
    /// <param name="ftpUrl">L'URL du serveur FTP où le fichier sera téléchargé.</param>
    /// <param name="filePath">Le chemin du fichier local à téléchargé.</param>
    /// <param name="username"></param>
    /// <param name="password"></param>
    public static void UploadFileToFtp(string ftpUrl, string filePath, string username, string password)
    {
        try
        {
            using var ftp = new FtpClient(new Uri(ftpUrl).Host, new NetworkCredential(username, password));
            ftp.Connect();
            using FileStream fileStream = File.OpenRead(filePath);
            string remotePath = Uri.UnescapeDataString(new Uri(ftpUrl).AbsolutePath);
            var status = ftp.UploadStream(fileStream, remotePath, FtpRemoteExists.Overwrite);
            Console.WriteLine($"Upload File Complete, status {status}");
            ftp.Disconnect();
        }
        catch (Exception ex)
        {
            Console.WriteLine("Erreur lors de l'upload FTP : " + ex.Message);
            // The error is logged and rethrown, so callers still receive the exception.
            throw;
        }
    }
}
