/*
 * Runs a small HTTP server on a loopback port chosen by the operating system, handing one local
 * file and one HTML page to a browser. Start binds the listener and starts a background accept
 * thread. Each connection runs on the thread pool, reads only the request line, checks that the
 * path begins with a random per-instance token, and answers with the page for "open" or streams
 * the file for anything else. Every request and every written chunk updates a shared activity
 * timestamp. The owner polls ShouldExit to decide when to call Dispose.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

// Serves the bridge page and the file at a random-port, per-instance loopback address
// (http://127.0.0.1:<port>/<token>/...). Minimal HTTP/1.1: GET/HEAD only,
// Connection: close, permissive CORS.
namespace Zalvavia.ViewerStub
{
    internal sealed class LoopbackServer : IDisposable
    {
        /// <summary>
        /// The limit is checked before each 1 KB read, so up to 1023 bytes beyond it may be
        /// buffered before reading stops.
        /// </summary>
        private const int MaxRequestHeaderBytes = 16 * 1024;
        private static readonly TimeSpan IdleAfterServed = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Shuts down after 15 minutes if the file is never fetched, once 5 minutes have also been
        /// quiet (so a first download still in progress is not cut off). Once it has been served,
        /// it stops after 5 quiet minutes.
        /// </summary>
        private static readonly TimeSpan MaxLifetimeUnserved = TimeSpan.FromMinutes(15);

        private readonly string _filePath;
        private readonly string _token;
        private readonly TcpListener _listener;
        private Thread _acceptThread;
        private volatile bool _stopped;
        private volatile bool _served;
        /// <summary>
        /// Ticks of the last activity, accessed with Interlocked because handler threads and the
        /// ShouldExit caller use it concurrently.
        /// </summary>
        private long _lastActivityUtcTicks;

        public int Port { get; private set; }
        /// <summary>
        /// Must be set before the page is requested; while it is null, an empty page is served.
        /// </summary>
        public string PageHtml { get; set; }
        private string BaseUrl { get { return "http://127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture) + "/" + _token; } }
        /// <summary>
        /// Only the file name is escaped into the URL; the server returns the same file for any
        /// resource after the token except "open".
        /// </summary>
        public string FileUrl { get { return BaseUrl + "/file/" + Uri.EscapeDataString(Path.GetFileName(_filePath)); } }
        public string PageUrl { get { return BaseUrl + "/open"; } }

        public LoopbackServer(string filePath)
        {
            _filePath = filePath;
            byte[] tokenBytes = new byte[16];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                rng.GetBytes(tokenBytes);
            // 16 random bytes become 32 lowercase hex characters, giving each instance its own
            // path prefix.
            _token = BitConverter.ToString(tokenBytes).Replace("-", "").ToLowerInvariant();
            // Port 0 lets the operating system pick a free port; the real number is known only
            // after Start.
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _lastActivityUtcTicks = DateTime.UtcNow.Ticks;
        }

        private readonly DateTime _startedUtc = DateTime.UtcNow;

        public void Start()
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "loopback-accept" };
            _acceptThread.Start();
        }

        // True once the server has been quiet for IdleAfterServed and either the file was
        // delivered or MaxLifetimeUnserved passed.
        public bool ShouldExit()
        {
            DateTime utcNow = DateTime.UtcNow;
            TimeSpan idle = utcNow - new DateTime(Interlocked.Read(ref _lastActivityUtcTicks), DateTimeKind.Utc);
            // If the file was served at minute 2 and the last activity was at minute 3, this turns
            // true after minute 8. If the file was never fetched and the last activity was at
            // minute 12, it turns true after minute 17.
            return idle > IdleAfterServed && (_served || utcNow - _startedUtc > MaxLifetimeUnserved);
        }

        private void AcceptLoop()
        {
            while (!_stopped)
            {
                TcpClient client;
                // Dispose stops the listener, which makes this blocking call throw and ends the
                // loop.
                try { client = _listener.AcceptTcpClient(); }
                catch (SocketException) { break; }
                catch (ObjectDisposedException) { break; }
                // Each connection gets its own pool thread, so a long download does not block
                // other requests.
                ThreadPool.QueueUserWorkItem(delegate { HandleClient(client); });
            }
        }

        private void HandleClient(TcpClient client)
        {
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    // Allows 10 seconds to receive the request and 60 seconds for each write, so
                    // slow readers of large files still get the body.
                    client.ReceiveTimeout = 10000;
                    client.SendTimeout = 60000;
                    Touch();

                    string requestLine = ReadRequestLine(stream);
                    if (requestLine == null) return;
                    string[] parts = requestLine.Split(' ');
                    if (parts.Length < 3) return;
                    string method = parts[0], target = parts[1];

                    // OPTIONS is answered before the token check, with an empty body.
                    if (method == "OPTIONS") { WriteResponse(stream, "204 No Content", null, 0, null); return; }

                    string prefix = "/" + _token + "/";
                    // With the trailing slash and ordinal comparison, a bare "/<token>" or a
                    // different token gets a 404.
                    if (!target.StartsWith(prefix, StringComparison.Ordinal) ||
                        (method != "GET" && method != "HEAD"))
                    {
                        byte[] notFound = Encoding.ASCII.GetBytes("Not found");
                        // HEAD gets the same headers and length but no body.
                        WriteResponse(stream, "404 Not Found", "text/plain", notFound.Length, method == "HEAD" ? null : notFound);
                        return;
                    }

                    string resource = target.Substring(prefix.Length);

                    if (resource == "open")
                    {
                        byte[] pageBytes = Encoding.UTF8.GetBytes(PageHtml ?? "");
                        WriteResponse(stream, "200 OK", "text/html; charset=utf-8", pageBytes.Length, method == "HEAD" ? null : pageBytes);
                        return;
                    }

                    // Sharing ReadWrite and Delete lets other programs keep writing to the file,
                    // or remove it, while it is being served.
                    using (FileStream file = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        // Content-Length is the file's length when it was opened; the body follows
                        // the headers separately.
                        WriteResponse(stream, "200 OK", "application/octet-stream", file.Length, null);
                        if (method == "GET")
                        {
                            byte[] buffer = new byte[65536];
                            int n;
                            // Each chunk of up to 64 KB refreshes the activity time, so a long
                            // transfer does not count as idle.
                            while ((n = file.Read(buffer, 0, buffer.Length)) > 0) { stream.Write(buffer, 0, n); Touch(); }
                            // Set only after the whole file has been written; a HEAD request or a
                            // broken transfer leaves it false.
                            _served = true;
                        }
                    }
                    Touch();
                }
            }
            catch { }
        }

        private void Touch() { Interlocked.Exchange(ref _lastActivityUtcTicks, DateTime.UtcNow.Ticks); }

        private static string ReadRequestLine(NetworkStream stream)
        {
            MemoryStream headers = new MemoryStream();
            byte[] buf = new byte[1024];
            // Reads until a blank line ends the header block, then returns only the first line; it
            // returns null on an I/O error, end of stream or oversized headers.
            while (headers.Length < MaxRequestHeaderBytes)
            {
                int n;
                try { n = stream.Read(buf, 0, buf.Length); }
                catch (IOException) { return null; }
                if (n <= 0) break;
                headers.Write(buf, 0, n);
                // The whole buffer is decoded again after each read, so a terminator split across
                // two reads is still found.
                string soFar = Encoding.ASCII.GetString(headers.GetBuffer(), 0, (int)headers.Length);
                if (soFar.IndexOf("\r\n\r\n", StringComparison.Ordinal) >= 0)
                {
                    int eol = soFar.IndexOf("\r\n", StringComparison.Ordinal);
                    return soFar.Substring(0, eol);
                }
            }
            return null;
        }

        private static void WriteResponse(NetworkStream stream, string status, string contentType, long contentLength, byte[] body)
        {
            StringBuilder h = new StringBuilder();
            h.Append("HTTP/1.1 ").Append(status).Append("\r\n");
            if (contentType != null) h.Append("Content-Type: ").Append(contentType).Append("\r\n");
            h.Append("Content-Length: ").Append(contentLength.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            h.Append("Access-Control-Allow-Origin: *\r\n");
            h.Append("Access-Control-Allow-Methods: GET, HEAD, OPTIONS\r\n");
            h.Append("Access-Control-Allow-Headers: *\r\n");
            h.Append("Cache-Control: no-store\r\n");
            // Every response closes its connection, so the client can rely on Content-Length to
            // frame the body.
            h.Append("Connection: close\r\n\r\n");
            byte[] headerBytes = Encoding.ASCII.GetBytes(h.ToString());
            stream.Write(headerBytes, 0, headerBytes.Length);
            // File responses pass null here, and the caller streams the body after the headers.
            if (body != null) stream.Write(body, 0, body.Length);
        }

        public void Dispose()
        {
            // Only new connections stop; handlers that are already running continue on their own.
            _stopped = true;
            try { _listener.Stop(); } catch { }
        }
    }
}
