using System.Data;
using System.Net;

namespace PridaRen;

public static class Http
{
    /// <summary>
    /// Make a api call and returns a byte array
    /// </summary>
    /// <param name="url"></param>
    /// <returns>
    /// The bytes returned by the API, or null if the request fails
    /// </returns>
    public static byte[] GetByteFromAPI(string url)
    {
        // .Result blocks the caller. HttpGetBytes catches its own errors, so a failure gives null
        // here instead of an exception.
        return HttpGetBytes(url).Result;
    }

    /// <summary>
    /// Make a api call et returns the response as a string
    /// </summary>
    /// <param name="url"></param>
    /// <param name="AccessToken"></param>
    /// <returns>The response content, or null if the url is empty or the request fails
    /// </returns>
    public static string GetStringFromAPI(string url, string AccessToken)
    {
        // Blocks until done. The result is null when the URL is empty or the request fails.
        return HttpGetString(url, AccessToken).Result;
    }

    /// <summary>
    /// Post JSON data to the api
    /// </summary>
    /// <param name="url"></param>
    /// <param name="data"></param>
    /// <param name="AccessToken"></param>
    /// <returns>The api reply</returns>
    public static string HttpPost(string url, string data, string AccessToken)
    {
        // Blocks until done. On a network or HTTP exception the result is the exception message,
        // not a server reply.
        return HttpPostString(url, data, AccessToken).Result;
    }

    /// <summary>
    /// One shared client, reused by the byte, stream and download methods.
    /// </summary>
    private static readonly HttpClient httpClient = new HttpClient();

    /// <summary>
    /// Sends a GET request to the specified URL using the provided access token and returns the response content as a
    /// string.
    /// </summary>
    /// <remarks>This method performs an asynchronous HTTP GET request and does not resume execution on the
    /// original synchronization context. If the request fails due to network issues or an invalid URL, the method
    /// returns null.</remarks>
    /// <param name="url">The URL to which the GET request is sent. Cannot be null or empty.</param>
    /// <param name="AccessToken">The access token used for authorization in the request header. Cannot be null.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the response content as a string,
    /// or null if the request fails or the URL is invalid.</returns>
    public static async Task<string?> HttpGetString(string url, string AccessToken)
    {
        if (string.IsNullOrEmpty(url)) return null;
        try
        {
            var client = new HttpClient();
            // The scheme name "Sq" is sent as given, followed by the token.
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Sq", AccessToken);
            return await client.GetStringAsync(url).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Performs an asynchronous HTTP GET request to the specified URL and returns the response content as a byte
    /// array.
    /// </summary>
    /// <param name="url">The URL to send the GET request to. Must be a valid, non-empty URI string.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the response content as a byte
    /// array if the request succeeds; otherwise, returns null.</returns>
    public static async Task<byte[]?> HttpGetBytes(string url)
    {
        try
        {
            // GetByteArrayAsync throws on a non-success status, so an error status also gives
            // null.
            return await httpClient.GetByteArrayAsync(url).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Asynchronously retrieves the content of the specified URL as a stream.
    /// </summary>
    /// <param name="url">The URL of the resource to retrieve. Must be a valid, non-empty URL string.</param>
    /// <returns>A task that represents the asynchronous operation. The task result is a <see
    /// cref="Stream"/> containing the content of the specified URL, or <see langword="null"/> if an error occurs.</returns>
    public static async Task<Stream?> HttpGetStream(string url)
    {
        try
        {
            return await httpClient.GetStreamAsync(url).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Sends an HTTP POST request with a JSON content to the specified URL and returns the response body as a string.
    /// </summary>
    /// <param name="url">The URL to which the POST request is sent. Must be a valid, absolute URI.</param>
    /// <param name="content">The JSON content to include in the POST request body. Cannot be null or empty.</param>
    /// <param name="AccessToken">The access token used for authentication in the request header. Cannot be null or empty.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the response body from the server;
    /// or an error message if the request fails due to network or HTTP exceptions.</returns>
    public static async Task<string> HttpPostString(string url, string content, string AccessToken)
    {
        try
        {
            var httpContent = new StringContent(content, System.Text.Encoding.UTF8, "application/json");
            var client = new HttpClient();
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Sq", AccessToken);
            var response = await client.PostAsync(url, httpContent).ConfigureAwait(false);
            // The body is returned whatever the status code, so an error page from the server
            // comes back as if it were a reply.
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch (HttpRequestException e)
        {
            // Only HttpRequestException is caught. Other exceptions, such as a timeout or a bad
            // URI, reach the caller.
            return e.Message;
        }
    }

    /// <summary>
    /// Download a file from Http
    /// </summary>
    /// <param name="url">The URL to download the file from</param>
    /// <param name="filename">The local filename to save the downloaded file</param>
    /// <param name="title">The title to display in Messageview If null title="Téléchargement en cours"</param>
    /// <param name="Alert">If true, displays an error message when the download fails. Default is true.</param>
    /// <returns></returns>
    public static async Task DownloadFile(string url, string filename, string? title = null, bool Alert = true)
    {
        try
        {
            // Any existing file is removed before the request is sent, so a failed download leaves
            // no file behind.
            if (File.Exists(filename)) File.Delete(filename);
            // ResponseHeadersRead lets the body be read as a stream, which keeps the progress
            // reports going during large files.
            var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            // Content length is null when the server sends none. In that case no progress is
            // shown.
            var total = response.Content.Headers.ContentLength;
            var contentStream = await response.Content.ReadAsStreamAsync();
            var fs = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 64 * 1024, useAsync: true);

            var buffer = new byte[64 * 1024];
            long read = 0;
            if (title == null) title = "Téléchargement en cours";
            try
            {
                while (await contentStream.ReadAsync(buffer.AsMemory()) is int br && br > 0)
                {
                    await fs.WriteAsync(buffer.AsMemory(0, br));
                    read += br;

                    if (total.HasValue)
                    {
                        // Percentage done, for example 32768 bytes read of 131072 gives 25.
                        double prog = (double)read / total.Value * 100;
                        General.MessageView($"{title} : {prog:0}%", "", (int)prog);
                    }
                }
            }
            finally
            {
                // The finally block flushes and closes the file even when reading fails midway, so
                // a partial file stays on disk.
                await fs.FlushAsync();
                fs.Close();
            }
            }
        catch (Exception ex)
        {
            if (Alert) General.MessageView("Erreur lors du téléchargement : " + ex.Message, "", 0);
        }
    }

    /// <summary>
    /// Uploads a file to an FTP server using the specified credentials.
    /// </summary>
    /// <remarks>This method uses a binary, passive FTP transfer. Ensure that the FTP
    /// credentials and server URL are valid, as incorrect values may result in upload failure.</remarks>
    /// <param name="ftpUrl">The URL of the FTP server where the file will be uploaded. Must begin with 'ftp://'.</param>
    /// <param name="filePath">The local path of the file to upload. The file must exist and be accessible.</param>
    /// <param name="username">The username used to authenticate with the FTP server.</param>
    /// <param name="password">The password associated with the specified username.</param>
    public static void UploadFileToFtp(string ftpUrl, string filePath, string username, string password)
    {
        FtpWebRequest request = (FtpWebRequest)WebRequest.Create(ftpUrl);
        request.Method = WebRequestMethods.Ftp.UploadFile;
        request.Credentials = new NetworkCredential(username, password);
        request.UseBinary = true;
        request.UsePassive = true;
        request.KeepAlive = false;

        // The whole file is read into memory, and its length is set as the content length before
        // the request stream is opened.
        byte[] fileData = File.ReadAllBytes(filePath);
        request.ContentLength = fileData.Length;

        using (Stream requestStream = request.GetRequestStream())
        {
            requestStream.Write(fileData, 0, fileData.Length);
        }
        // Optionnel : récupérer la réponse d'upload
        using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
        {
            Console.WriteLine($"Upload File Complete, status {response.StatusDescription}");
        }
    }

/// <summary>
/// This function execute a SELECT/EXECUTE it must be scalar the only value return
/// if an error occuring return a blank string
/// </summary>
/// <param name="apiUrl">API for asynchronous queries</param>
/// <param name="connectionString">The encrypted string to connect properly to the database</param>
/// <param name="KeyValues">Ke-Value dictionnary depending od the data server, for example:
/// "{{key,value},
/// {DB=,ole},
/// {IP, 0.0.0.0},
/// {ID,sa},
/// {pwd,secret},
/// {timeout,10},
/// }"
/// when KeyValues = {{key,value}} the other items are parsed from the value element in the connection settings string
/// using : and ; as separators
/// other KeyValues are used to define communication settings for exemple for a ftp using value={{ID="backup"},{pwd="secret}}
/// the key {outformat="xml"} generate Xml output string that can be parsed by using the function ReadXmlFromString
/// </param>
/// <param name="timeOut">Synchronous timeout in ms</param>
/// <returns>An Scalar SQL value as a string value</returns>
    public static string? GetDataScalarFromLandevikApi(string apiUrl, string connectionString, Dictionary<string, string> keyValues, int timeOut = 30000)
    {
        var r = CallApi(apiUrl, connectionString, keyValues, timeOut);
        // Blocks the caller until the call finishes. CallApi never returns null because it turns
        // every failure into an "ERR:" string, so a failure comes back as that text, not as "".
        var s = r.Result;
        return (s == null) ? "" : s;
    }

    /// <summary>
    /// This function execute a SELECT it must be a table the returned DataTable is a generic table named "TABLE" in outputformat="xml"
    /// if an error occuring return null
    /// </summary>
    /// <param name="apiUrl">API for asynchronous queries</param>
    /// <param name="connectionString">The encrypted string to connect properly to the database</param>
    /// <param name="KeyValues">Ke-Value dictionnary depending od the data server, for example:
    /// "{{key,value},
    /// {DB=,ole},
    /// {IP, 0.0.0.0},
    /// {ID,sa},
    /// {pwd,secret},
    /// {timeout,10},
    /// }"
    /// when KeyValues = {{key,value}} the other items are parsed from the value element in the connection settings string
    /// using : and ; as separators
    /// other KeyValues are used to define communication settings for exemple for a ftp using value={{ID="backup"},{pwd="secret}}
    /// the key {outformat="xml"} generate Xml output string that can be parsed by using the function ReadXmlFromString
    /// </param>
    /// <param name="timeOut">Synchronous timeout in ms</param>
    /// <returns>A DataTable</returns>
    public static DataTable? GetDataTableFromLandevikApi(string apiUrl, string connectionString, Dictionary<string, string> keyValues, int timeOut = 30000)
    {
        // TryAdd keeps an output format the caller already set. The caller's dictionary is changed
        // by this call and keeps the entry afterwards.
        keyValues.TryAdd("outputformat", "xml");
        var r = CallApi(apiUrl, connectionString, keyValues, timeOut);
        string data = r.Result;

        // CallApi reports transport and HTTP failures as text starting with "ERR:", so that text
        // is checked here before it is parsed as XML.
        if (data.StartsWith("ERR:")) return null;
        try
        {
            DataTable dt = new();
            dt.ReadXml(new StringReader(data));
            // A table that has an "__ERR" column is treated as a failure reply from the service,
            // and null is returned instead of the table.
            return dt.Columns.Contains("__ERR") ? null : dt;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Call a LANDEVIK API
    /// </summary>
    /// <param name="apiUrl"></param>
    /// <param name="connectionString"></param>
    /// <param name="keyValues"></param>
    /// <param name="timeOut"></param>
    /// <returns></returns>
    public static async Task<string> CallApi(string apiUrl, string connectionString, Dictionary<string, string> keyValues, int timeOut = 30000)
    {       
        try
        {
            // The encrypted connection string is added only when the caller gave no "key" entry.
            // It is written into the caller's dictionary, so a second call with the same
            // dictionary reuses it.
            if (!keyValues.ContainsKey("key")) keyValues.Add("key", General.Crypt(connectionString));
            var handler = new HttpClientHandler { UseProxy = false, Proxy = null };
            // The timeout covers the whole request. When it runs out, the cancellation is caught
            // below and returned as "ERR:INI:" followed by the message.
            var client = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(timeOut) };
            var content = new FormUrlEncodedContent(keyValues);
            client.DefaultRequestHeaders.ExpectContinue = false;
            client.MaxResponseContentBufferSize = int.MaxValue;
            // "/post" is appended to the base URL as it is, so apiUrl should not end with a slash.
            HttpResponseMessage rp = await client.PostAsync(apiUrl + "/post", content).ConfigureAwait(false);
            if (rp.IsSuccessStatusCode)
            {
                return await rp.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            else
            {
                // Any non-success status gives this same fixed text, whatever the server sent
                // back.
                return "ERR:COM:Pas de réseau";
            }
        }
        catch (Exception ex)
        {
            return "ERR:INI:" + ex.Message;
        }
    }

    /// <summary>
    /// Test si pas trop long pour detecter si connecté ou non à LANDEVIKApi
    /// </summary>
    /// <param name="apiUrl"></param>
    /// <returns></returns>
    public static async Task<bool> ApiIsConnected(string apiUrl)
    {
        try
        {
            var handler = new HttpClientHandler { UseProxy = false, Proxy = null };
            // The one-second timeout keeps this probe short. A slow but working server is reported
            // as not connected.
            var client = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(1000) };
            HttpResponseMessage response = await client.GetAsync(apiUrl).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public static void CompanyInfoAction(string vat)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(vat))
            {
                General.MessageView("Paramètre TVA manquant pour l'action CompanyInfo", "CompanyInfo", -1, General.TypeMessage.Alert);
                return;
            }

            // Blocks until the lookup finishes. Exceptions from it are shown by the catch below.
            var info = CompanyInfoProvider.GetCompanyNameAndAddressFromVatAsync(vat).GetAwaiter().GetResult();
            if (info == null)
            {
                General.MessageView("Aucune information trouvée pour le TVA: " + vat, "CompanyInfo", -1, General.TypeMessage.Normal);
            }
            else
            {
                General.MessageView(info, "CompanyInfo", 0, General.TypeMessage.Normal);
            }

        }
        catch (Exception ex)
        {
            General.MessageView(ex.Message, "CompanyInfo", -1, General.TypeMessage.Error);
        }
    }

}
