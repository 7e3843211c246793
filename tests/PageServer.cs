using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace WebHelper.Tests
{
    /// <summary>
    /// Answers every request on 127.0.0.1 with Body, also when it is asked as a proxy, and keeps
    /// each request's head.
    /// </summary>
    sealed class PageServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port; Port reads the one actually bound.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly List<string> requests = new List<string>();
        public string Body = "<html><body><p id=\"p\">served</p></body></html>";
        public string Headers = "";

        public PageServer()
        {
            listener.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    Task.Run(() => Serve(client));
                }
            });
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public string Url => "http://127.0.0.1:" + Port + "/";

        /// <summary>The last request whose target is this path or absolute URL, or null.</summary>
        public string Request(string target)
        {
            // A direct request's target is the path and a proxied one's is the absolute URL, so
            // both forms match; the trailing space stops "/a" from matching "/ab".
            lock (requests) return requests.LastOrDefault(r => r.StartsWith("GET " + target + " "));
        }

        /// <summary>
        /// Empty when the header is absent.
        /// </summary>
        public string Header(string target, string name) =>
            Regex.Match(Request(target), "^" + name + ": (.*)$", RegexOptions.Multiline).Groups[1].Value;

        void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                var head = new StringBuilder();
                // ReadLine strips the CR, so lines are joined with a bare LF for the Multiline $
                // in Header.
                for (string line; !string.IsNullOrEmpty(line = reader.ReadLine());) head.Append(line).Append('\n');
                if (head.Length == 0) return;
                lock (requests) requests.Add(head.ToString());
                var body = Encoding.UTF8.GetBytes(Body);
                // Content-Length counts UTF-8 bytes, not chars; each line in Headers must end in
                // CRLF.
                var bytes = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nConnection: close\r\n"
                    + Headers + "Content-Length: " + body.Length + "\r\n\r\n");
                stream.Write(bytes, 0, bytes.Length);
                stream.Write(body, 0, body.Length);
            }
        }

        public void Dispose() => listener.Stop();
    }
}
