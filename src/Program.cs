using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Zalvavia.ViewerStub
{
    internal static class Program
    {
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr ShellExecute(IntPtr hwnd, string lpOperation, string lpFile, string lpParameters, string lpDirectory, int nShowCmd);

        [STAThread]
        static void Main(string[] args)
        {
            // Only the starts that show a window need a display.
            if (args.Length == 1 && args[0] == "/uninstall") Associations.UnregisterAll();
            else if (args.Length > 0) OpenFile(args[0]);
            else
            {
                Application.EnableVisualStyles();
                Application.Run(new FormatWindow());
            }
        }

        /// <summary>
        /// Serves the file and its bridge page on loopback. The viewer URL comes from the cached
        /// catalog, so this never waits on the network.
        /// </summary>
        internal static LoopbackServer StartServer(string filePath)
        {
            LoopbackServer server = new LoopbackServer(filePath);
            server.Start();
            server.PageHtml = BridgePage.Build(FormatCatalog.ViewerUrl(), server.FileUrl, Path.GetFileName(filePath));
            return server;
        }

        // Opens the bridge page in the browser, tells the user of formats the catalog added, and
        // stays until the server has done its work.
        private static void OpenFile(string filePath)
        {
            using (LoopbackServer server = StartServer(filePath))
            {
                // As on Windows, ShellExecute returns a value above 32 once the browser started.
                if (ShellExecute(IntPtr.Zero, "open", server.PageUrl, null, null, 1).ToInt64() <= 32) return;
                // Only after the browser has the page, so opening the file never waits on the network.
                List<string> added = UpdateCheck.FindNewFormats();
                if (added != null)
                {
                    Application.EnableVisualStyles();
                    if (MessageBox.Show("The viewer can now also open:\n\n" + string.Join("\n", added) +
                            "\n\nChoose the formats to open with it now?", "Zalvavia 3D Viewer",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                        Application.Run(new FormatWindow());
                    // Mono takes closed windows off the screen only while it handles messages.
                    Application.DoEvents();
                }
                while (!server.ShouldExit()) Thread.Sleep(1000);
            }
        }
    }
}
