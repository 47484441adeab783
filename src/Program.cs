using System;

namespace Zalvavia.ViewerStub
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "/uninstall") Associations.UnregisterAll();
        }
    }
}
