// Stand-in for the release server https://updates.example, which can't be had here; not the real server.
// It listens on loopback as the HTTP proxy that the tests set (WebRequest.DefaultWebProxy), accepts
// CONNECT updates.example:443, speaks TLS with its own certificate (updates.example.pfx beside it), serves
// GET of the files in Folder under the release path, and takes the install event POST.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Norneren.NextUpdate.Stubs
{
    public sealed class ReleaseServer : IDisposable
    {
        const string ReleasePath = "/cs/updates/nextclient/main/stable/";
        const string InstallPath = "/cs/master-next/aggregate/install";
        public readonly X509Certificate2 Certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates.example.pfx"), "stand-in");
        public readonly List<Dictionary<string, object>> Events = new List<Dictionary<string, object>>();
        public string Folder;
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        public ReleaseServer()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream network = client.GetStream())
            {
                try
                {
                    Dictionary<string, string> headers;
                    if (ReadHead(network, out headers) != "CONNECT updates.example:443 HTTP/1.1") { Write(network, "400 Bad Request", new byte[0]); return; }
                    Write(network, "200 Connection established", null);
                    using (SslStream tls = new SslStream(network))
                    {
                        tls.AuthenticateAsServer(Certificate, false, SslProtocols.Tls12, false);
                        string[] request = ReadHead(tls, out headers).Split(' ');
                        string length;
                        byte[] body = new byte[headers.TryGetValue("content-length", out length) ? int.Parse(length) : 0];
                        for (int offset = 0, read; offset < body.Length; offset += read)
                            if ((read = tls.Read(body, offset, body.Length - offset)) == 0) throw new IOException("Request body cut short");
                        string file = request[0] == "GET" && request[1].StartsWith(ReleasePath) ? Served(request[1].Substring(ReleasePath.Length)) : null;
                        if (request[0] == "POST" && request[1] == InstallPath) Write(tls, "200 OK", Install(body));
                        else if (file != null) Write(tls, "200 OK", File.ReadAllBytes(file));
                        else Write(tls, "404 Not Found", new byte[0]);
                    }
                }
                catch (IOException) { }
                catch (AuthenticationException) { }
            }
        }

        string Served(string name)
        {
            string path = Path.Combine(Folder ?? "", name);
            return name.Length > 0 && name.IndexOfAny(new[] { '/', '\\' }) < 0 && File.Exists(path) ? path : null;
        }

        byte[] Install(byte[] body)
        {
            Dictionary<string, object> value = null;
            try { value = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body)); }
            catch (ArgumentException) { }
            bool accepted = value != null && value.ContainsKey("mode") && value["mode"] as string == "aggregate-v2";
            foreach (string key in new[] { "buildId", "installId", "eventId" })
                accepted &= value != null && value.ContainsKey(key) && !string.IsNullOrEmpty(value[key] as string);
            if (value != null) lock (Events) Events.Add(value);
            return Encoding.UTF8.GetBytes(accepted ? "{\"accepted\":true}" : "{\"accepted\":false}");
        }

        static string ReadHead(Stream stream, out Dictionary<string, string> headers)
        {
            headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string first = ReadLine(stream);
            for (string line = ReadLine(stream); line.Length > 0; line = ReadLine(stream))
            {
                int colon = line.IndexOf(':');
                if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            return first;
        }

        static string ReadLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            for (int b = stream.ReadByte(); b != '\n'; b = stream.ReadByte())
            {
                if (b < 0) throw new IOException("Connection closed");
                if (b != '\r') line.Append((char)b);
            }
            return line.ToString();
        }

        static void Write(Stream stream, string status, byte[] body)
        {
            string head = "HTTP/1.1 " + status + "\r\n" + (body == null ? "" : "Content-Length: " + body.Length + "\r\nConnection: close\r\n") + "\r\n";
            byte[] bytes = Encoding.ASCII.GetBytes(head);
            stream.Write(bytes, 0, bytes.Length);
            if (body != null) stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        public void Dispose() { listener.Stop(); }
    }
}
