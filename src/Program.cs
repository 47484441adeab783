using System;
using System.Windows.Forms;

namespace Zalvavia.ViewerStub
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "/uninstall") Associations.UnregisterAll();
            else if (args.Length == 0)
            {
                Application.EnableVisualStyles();
                Application.Run(new FormatWindow());
            }
        }
    }
}
