/*
 * Starts the loopback server the program uses to open a file and checks it over raw TCP: the
 * bridge page carries the file's URL and name, GET returns the file byte for byte, HEAD gives the
 * length with no body, and a URL with another token is refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Zalvavia.ViewerStub.Tests
{
    public class OpenFileTests
    {
        /// <summary>Sends one raw request and returns the response's head; body gets what follows it.</summary>
        private static string Send(string method, string url, out byte[] body)
        {
            Uri uri = new Uri(url);
            using (TcpClient client = new TcpClient(uri.Host, uri.Port))
            using (NetworkStream stream = client.GetStream())
            {
                byte[] request = Encoding.ASCII.GetBytes(method + " " + uri.AbsolutePath + " HTTP/1.1\r\nHost: " + uri.Authority + "\r\n\r\n");
                stream.Write(request, 0, request.Length);
                MemoryStream response = new MemoryStream();
                // CopyTo returns only once the server closes the connection, so the whole response
                // is read here.
                stream.CopyTo(response);
                byte[] all = response.ToArray();
                // ASCII decoding gives one character per byte, so the blank line's offset in the
                // text is its offset in the bytes; adding 4 skips the blank line itself.
                int end = Encoding.ASCII.GetString(all).IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4;
                body = all.Skip(end).ToArray();
                return Encoding.ASCII.GetString(all, 0, end);
            }
        }

        [Fact]
        public void OpeningServesTheBridgePageAndTheExactFileUnderTheTokenOnly()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string path = Path.Combine(Directory.CreateDirectory(dir).FullName, "model.stl");
            // i * 7 truncated to a byte gives a pattern that is not all zeros, so a shifted or cut
            // body fails the comparison.
            byte[] bytes = Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(path, bytes);
            byte[] body;
            try
            {
                using (LoopbackServer server = Program.StartServer(path))
                {
                    Assert.StartsWith("HTTP/1.1 200", Send("GET", server.PageUrl, out body));
                    string page = Encoding.UTF8.GetString(body);
                    Assert.Contains("\"fileUrl\":\"" + server.FileUrl + "\"", page);
                    Assert.Contains("\"fileName\":\"model.stl\"", page);

                    Assert.StartsWith("HTTP/1.1 200", Send("GET", server.FileUrl, out body));
                    Assert.Equal(bytes, body);

                    Assert.Contains("Content-Length: 70000\r\n", Send("HEAD", server.FileUrl, out body));
                    Assert.Empty(body);

                    // Segments[1] is the token with its trailing slash; swapping in a different
                    // token must give 404.
                    string otherToken = server.PageUrl.Replace(new Uri(server.PageUrl).Segments[1], "0123456789abcdef0123456789abcdef/");
                    Assert.StartsWith("HTTP/1.1 404", Send("GET", otherToken, out body));
                }
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
