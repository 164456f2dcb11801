using Renci.SshNet;

namespace PridaRen.Web
{
    public static class Sftp
    {
        // Fonction pour uploader un fichier vers un serveur SFTP
        public static void UploadFile(string host, string username, string password, int port, string localFilePath, string remoteDirectory)
        {
            // Every failure, including connect, authentication and file errors, is caught and
            // shown as a message, so the caller never sees an exception and cannot tell whether
            // the upload succeeded.
            try
            {
                // Créer une connexion SFTP
                var connectionInfo = new ConnectionInfo(host, port, username,
                    new PasswordAuthenticationMethod(username, password));

                // Disposing the client closes the connection on both success and error.
                using (var sftp = new SftpClient(connectionInfo))
                {
                    sftp.Connect();
                    // Vérifier si le dossier distant existe, sinon le créer
                    if (!sftp.Exists(remoteDirectory))
                        sftp.CreateDirectory(remoteDirectory);
                    // Envoyer le fichier vers le serveur SFTP
                    using var fileStream = File.OpenRead(localFilePath);
                    // The remote file keeps the local file name, so uploading two files with the
                    // same name into one folder targets the same remote path.
                    var remoteFilePath = $"{remoteDirectory.TrimEnd('/')}/{Path.GetFileName(localFilePath)}";
                    sftp.UploadFile(fileStream, remoteFilePath);
                }
            }
            catch (Exception ex)
            {
                General.ShowMsg($"Erreur lors de l'upload : {ex.Message}");
            }
        }

        // Fonction pour télécharger un fichier depuis le serveur SFTP
        public static void DownloadFile(string host, string username, string password, int port, string remoteFilePath, string localDirectory)
        {
            // As with the upload, errors end here, and the caller gets no result.
            try
            {
                // Créer une connexion SFTP
                var connectionInfo = new ConnectionInfo(host, port, username,
                    new PasswordAuthenticationMethod(username, password));

                using (var sftp = new SftpClient(connectionInfo))
                {
                    sftp.Connect();

                    // Vérifier que le fichier existe sur SFTP avant de le télécharger
                    if (!sftp.Exists(remoteFilePath))
                    {
                        General.ShowMsg($"Le fichier {remoteFilePath} n'existe pas sur le serveur.");
                        // Returning before File.Create means no empty local file is left when the
                        // remote file is missing.
                        return;
                    }
                
                    // Télécharger le fichier
                    var localFilePath = Path.Combine(localDirectory, Path.GetFileName(remoteFilePath));
                    // File.Create truncates any existing local file of the same name before the
                    // download starts.
                    using var fileStream = File.Create(localFilePath);
                    sftp.DownloadFile(remoteFilePath, fileStream);
                }
            }
            catch (Exception ex)
            {
                General.ShowMsg($"Erreur lors du téléchargement : {ex.Message}");
            }
        }
    }
}
