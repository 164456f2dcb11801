/*
 * Wraps HTTP calls and turns most failures into null, false or "ERR:"-prefixed text rather than
 * exceptions. The synchronous wrappers block on the async methods through Result. Byte, stream and
 * file downloads share Api.Client. The authenticated GET/POST, the form-post API calls and the
 * connectivity probe each build their own HttpClient. The form-post path sends fields to
 * apiUrl/post with a key made from the connection string. Its callers either take the raw text or
 * parse the XML reply into a DataTable.
 */
using FluentFTP;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace PridaRen.Web
{
	public static class Http
	{

		public static byte[] GetByteFromAPI(string url)
		{
			// Blocks until the download ends; a failed download gives null.
			return HttpGetBytes(url).Result;
		}
		public static string GetStringFromAPI(string url, string AccessToken)
		{
			return HttpGetString(url, AccessToken).Result;
		}
		public static string HttpPost(string url, string data, string AccessToken)
		{
			return HttpPostString(url, data, AccessToken).Result;
		}
		public static async Task<string> HttpGetString(string url, string AccessToken)
		{
			if (string.IsNullOrEmpty(url))
			{
				return null;
			}
			try
			{
				using (var httpClient = new HttpClient())
				{
					// Sends the token under the "Sq" authorization scheme; an empty url or any
					// failure gives null.
					httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Sq", AccessToken);
					return await httpClient.GetStringAsync(url).ConfigureAwait(false);
				}
			}
			catch
			{
				return null;
			}
		}

		public static async Task<byte[]> HttpGetBytes(string url)
		{
			try
			{
				return await Api.Client.GetByteArrayAsync(url).ConfigureAwait(false);
			}
			catch
			{
				return null;
			}
		}

		public static async Task<Stream> HttpGetStream(string url)
		{
			try
			{
				return await Api.Client.GetStreamAsync(url).ConfigureAwait(false);
			}
			catch
			{
				return null;
			}
		}
		public static async Task<string> HttpPostString(string url, string content, string AccessToken)
		{
			try
			{
				// Only HttpRequestException is caught, and its message is returned in place of a
				// body; a non-success response still returns its body text.
				var httpContent = new StringContent(content, Encoding.UTF8, "application/json");

				using (var httpClient = new HttpClient())
				{
					httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Sq", AccessToken);
					var response = await httpClient.PostAsync(url, httpContent).ConfigureAwait(false);
					return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
				}
			}
			catch (HttpRequestException exc)
			{
				return exc.Message;
			}
		}
		public static async Task DownloadFile(string url, string filename, string title = null, bool Alert = true, bool showprogression = true)
		{
			try
			{
				// Removes any existing file first, so no old copy remains after a failed download.
				if (File.Exists(filename)) File.Delete(filename);

				// ResponseHeadersRead streams the body instead of buffering it and exposes
				// ContentLength before reading.
				using (var response = await Api.Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
				{
					response.EnsureSuccessStatusCode();
					var total = response.Content.Headers.ContentLength;
					var contentStream = await response.Content.ReadAsStreamAsync();
					var fs = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true);
					var buffer = new byte[65536];
					int bytesRead;
					long totalRead = 0;
					if (title == null) title = "Téléchargement en cours";
					try
					{
						while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
						{
							await fs.WriteAsync(buffer, 0, bytesRead);
							totalRead += bytesRead;

							// Without a Content-Length header no progress is shown; e.g. 131072 of
							// 262144 bytes gives 50%.
							if (total.HasValue)
							{
								var percentage = ((double)totalRead / total.Value) * 100;
								// Send progression
								if (showprogression == true)
									General.ShowMsg($"{title} : {percentage:0}%", General.TypeMessage.Normal, null, "Séquoia Px-Pz", (int)percentage, "", false);
							}
						}
					}
					finally
					{
						// Flushes and closes the file even when a read or write throws.
						await fs.FlushAsync();
						fs.Close();
					}
				}
			}
			catch (Exception ex)
			{
				// Errors, including a non-success status from EnsureSuccessStatusCode, are not
				// rethrown and are shown only when Alert is true.
				if (Alert) General.ShowMsg("Erreur lors du téléchargement : " + ex.Message, General.TypeMessage.Normal, null, "Séquoia Px-Pz", 0, "", false);
			}
		}
		/// <summary>
		/// Unescapes the URL path as the remote target, overwrites an existing file and creates
		/// missing directories; errors are written to the console and rethrown.
		/// </summary>
		public static void UploadFileToFtp(string ftpUrl, string filePath, string username, string password)
		{
			try
			{
				// Créer un nouvel objet FtpClient
				var ftpClient = new FtpClient(new Uri(ftpUrl).Host, new NetworkCredential(username, password));

				// Connecter au serveur FTP
				ftpClient.Connect();

				// Ouvrir le fichier à uploader
				using (var fileStream = File.OpenRead(filePath))
				{
					// Obtenir le chemin distant sur le serveur FTP
					var remotePath = Uri.UnescapeDataString(new Uri(ftpUrl).AbsolutePath);

					// Uploader le fichier
					ftpClient.UploadStream(fileStream, remotePath, FtpRemoteExists.Overwrite, true);

					// Déconnecter du serveur FTP
					ftpClient.Disconnect();
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("Erreur lors de l'upload FTP : " + ex.Message);
				throw;
			}
		}

		public static string GetDataScalarFromLandevikApi(string apiUrl, string connectionString, Dictionary<string, string> keyValues, int timeOut = 30000)  // timeout in milliseconds
		{
			// Failures come back from CallApi as "ERR:"-prefixed text and are returned unchanged.
			var txt = CallApi(apiUrl, connectionString, keyValues, timeOut).Result;
			return txt ?? "";
		}

		public static DataTable GetDataTableFromLandevikApi(string apiUrl, string connectionString, Dictionary<string, string> keyValues, int timeOut = 30000)  // timeout in milliseconds
		{
			// TryAdd keeps an outputformat already set by the caller; otherwise the caller's
			// dictionary gains this entry.
			keyValues.TryAdd("outputformat", "xml");
			var txt = CallApi(apiUrl, connectionString, keyValues, timeOut);
			if (txt.Result.StartsWith("ERR:")) return null;
			try
			{
				var dataTable = new DataTable();
				dataTable.ReadXml(new StringReader(txt.Result));
				// A reply with an __ERR column counts as an error, as does XML that fails to
				// parse.
				return (dataTable.Columns.Contains("__ERR")) ? null : dataTable;
			}
			catch
			{
				return null;
			}
		}

		public static async Task<string> CallApi(string apiUrl, string connectionString, Dictionary<string, string> keyValues, int timeOut = 30000)  // timeout in milliseconds
		{

			try
			{
				// Adds the encrypted connection string as "key" unless the caller supplied one,
				// which also changes the caller's dictionary.
				if (!keyValues.ContainsKey("key")) keyValues.Add("key", General.Crypt(connectionString, ""));
				HttpClient httpClient = new HttpClient(
					new HttpClientHandler
					{
						UseProxy = false,
						Proxy = null
					})
				{ Timeout = TimeSpan.FromMilliseconds(timeOut) };

				var keyValueContent = new FormUrlEncodedContent(keyValues);
				httpClient.DefaultRequestHeaders.ExpectContinue = false;
				httpClient.MaxResponseContentBufferSize = int.MaxValue;
				// Posts with the proxy bypassed and no Expect: 100-continue; a non-success status
				// maps to ERR:COM, and exceptions, timeouts included, map to ERR:INI.
				HttpResponseMessage response = await httpClient.PostAsync($"{apiUrl}/post", keyValueContent).ConfigureAwait(false);
				if (response.IsSuccessStatusCode)
				{
					return (await response.Content.ReadAsStringAsync().ConfigureAwait(false));
				}
				return "ERR:COM:Pas de réseau";
			}
			catch (Exception ex)
			{
				return "ERR:INI:" + ex.Message;
			}
		}
		public static async Task<bool> ApiIsConnected(string apiUrl)
		{
			try
			{
				HttpClient httpClient = new HttpClient(
					new HttpClientHandler
					{
						UseProxy = false,
						Proxy = null
					})
				{ Timeout = TimeSpan.FromMilliseconds(1000) };
				// Any success status within one second counts as connected; timeouts and errors
				// give false.
				var response = await httpClient.GetAsync(apiUrl).ConfigureAwait(false);
				return response.IsSuccessStatusCode;
			}
			catch
			{
				return false;
			}
		}
	}
}
