// Stand-in for the vendor's web site (https://www.welravex.com by default), which is not reachable here. It answers
// the endpoints the add-in calls below Common.WebBaseUrl, from files in a data folder:
//   GET  /update/latest-version  <data>/latest-version.txt as it is (first line the version, then release notes); 404 if absent
//   GET  /troubleshooter-kb/<q>  [{"content":{"rendered":"<html>"}}, ...]: the articles <data>/kb/*.html whose first line
//                                (the error text the article answers) occurs in the query, case-insensitively; [] if none
//   POST /feedback               a JSON body (ContactFormModel's feedback); appended to <data>/received.log
//   GET  /support/?3email=&3message=  the support form the error dialog opens; its fields are appended to received.log
// Usage: mono VendorWeb.exe [port] [data folder]  (defaults 8765 and the current folder), then start the add-in with
// WELRAVEX_WEB_BASE_URL=http://127.0.0.1:<port>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VendorWeb
{
    internal static class Program
    {
        private static string _data;

        private static int Main(string[] args)
        {
            var port = args.Length > 0 ? args[0] : "8765";
            _data = Path.GetFullPath(args.Length > 1 ? args[1] : ".");
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"VendorWeb listening on http://127.0.0.1:{port}/ with data in {_data}");
            while (true)
            {
                var ctx = listener.GetContext();
                try
                {
                    Handle(ctx.Request, ctx.Response);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    try { Reply(ctx.Response, 500, "text/plain", ex.Message); }
                    catch (Exception) { }
                }
                Console.WriteLine($"{DateTime.Now:T} {ctx.Request.HttpMethod} {ctx.Request.RawUrl} -> {ctx.Response.StatusCode}");
            }
        }

        private static void Handle(HttpListenerRequest req, HttpListenerResponse resp)
        {
            var path = req.Url.AbsolutePath;
            if (req.HttpMethod == "GET" && path == "/update/latest-version")
            {
                var file = Path.Combine(_data, "latest-version.txt");
                if (File.Exists(file)) Reply(resp, 200, "text/plain", File.ReadAllText(file));
                else Reply(resp, 404, "text/plain", "No release published");
            }
            else if (req.HttpMethod == "GET" && path.StartsWith("/troubleshooter-kb/"))
            {
                var query = Uri.UnescapeDataString(path.Substring("/troubleshooter-kb/".Length));
                Reply(resp, 200, "application/json", JsonConvert.SerializeObject(SearchKb(query).Select(a => new { content = new { rendered = a } })));
            }
            else if (req.HttpMethod == "POST" && path.TrimEnd('/') == "/feedback")
            {
                string body;
                using (var reader = new StreamReader(req.InputStream, req.ContentEncoding ?? Encoding.UTF8))
                    body = reader.ReadToEnd();
                JToken fields;
                try { fields = JToken.Parse(body); }
                catch (JsonReaderException) { Reply(resp, 400, "text/plain", "Body is not JSON"); return; }
                Record("/feedback", fields);
                Reply(resp, 200, "application/json", "{\"status\":\"received\"}");
            }
            else if (req.HttpMethod == "GET" && path.TrimEnd('/') == "/support")
            {
                Record("/support", JObject.FromObject(req.QueryString.AllKeys.Where(k => k != null).ToDictionary(k => k, k => req.QueryString[k])));
                Reply(resp, 200, "text/html", "<html><body><p>Thank you, your support request has been received.</p></body></html>");
            }
            else
            {
                Reply(resp, 404, "text/plain", "Not found");
            }
        }

        private static IEnumerable<string> SearchKb(string query)
        {
            var folder = Path.Combine(_data, "kb");
            if (query.Trim() == "" || !Directory.Exists(folder)) yield break;
            foreach (var file in Directory.GetFiles(folder, "*.html").OrderBy(f => f))
            {
                var lines = File.ReadAllLines(file);
                if (lines.Length > 0 && lines[0].Trim() != "" && query.IndexOf(lines[0].Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
                    yield return string.Join("\n", lines.Skip(1));
            }
        }

        private static void Record(string path, JToken fields)
        {
            var line = JsonConvert.SerializeObject(new { received = DateTime.UtcNow, path, fields }, Formatting.None);
            Directory.CreateDirectory(_data);
            File.AppendAllText(Path.Combine(_data, "received.log"), line + Environment.NewLine);
        }

        private static void Reply(HttpListenerResponse resp, int status, string contentType, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            resp.StatusCode = status;
            resp.ContentType = contentType + "; charset=utf-8";
            resp.ContentLength64 = bytes.Length;
            resp.OutputStream.Write(bytes, 0, bytes.Length);
            resp.OutputStream.Close();
        }
    }
}
