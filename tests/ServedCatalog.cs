using System;
using System.IO;

namespace Zalvavia.ViewerStub.Tests
{
    /// <summary>
    /// Serves a catalog JSON file through a LoopbackServer and points FormatCatalog's endpoint
    /// (ZALVAVIA_FORMATS_URL) at it; Dispose points it at a port nothing listens on.
    /// </summary>
    internal sealed class ServedCatalog : IDisposable
    {
        private readonly string _path = Path.GetTempFileName();
        private readonly LoopbackServer _server;

        public ServedCatalog(string json)
        {
            Json = json;
            _server = new LoopbackServer(_path);
            _server.Start();
            Environment.SetEnvironmentVariable("ZALVAVIA_FORMATS_URL", _server.FileUrl);
        }

        /// <summary>What the endpoint answers from now on.</summary>
        public string Json { set { File.WriteAllText(_path, value); } }

        public static string Of(params string[] formats)
        {
            return "{ \"viewerUrl\": \"http://127.0.0.1:8765/viewer.html\", \"formats\": [" + string.Join(",", formats) + "] }";
        }

        public static string Format(string name, params string[] extensions)
        {
            return "{ \"id\": \"" + extensions[0] + "\", \"name\": \"" + name + "\", \"category\": \"mesh\", \"extensions\": [\"" +
                string.Join("\", \"", extensions) + "\"] }";
        }

        public void Dispose()
        {
            _server.Dispose();
            File.Delete(_path);
            Environment.SetEnvironmentVariable("ZALVAVIA_FORMATS_URL", "http://127.0.0.1:9/api/viewer-formats");
        }
    }
}
