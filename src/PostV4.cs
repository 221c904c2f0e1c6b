/*
 * Sends JSON as an HTTP/1.0 POST to a path under Settings.Site and returns the status code along
 * with the response body. Send resolves the host, takes the first IPv4 address, connects with a
 * timeout, wraps the socket in TLS for https, writes the request and reads until the server
 * closes. Quote turns a value into a JSON string literal.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;

namespace RenleTec
{
    // Minimal JSON POST client over a raw IPv4 socket (TLS 1.2 for https).
    // Returns the HTTP status code, or 0 when the answer is not HTTP.
    internal static class PostV4
    {
        public static int Send(string path, string json, int timeoutMs, out string text)
        {
            text = "";
            var uri = new Uri(Settings.Site + path);
            IPAddress ip = null;
            // If the host has no IPv4 address, such as one with only IPv6 addresses, the
            // IOException below is thrown.
            foreach (var a in Dns.GetHostAddresses(uri.Host))
                if (a.AddressFamily == AddressFamily.InterNetwork) { ip = a; break; }
            if (ip == null) throw new IOException("no IPv4 address for " + uri.Host);
            // The port appears in the Host header only when it is not the scheme default, as in
            // "host:8443".
            string hostHeader = uri.IsDefaultPort ? uri.Host : (uri.Host + ":" + uri.Port);
            var body = Encoding.UTF8.GetBytes(json);
            // HTTP/1.0 with Connection: close makes the server end the stream after its answer,
            // which the read loop relies on.
            var head = Encoding.ASCII.GetBytes(
                "POST " + uri.PathAndQuery + " HTTP/1.0\r\nHost: " + hostHeader +
                "\r\nUser-Agent: RenleTec/" + 19 +
                "\r\nContent-Type: application/json\r\nContent-Length: " + body.Length +
                "\r\nConnection: close\r\n\r\n");
            using (var tcp = new TcpClient(AddressFamily.InterNetwork))
            {
                tcp.ReceiveTimeout = timeoutMs; tcp.SendTimeout = timeoutMs;
                // BeginConnect with WaitOne gives a connect timeout, since the timeout properties
                // set above cover only sends and receives.
                var c = tcp.BeginConnect(ip, uri.Port, null, null);
                if (!c.AsyncWaitHandle.WaitOne(timeoutMs)) throw new IOException("timeout");
                tcp.EndConnect(c);
                Stream stream = tcp.GetStream();
                if (uri.Scheme == Uri.UriSchemeHttps)
                {
                    var ssl = new SslStream(stream);
                    // Uses the host name for the handshake, no client certificates, TLS 1.2 only,
                    // and checks certificate revocation.
                    ssl.AuthenticateAsClient(uri.Host, null,
                        SslProtocols.Tls12, true);
                    stream = ssl;
                }
                stream.Write(head, 0, head.Length);
                stream.Write(body, 0, body.Length);
                stream.Flush();
                using (var raw = new MemoryStream())
                {
                    var buf = new byte[4096]; int n;
                    // Reading stops at end of stream or once 64 KiB or more has been collected, so
                    // a longer response is cut off.
                    while ((n = stream.Read(buf, 0, buf.Length)) > 0 && raw.Length < 65536)
                        raw.Write(buf, 0, n);
                    string resp = Encoding.UTF8.GetString(raw.ToArray());
                    if (!resp.StartsWith("HTTP/1.") || resp.Length < 12) return 0;
                    // In "HTTP/1.1 200 OK" the three status digits sit at offsets 9 to 11.
                    int code; if (!int.TryParse(resp.Substring(9, 3), out code)) return 0;
                    int split = resp.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    // Headers are discarded and the body is returned as-is, with no chunked
                    // decoding.
                    text = split < 0 ? "" : resp.Substring(split + 4);
                    return code;
                }
            }
        }

        public static string Quote(string v)
        {
            var sb = new StringBuilder("\"");
            string s = v ?? "";
            foreach (char ch in s)
            {
                // A null value becomes "", and control characters below 0x20 are dropped rather
                // than escaped, so a"b plus a newline becomes "a\"b".
                if (ch == '"' || ch == '\\') sb.Append('\\').Append(ch);
                else if (ch >= 0x20) sb.Append(ch);
            }
            return sb.Append('"').ToString();
        }
    }
}
