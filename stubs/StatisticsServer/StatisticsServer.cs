// Stand-in for the installer statistics server that InstallerStats posts to (Program.STATISTICS_URL).
// Listens on 127.0.0.1; a POST with basic authentication as user "dev" has its JSON body appended,
// one record a line, to the records file; a GET returns the records received so far.
// Usage: StatisticsServer.exe [port (8093)] [records file (statistics-records.jsonl in TEMP)]
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace StatisticsServer
{
    public class Server
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _recordsFile;
        private readonly object _fileLock = new object();

        public Server(int port, string recordsFile)
        {
            _recordsFile = recordsFile;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop() => _listener.Close();

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                try { Handle(context); }
                catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
                finally { context.Response.Close(); }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            if (context.Request.HttpMethod == "GET")
            {
                string records;
                lock (_fileLock)
                    records = File.Exists(_recordsFile) ? File.ReadAllText(_recordsFile) : "";
                Write(response, 200, records);
                return;
            }
            if (context.Request.HttpMethod != "POST")
            {
                Write(response, 405, "");
                return;
            }
            if (User(context.Request.Headers["Authorization"]) != "dev")
            {
                response.AddHeader("WWW-Authenticate", "Basic realm=\"statistics\"");
                Write(response, 401, "");
                return;
            }
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            // JSON needs no line breaks, so each record stays on one line.
            string record = body.Replace("\r", "").Replace("\n", "");
            lock (_fileLock)
                File.AppendAllText(_recordsFile, record + "\n");
            Console.WriteLine("Record: " + record);
            Write(response, 200, "");
        }

        /// <summary>The user name of a basic authorization header; the password is not looked at.</summary>
        private static string User(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return null;
            try
            {
                string credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim()));
                int colon = credentials.IndexOf(':');
                return colon < 0 ? null : credentials.Substring(0, colon);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private static void Write(HttpListenerResponse response, int status, string text)
        {
            response.StatusCode = status;
            byte[] data = Encoding.UTF8.GetBytes(text);
            response.ContentType = "application/json";
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8093;
            string file = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "statistics-records.jsonl");
            new Server(port, file).Start();
            Console.WriteLine($"Statistics stand-in on http://127.0.0.1:{port}/, records in {file}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
