// Stand-in for the vendor's servers, on loopback: `mono VendorServer.exe <port> <folder>`.
// GET  /files/<name>               a file of the folder (the setup, the catalog)
// POST /api/client/latest-version  the file version of the newest setup (*.exe) of the folder
// POST /api/license                the licence server: refuses every request (403)
// POST /wsus/publish, /intune/publish, /defender/publish
//                                  the publishing servers: each body is appended to
//                                  published-<server>.log in the folder
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace VendorServer
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var port = args.Length > 0 ? args[0] : "5080";
            var folder = Path.GetFullPath(args.Length > 1 ? args[1] : ".");
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"Listening on http://127.0.0.1:{port}/, folder {folder}");
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Answer(context, folder);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        private static void Answer(HttpListenerContext context, string folder)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath.TrimEnd('/');
            var body = new StreamReader(request.InputStream).ReadToEnd();
            Console.WriteLine($"{request.HttpMethod} {path}");
            if (request.HttpMethod == "GET" && path.StartsWith("/files/"))
            {
                var file = Path.Combine(folder, Path.GetFileName(path));
                if (File.Exists(file))
                    Send(context, 200, File.ReadAllBytes(file));
                else
                    Send(context, 404, "not found");
            }
            else if (path == "/api/client/latest-version")
            {
                var newest = Directory.GetFiles(folder, "*.exe")
                    .Select(x => FileVersionInfo.GetVersionInfo(x).FileVersion)
                    .Where(x => Version.TryParse(x, out _))
                    .OrderByDescending(Version.Parse)
                    .FirstOrDefault();
                Send(context, newest == null ? 404 : 200, newest ?? "no setup");
            }
            else if (path == "/api/license")
            {
                Send(context, 403, "licence refused");
            }
            else if (request.HttpMethod == "POST" && new[] { "/wsus/publish", "/intune/publish", "/defender/publish" }.Contains(path))
            {
                File.AppendAllText(Path.Combine(folder, $"published-{path.Split('/')[1]}.log"), body.Replace(Environment.NewLine, " ") + Environment.NewLine);
                Send(context, 200, "published");
            }
            else
            {
                Send(context, 404, "not found");
            }
        }

        private static void Send(HttpListenerContext context, int statusCode, string text)
        {
            Send(context, statusCode, Encoding.UTF8.GetBytes(text));
        }

        private static void Send(HttpListenerContext context, int statusCode, byte[] data)
        {
            context.Response.StatusCode = statusCode;
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
        }
    }
}
