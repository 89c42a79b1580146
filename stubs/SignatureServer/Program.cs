// Stand-in for the signature server (Config.HOST_API; the app reaches it through its
// SignatureServerUrl setting) that pelnerix.Utilities.SignatureMethods asks. It answers from a
// folder of signature files: <key>.html holds the key's HTML, the file's modification time is its
// last-updated time; a key without a file does not exist.
//   GET  .../signatures/<key>      200 {"key","html","lastUpdated"}, 404 for an unknown key
//   POST .../signatures/changed    body [{"key","lastUpdated"}]; 200 [{"key","html","lastUpdated"}]
//                                  for the keys whose file is newer than lastUpdated, or gone (html null)
// Times are UTC in the en-US "G" form the app stores ("3/5/2024 2:07:09 PM").
// Start: mono SignatureServer.exe --port 8092 --data <folder>   (listens on 127.0.0.1 only)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace SignatureServer
{
    public static class Program
    {
        private static readonly CultureInfo Us = CultureInfo.GetCultureInfo("en-US");
        private static string _data;

        public static int Main(string[] args)
        {
            int port = 8092;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                if (args[i] == "--data") _data = Path.GetFullPath(args[i + 1]);
            }
            if (_data == null || !Directory.Exists(_data))
            {
                Console.Error.WriteLine("usage: SignatureServer.exe --port <port> --data <folder of <key>.html files>");
                return 2;
            }

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Signature server stand-in listening on http://127.0.0.1:" + port + "/ , data " + _data);
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Handle(context);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            int at = path.IndexOf("/signatures/", StringComparison.Ordinal);
            string rest = at < 0 ? null : Uri.UnescapeDataString(path.Substring(at + "/signatures/".Length));
            Console.WriteLine(context.Request.HttpMethod + " " + path);

            if (rest == "changed" && context.Request.HttpMethod == "POST")
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                var asked = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(body) ?? new List<Dictionary<string, string>>();
                var changed = new List<object>();
                foreach (var item in asked)
                {
                    item.TryGetValue("key", out string key);
                    item.TryGetValue("lastUpdated", out string since);
                    var file = FileFor(key);
                    if (file == null)
                    {
                        changed.Add(new { key, html = (string)null, lastUpdated = (string)null });
                    }
                    else if (!DateTime.TryParse(since, Us, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime sinceTime)
                             || Seconds(File.GetLastWriteTimeUtc(file)) > sinceTime)
                    {
                        changed.Add(Signature(key, file));
                    }
                }
                Write(context, 200, changed);
                return;
            }

            if (rest != null && context.Request.HttpMethod == "GET")
            {
                var file = FileFor(rest);
                if (file != null)
                {
                    Write(context, 200, Signature(rest, file));
                    return;
                }
            }
            Write(context, 404, new { error = "not found" });
        }

        /// <summary>The key's file, or null for a key that names no file in the data folder.</summary>
        private static string FileFor(string key)
        {
            if (string.IsNullOrEmpty(key) || key.StartsWith(".") || key.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || key.Contains("\\"))
                return null;
            string file = Path.Combine(_data, key + ".html");
            return File.Exists(file) ? file : null;
        }

        private static object Signature(string key, string file)
        {
            return new { key, html = File.ReadAllText(file), lastUpdated = Seconds(File.GetLastWriteTimeUtc(file)).ToString("G", Us) };
        }

        private static DateTime Seconds(DateTime t)
        {
            return new DateTime(t.Ticks - t.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
        }

        private static void Write(HttpListenerContext context, int status, object value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
