/*
 * Builds the HTML page that the loopback server returns at its open address. The page embeds the
 * online viewer in an iframe and downloads the file from the loopback server. Once the viewer
 * posts a ready message from its own origin, the page transfers the bytes to it with postMessage.
 * If the fetch fails, or no ready message arrives within 8 seconds, it navigates to the viewer
 * with the file URL in the query instead.
 */
using System;
using System.Web.Script.Serialization;   // System.Web.Extensions
using System.Net;

// Wrapper page served at http://127.0.0.1:<port>/<token>/open. It hands the file to the
// online viewer through window.postMessage.
namespace Zalvavia.ViewerStub
{
    internal static class BridgePage
    {
        /// <summary>
        /// The sent flag makes delivery and fallback mutually exclusive, and the buffer is passed
        /// as a transferable, so after sending it belongs to the frame.
        /// </summary>
        private const string Template = @"<!doctype html>
<html>
<head>
<meta charset=""utf-8"">
<title>__TITLE__ - Zalvavia 3D Viewer</title>
<style>
  html, body { margin: 0; height: 100%; background: #0f1115; }
  iframe { border: 0; width: 100vw; height: 100vh; display: block; }
</style>
</head>
<body>
<iframe id=""viewer"" src=""__IFRAME_SRC__"" allow=""fullscreen""></iframe>
<script>
(function () {
  var cfg = __CONFIG__;
  var frame = document.getElementById('viewer');
  var buffer = null, ready = false, sent = false;

  fetch(cfg.fileUrl).then(function (r) {
    if (!r.ok) throw new Error('HTTP ' + r.status);
    return r.arrayBuffer();
  }).then(function (b) { buffer = b; maybeSend(); }).catch(fallback);

  window.addEventListener('message', function (e) {
    if (e.origin !== cfg.viewerOrigin) return;
    if (e.data && e.data.type === 'viewer-ready') { ready = true; maybeSend(); }
  });

  function maybeSend() {
    if (!ready || !buffer || sent) return;
    sent = true;
    clearTimeout(timer);
    frame.contentWindow.postMessage(
      { type: 'open-file', name: cfg.fileName, buffer: buffer },
      cfg.viewerOrigin,
      [buffer]);
  }

  // A deployed viewer without bridge support never signals ready; hand the
  // whole navigation to the classic ?url= flow instead.
  var timer = setTimeout(fallback, 8000);
  function fallback() { if (!sent) { sent = true; location.replace(cfg.directUrl); } }
})();
</script>
</body>
</html>
";

        public static string Build(string viewerBaseUrl, string fileUrl, string fileName)
        {
            // Keeps only scheme, host and port, dropping a path such as /tools/3d-viewer; the page
            // uses this origin both to filter incoming messages and as the postMessage target.
            string origin = new Uri(viewerBaseUrl).GetLeftPart(UriPartial.Authority);
            string iframeSrc = viewerBaseUrl + "?bridge=1";
            string directUrl = viewerBaseUrl + "?url=" + Uri.EscapeDataString(fileUrl);

            var json = new JavaScriptSerializer().Serialize(new {
                fileUrl = fileUrl,
                directUrl = directUrl,
                fileName = fileName,
                viewerOrigin = origin
            });
            // The title and iframe source are HTML-encoded for their places in the markup, while
            // the configuration goes into the script as a serialized object literal.
            return Template
                .Replace("__TITLE__", WebUtility.HtmlEncode(fileName))
                .Replace("__IFRAME_SRC__", WebUtility.HtmlEncode(iframeSrc))
                .Replace("__CONFIG__", json);
        }
    }
}
