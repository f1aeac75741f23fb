/*
 * Provides HTTP and network utilities: URL reachability checks, a file download with an optional
 * time limit, JSON POST and GET with or without a bearer token, local and public IP lookup, and a
 * TCP connect test. When CommonCommonConstants.EnforceTheUseOfOnlyHTTPSAndTrustedConnections is
 * false, several methods accept any server certificate. DownloadFile and
 * client_DownloadProgressChanged share state through instance fields; DownloadFile resets them at
 * each start and the handler reads and updates them while bytes arrive. Request failures are
 * returned as tuples or ResultItems instead of being thrown.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Common.Common.Generics;
using Common.Common.Helpers;

namespace Common.Common.Helpers
{
    public class HttpHelper : Singleton<HttpHelper>
    {
        public (bool result, string message) IsAccessableUrl(string url, IWebProxy proxy = null)
        {
            if (url.IsNullOrEmpty())
                return (false, "url is empty");

            if (!url.ToLowerEng().StartsWith("http"))
                url = "http://" + url;

            try
            {
                // These ServicePointManager settings are process-wide and affect every later
                // request, not just this one: idle connections close after 1000 ms and only TLS
                // 1.2 is offered.
                ServicePointManager.MaxServicePointIdleTime = 1000;

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                var request = (HttpWebRequest)WebRequest.Create(url);

                // A null proxy sends the request directly instead of through the system default
                // proxy.
                request.Proxy = proxy;

                request.Timeout = 15000;

                request.Method = "GET";

                // When the constant is false, this request accepts any server certificate, and
                // Expect100Continue is switched off process-wide.
                if (!CommonCommonConstants.EnforceTheUseOfOnlyHTTPSAndTrustedConnections)
                {
                    request.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => true;
                    ServicePointManager.Expect100Continue = false;
                }

                // GetResponse throws for 4xx and 5xx statuses, so those reach the catch with the
                // exception message. This branch only sees other non-error codes, such as 204.
                using (var httpWebResponse = (HttpWebResponse)request.GetResponse())
                    return httpWebResponse.StatusCode == HttpStatusCode.OK ? (true, HttpStatusCode.OK.ToString()) : (false, httpWebResponse.StatusCode.ToString());
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// This variant takes no proxy parameter, so the request keeps the default proxy. On
        /// success the message is empty rather than "OK".
        /// </summary>
        public async Task<(bool result, string message)> IsAsyncAccessableUrl(string url)
        {
            if (url.IsNullOrEmpty())
                return (false, "url is empty");

            if (!url.ToLowerEng().StartsWith("http"))
                url = "http://" + url;

            try
            {
                ServicePointManager.MaxServicePointIdleTime = 1000;

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                var request = (HttpWebRequest) WebRequest.Create(url);

                request.Timeout = 15000;

                request.Method = "GET";

                if (!CommonCommonConstants.EnforceTheUseOfOnlyHTTPSAndTrustedConnections)
                {
                    request.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => true;
                    ServicePointManager.Expect100Continue = false;
                }

                using (var httpWebResponse = (HttpWebResponse) await request.GetResponseAsync())
                {
                    if (httpWebResponse.StatusCode == HttpStatusCode.OK)
                        return (true, string.Empty);

                    return (false, httpWebResponse.StatusCode.ToString());
                }
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }




        /// <summary>
        /// Holds state shared with the progress handler. DownloadFile resets the result, the
        /// message, the first-event flag and the counter at the start of each call.
        /// </summary>
        bool downloadFileRes = true;
        string downloadFileMessage = string.Empty;
        string downloadDataTagetPath = string.Empty;

        private int maxDownloadTimeSec;
        bool isFirst = true;
        /// <summary>
        /// Set only when a time limit is given. While it is null, the handler records the start
        /// time and returns early, so no limit is enforced.
        /// </summary>
        private WebClient wc;
        DateTime endDateTime;
        DateTime startDateTime;
        /// <summary>
        /// Counts progress events whose estimate exceeded the limit and is never reset during a
        /// download. The seventh over-limit event, consecutive or not, triggers cancellation:
        /// events one to six raise it to 6, and the seventh finds 6 &gt; 5.
        /// </summary>
        private int counter;

        private void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (isFirst)
            {
                startDateTime = DateTime.Now;
                isFirst = false;
            }

            if (wc == null)
                return;

            // Speed is bytes received divided by the seconds between the first event and the
            // previous one. The estimate divides the total size, not the remaining bytes, by that
            // speed. For example, 2,000,000 bytes in 4 s gives 500,000 B/s, so a 10,000,000-byte
            // file estimates 20 s.
            var avarageSpeed = Math.Truncate(e.BytesReceived / (endDateTime - startDateTime).TotalSeconds);
            var downloadMissingTime = Math.Truncate(e.TotalBytesToReceive / avarageSpeed);

            if (downloadMissingTime > maxDownloadTimeSec)
            {
                if (counter > 5)
                {
                    downloadFileRes = false;
                    downloadFileMessage = string.Format("File Download Time ({0} sec.) more than Max Download Time ({1} sec.)", downloadMissingTime, maxDownloadTimeSec);
                    // CancelAsync makes the awaited DownloadFileTaskAsync end with an exception.
                    // DownloadFile's catch then returns the message set here followed by the
                    // exception text.
                    wc.CancelAsync();
                    return;
                }
                else
                {
                    counter++;
                }
            }

            // Updated after every event that does not cancel, so the next speed calculation
            // measures up to this point.
            endDateTime = DateTime.Now;
        }

        /// <summary>
        /// Downloads url into downloadPath using the caller's WebClient and returns the result
        /// flag, a message and the full path. The file name comes from the Content-Disposition
        /// filename of a first request. Failing that, the response URI's name is used if it ends in
        /// .MSI or .EXE, then destFileName, then "unknownDownload".
        /// </summary>
        public async Task<(bool result, string message, string filePath)> DownloadFile(string url, string destFileName, string downloadPath, WebClient wc, int maxDownloadTimeSec = 0)
        {
            try
            {
                downloadFileRes = true;
                downloadFileMessage = string.Empty;
                isFirst = true;
                counter = 0;
                var fileName = destFileName;
                if (wc == null)
                    return (false, "WebClient is Null", string.Empty);

                // Determine path and filename
                if (destFileName.IsNullOrEmpty())
                {
                    if (url.Contains("?"))
                        fileName = url.GetFileName().LeftOrRight('?', true, false).Trim();
                    else if (url.Contains("/"))
                        fileName = url.Substring(url.LastIndexOf('/')).TrimStart('/').Trim();
                }

                // This first request, sent through the WebClient's proxy, is used only to read the
                // headers and final URI. It is closed before the WebClient requests the URL again
                // for the content.
                WebRequest webRequest = WebRequest.Create(new Uri(url));
                webRequest.Proxy = wc.Proxy;
                using WebResponse webResponse = webRequest.GetResponse();

                if (webResponse.Headers.AllKeys.Contains("Content-Disposition") &&
                    webResponse.Headers["Content-Disposition"].Contains("filename="))
                {
                    // Everything after "filename=" is taken with quotes removed, so attachment;
                    // filename="setup.msi" gives setup.msi. Slashes are turned into backslashes so
                    // that GetFileName drops any directory part.
                    fileName = webResponse.Headers["Content-Disposition"]
                        .Substring(webResponse.Headers["Content-Disposition"].IndexOf("filename=") + 9).Replace("\"", "");
                    fileName = System.IO.Path.GetFileName(fileName.Replace('/', '\\').Trim());
                }
                else
                {
                    // ResponseUri reflects any redirects, so the name comes from the final address
                    // rather than the requested one.
                    fileName = webResponse.ResponseUri.OriginalString.GetFileName();
                    if (fileName.IsNullOrEmpty() ||
                        !(fileName.ToUpperEng().EndsWith(".MSI") | fileName.ToUpperEng().EndsWith(".EXE")))
                    {
                        fileName = "unknownDownload";
                    }

                    if (fileName == "unknownDownload" && destFileName.IsNotNullOrEmpty())
                        fileName = destFileName;
                }

                webResponse.Close();

                if (fileName.IsNotNullOrEmpty())
                {
                    this.maxDownloadTimeSec = maxDownloadTimeSec;
                    downloadDataTagetPath = fileName.ToAttachPath(downloadPath);
                    // With a time limit, the progress handler cancels a download whose estimated time is longer.
                    this.wc = maxDownloadTimeSec > 0 ? wc : null;
                    // The handler is attached for every download and detached in finally, so
                    // repeated calls with the same WebClient do not stack handlers.
                    wc.DownloadProgressChanged += client_DownloadProgressChanged;
                    try
                    {
                        await wc.DownloadFileTaskAsync(new Uri(url), downloadDataTagetPath);
                    }
                    finally
                    {
                        wc.DownloadProgressChanged -= client_DownloadProgressChanged;
                    }
                    // A successful await means no cancellation happened, so downloadFileRes is
                    // normally still true here.
                    return (downloadFileRes, downloadFileMessage, downloadDataTagetPath);
                }
                else
                {
                    downloadFileRes = false;
                    downloadFileMessage = "fileName is null";

                    return (downloadFileRes, downloadFileMessage, string.Empty);
                }
            }
            catch (Exception err)
            {
                // downloadFileMessage is prefixed, so a time-limit cancellation reports its reason
                // together with the exception text.
                return (false, downloadFileMessage + " " + err.Message, string.Empty);
            }
        }

        /// <summary>
        /// Posts jsonData as UTF-8 application/json with a 20-minute timeout. PostAsync does not
        /// throw on 4xx or 5xx, so any received response gives true with its body and real status.
        /// Only exceptions, such as network failure, timeout or a bad URL, give false with
        /// InternalServerError.
        /// </summary>
        public async Task<ResultItem> Post(string url, string jsonData, IWebProxy proxy = null)
        {
            try
            {
                var content = new StringContent(jsonData.ToNullShow(), Encoding.UTF8, "application/json");
                var httpClient = new HttpClient();

                // Without a proxy the default handler is used, and certificate validation then
                // stays on whatever the constant says. The accept-any validator is installed only
                // on the proxy handler.
                if (proxy != null)
                {
                    var httpClientHandler = new HttpClientHandler { Proxy = proxy };
                    if (!CommonCommonConstants.EnforceTheUseOfOnlyHTTPSAndTrustedConnections)
                    {
                        httpClientHandler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
                    }
                    // The first client is disposed before it is replaced by one built on the proxy
                    // handler.
                    httpClient.Dispose();
                    httpClient = new HttpClient(httpClientHandler);
                }

                httpClient.Timeout = TimeSpan.FromMinutes(20);

                // The using declaration disposes whichever client ended up in httpClient when the
                // method returns.
                using var client = httpClient;
                using var response = await httpClient.PostAsync(url, content);

                var responseContent = await response.Content.ReadAsStringAsync();

                return new ResultItem(true, responseContent, "", response.StatusCode);
            }
            catch (Exception e)
            {
                return new ResultItem(false, null, e.Message, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Sends the request with HttpWebRequest, with a bearer Authorization header and a
        /// 20-minute timeout of 1,200,000 ms.
        /// </summary>
        public async Task<ResultItem> PostWithToken(string url, string jsonData, string token, IWebProxy proxy = null)
        {
            try
            {
                // When the constant is false, Expect100Continue is switched on and TLS 1.2 is
                // forced process-wide. When it is true, the process settings are left unchanged.
                if (!CommonCommonConstants.EnforceTheUseOfOnlyHTTPSAndTrustedConnections)
                {
                    ServicePointManager.Expect100Continue = true;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }

                var httpWebRequest = (HttpWebRequest) WebRequest.Create(url);

                if (!CommonCommonConstants.EnforceTheUseOfOnlyHTTPSAndTrustedConnections)
                {
                    httpWebRequest.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => true;
                }

                if (proxy != null)
                {
                    httpWebRequest.Proxy = proxy;
                }
                
                httpWebRequest.Method = "POST";
                httpWebRequest.Accept = "application/json";
                httpWebRequest.Headers["Authorization"] = "Bearer " + token;
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Timeout = (int)TimeSpan.FromMinutes(20).TotalMilliseconds;

                // The request stream is opened even for empty jsonData, so an empty body is sent.
                // Disposing the writer closes the stream, which must happen before the response is
                // requested.
                using (var streamWriter = new System.IO.StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    if (!jsonData.IsNullOrEmpty())
                        streamWriter.Write(jsonData);
                }

                // Unlike the HttpClient methods, a 4xx or 5xx response makes GetResponseAsync
                // throw. Error statuses therefore come back as false with InternalServerError and
                // the exception message, not the server's status.
                var response = await httpWebRequest.GetResponseAsync();
                var httpResponse = (HttpWebResponse) response;
                var statusCode = httpResponse.StatusCode;
                var jsonResponse = string.Empty;
                using (var streamReader = new System.IO.StreamReader(response.GetResponseStream()))
                {
                    jsonResponse = await streamReader.ReadToEndAsync();
                }

                response.Close();

                return new ResultItem(true, jsonResponse, string.Empty, statusCode);
            }
            catch (Exception e)
            {
                return new ResultItem(false, null, e.Message, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Follows the same proxy and result pattern as Post. No timeout is set, so HttpClient's
        /// 100-second default applies.
        /// </summary>
        public async Task<ResultItem> Get(string url, IWebProxy proxy = null)
        {
            try
            {
                var httpClient = new HttpClient();

                if (proxy != null)
                {
                    var httpClientHandler = new HttpClientHandler { Proxy = proxy };
                    if (!CommonCommonConstants.EnforceTheUseOfOnlyHTTPSAndTrustedConnections)
                    {
                        httpClientHandler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
                    }
                    httpClient.Dispose();
                    httpClient = new HttpClient(httpClientHandler);
                }

                using var client = httpClient;
                using var response = await httpClient.GetAsync(url);

                var responseContent = await response.Content.ReadAsStringAsync();

                var statusCode = response.StatusCode;

                return new ResultItem(true, responseContent, string.Empty, statusCode);
            }
            catch (Exception e)
            {
                return new ResultItem(false, null, e.Message, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// The token is attached to this request message only, not to the client's default headers.
        /// </summary>
        public async Task<ResultItem> GetWithToken(string url, string token, IWebProxy proxy = null)
        {
            try
            {
                var httpClient = new HttpClient();

                if (proxy != null)
                {
                    var httpClientHandler = new HttpClientHandler { Proxy = proxy };
                    if (!CommonCommonConstants.EnforceTheUseOfOnlyHTTPSAndTrustedConnections)
                    {
                        httpClientHandler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
                    }
                    httpClient.Dispose();
                    httpClient = new HttpClient(httpClientHandler);
                }
                using var client = httpClient;
                var responseContent = string.Empty;
                // This initial value is overwritten whenever the send completes. On failure the
                // catch returns instead.
                var statusCode = HttpStatusCode.OK;
                using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    using var response = await httpClient.SendAsync(requestMessage);
                    responseContent = await response.Content.ReadAsStringAsync();

                    statusCode = response.StatusCode;
                };
                return new ResultItem(true, responseContent, string.Empty, statusCode);
            }
            catch (Exception e)
            {
                return new ResultItem(false, null, e.Message, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Performs the same lookup as DNSHelper.GetIpAddress, but returns null when no IPv4
        /// address exists and an empty string only when the lookup throws.
        /// </summary>
        public string GetInternalIPAddress()
        {
            try
            {
                var ip = Dns.GetHostEntry(Dns.GetHostName()).AddressList.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork);
                return ip?.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        public string GetExternalIPAddress()
        {
            try
            {
                using (var webClient = new WebClient())
                    return webClient.DownloadString("https://api.ipify.org").Trim();
            }
            catch (Exception)
            {
                return "0.0.0.0";
            }
        }

        /// <summary>
        /// Only the host part of adress is used, and the connection always goes to port 80. The
        /// 5-second timeouts cover send and receive, not Connect.
        /// </summary>
        public (bool isSuccess, string result) SocketTest(string adress)
        {
            try
            {
                using var sock = new Socket(SocketType.Stream, ProtocolType.Tcp);

                try
                {
                    sock.ReceiveTimeout = 5000;
                    sock.SendTimeout = 5000;
                    // A malformed adress makes the Uri constructor throw inside the inner try,
                    // which returns false with that message. The outer catch and the final return
                    // only cover failure to create the socket.
                    sock.Connect(new Uri(adress).Host, 80);

                    return (true, string.Empty);
                }

                catch (Exception ex)
                {
                    return (false, ex.Message);
                }
            }
            catch
            {
                // ignored
            }
            return (false, string.Empty);
        }
    }
}
