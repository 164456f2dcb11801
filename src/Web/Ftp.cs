using FluentFTP;
using System;
using System.IO;
using System.Net;
namespace PridaRen.Web
{
	public static class Ftp
	{
		public static string GetFiles(String ftp, string user, string password)
		{
			try
			{
				ftp = GetValidFtpName(ftp);
				var fileExtension = ftp.Substring(ftp.LastIndexOf('/') + 1).Split(".")[1];
				string files = "";
				var ftpClient = GetNewFtpClient(ftp, user, password);
				ftpClient.Connect();
				foreach (FtpListItem item in ftpClient.GetListing(ftp[(ftp.IndexOf('/') + 1)..(ftp.LastIndexOf('/') + 1)]))
				{
					// An extension of '*' keeps every item; each match is rebuilt as host/dir/name
					// and ends with CRLF.
					if (item.Name.EndsWith(fileExtension, StringComparison.OrdinalIgnoreCase) || fileExtension == "*")
						files += (ftp.Substring(0, ftp.LastIndexOf('/')) + "/" + item.Name + "\r\n");
				}
				ftpClient.Disconnect();
				// Drops the trailing CRLF; an empty listing gives an empty string, while any
				// failure gives null.
				return (files.Length == 0) ? files : files.Substring(0, files.Length - 2);
			}
			catch
			{
				return null;
			}
		}

		public static bool? DeleteFile(String ftp, string user, string password)
		{
			try
			{
				ftp = GetValidFtpName(ftp);
				var ftpClient = GetNewFtpClient(ftp, user, password);
				ftpClient.Connect();
				// Deletes the path after the host, e.g. a/b.txt for host/a/b.txt; any exception
				// gives false.
				ftpClient.DeleteFile(ftp.Substring(ftp.IndexOf('/') + 1));
				ftpClient.Disconnect();
				return true;
			}
			catch
			{
				return false;
			}
		}
		public static string GetValidFtpName(string ftp)
		{
			return (ftp.StartsWith("ftp://", StringComparison.CurrentCultureIgnoreCase)) ? ftp.Substring(6) : ftp;
		}
		public static FtpClient GetNewFtpClient(string ftp, string user, string password)
		{
			FtpClient ftpClient = new FtpClient();
			ftpClient.Host = ftp.Substring(0, ftp.IndexOf('/'));
			ftpClient.Credentials = new NetworkCredential(user, password);
			return ftpClient;
		}
		public static void UploadFileToFtp(string ftpUrl, string filePath, string username, string password)
		{
			try
			{
				// Créer un nouvel objet FtpClient
				using var ftpClient = new FtpClient(new Uri(ftpUrl).Host, new NetworkCredential(username, password));

				// Connecter au serveur FTP
				ftpClient.Connect();

				// Ouvrir le fichier à uploader
				using var fileStream = File.OpenRead(filePath);
				// Obtenir le chemin distant sur le serveur FTP
				var remotePath = Uri.UnescapeDataString(new Uri(ftpUrl).AbsolutePath);

				// Uploader le fichier
				var status = ftpClient.UploadStream(fileStream, remotePath, FtpRemoteExists.Overwrite, true);

				// Afficher le statut de l'upload
				Console.WriteLine($"Upload File Complete, status {status}");

				// Déconnecter du serveur FTP
				ftpClient.Disconnect();
			}
			catch (Exception ex)
			{
				Console.WriteLine("Erreur lors de l'upload FTP : " + ex.Message);
				throw;
			}
		}

	}
}
