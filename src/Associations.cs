/*
 * Registers and removes per-user file associations under HKCU\Software\Classes so that files open
 * in this executable. Each extension gets its own ProgId, built by ProgIdFor, which holds a
 * description, an icon and an open command. The extension key lists that ProgId under
 * OpenWithProgids, and becomes the extension's default only when HasForeignDefault finds no other
 * owner. UnregisterExtension undoes these steps and prunes keys left empty. UnregisterAll merges
 * the extensions recorded in Config with those found by scanning for the ProgId prefix, then calls
 * NotifyShell once so the shell rereads associations.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Zalvavia.ViewerStub
{
    internal static class Associations
    {
        /// <summary>
        /// Every ProgId this class creates starts with this prefix, and RegisteredExtensions and
        /// UnregisterAll find extensions by scanning for it, so changing it orphans existing
        /// registrations.
        /// </summary>
        private const string ProgIdPrefix = "Zalvavia.3DViewer.";

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        /// <summary>
        /// Lowercases so that "STL" and "stl" map to one ProgId; callers strip the leading dot
        /// first.
        /// </summary>
        private static string ProgIdFor(string ext) { return ProgIdPrefix + ext.ToLowerInvariant(); }
        private static string ExePath { get { return Application.ExecutablePath; } }

        public static void RegisterFormat(CatalogFormat format)
        {
            // Each listed extension is registered under the format's display name; catalogs that
            // pass FormatCatalog.Parse always carry a non-empty extension list.
            foreach (var e in format.extensions) RegisterExtension(e, format.name);
        }

        public static void RegisterExtension(string ext, string typeName)
        {
            // Normalizes ".STL" to "stl" so that the ProgId and the ".stl" key match what
            // UnregisterExtension computes later.
            ext = ext.TrimStart('.').ToLowerInvariant();
            string progId = ProgIdFor(ext);
            using (RegistryKey classes = Registry.CurrentUser.CreateSubKey(@"Software\Classes"))
            {
                using (RegistryKey pk = classes.CreateSubKey(progId))
                {
                    pk.SetValue(null, typeName + " (Zalvavia 3D Viewer)");
                    // The icon is index 0 of this executable; the quotes keep paths with spaces
                    // intact, and "%1" in the command receives the opened file's path.
                    using (RegistryKey icon = pk.CreateSubKey("DefaultIcon")) icon.SetValue(null, "\"" + ExePath + "\",0");
                    using (RegistryKey cmd = pk.CreateSubKey(@"shell\open\command")) cmd.SetValue(null, "\"" + ExePath + "\" \"%1\"");
                }
                using (RegistryKey extKey = classes.CreateSubKey("." + ext))
                {
                    using (RegistryKey owp = extKey.CreateSubKey("OpenWithProgids"))
                        owp.SetValue(progId, new byte[0], RegistryValueKind.Binary);
                    // Runs after the ProgId exists. ClassesRoot merges the HKCU view, so a default
                    // that already points at this ProgId is not foreign, and re-registering keeps
                    // it.
                    if (!HasForeignDefault(ext)) extKey.SetValue(null, progId);
                }
            }
        }

        public static void UnregisterExtension(string ext)
        {
            ext = ext.TrimStart('.').ToLowerInvariant();
            string progId = ProgIdFor(ext);
            using (RegistryKey classes = Registry.CurrentUser.OpenSubKey(@"Software\Classes", true))
            {
                // When the classes key is missing, nothing was registered for this user.
                if (classes == null) return;
                using (RegistryKey extKey = classes.OpenSubKey("." + ext, true))
                {
                    if (extKey != null)
                    {
                        using (RegistryKey owp = extKey.OpenSubKey("OpenWithProgids", true))
                            if (owp != null && owp.GetValueNames().Contains(progId)) owp.DeleteValue(progId, false);
                        // Clears the default only while it still names this ProgId, leaving
                        // another program's claim alone.
                        if ((extKey.GetValue(null) as string) == progId) extKey.DeleteValue("", false);
                        // Reopened after the value was deleted so that the counts reflect the
                        // removal.
                        using (RegistryKey owp = extKey.OpenSubKey("OpenWithProgids"))
                            if (owp != null && owp.ValueCount == 0 && owp.SubKeyCount == 0) extKey.DeleteSubKey("OpenWithProgids", false);
                    }
                }
                // The extension key itself is removed only when nothing else remains in it.
                using (RegistryKey extKey = classes.OpenSubKey("." + ext))
                    if (extKey != null && extKey.ValueCount == 0 && extKey.SubKeyCount == 0) classes.DeleteSubKey("." + ext, false);
                // Errors while deleting the ProgId tree are ignored so the rest of the removal
                // still runs.
                try { classes.DeleteSubKeyTree(progId, false); } catch { }
            }
        }

        public static void UnregisterAll()
        {
            // The set compares case-insensitively, so names found by the scan merge with the
            // recorded list without duplicates.
            HashSet<string> extensions = Config.GetList("AssociatedExtensions");
            using (RegistryKey classes = Registry.CurrentUser.OpenSubKey(@"Software\Classes"))
                if (classes != null)
                    foreach (string name in classes.GetSubKeyNames())
                        if (name.StartsWith(ProgIdPrefix, StringComparison.OrdinalIgnoreCase))
                            extensions.Add(name.Substring(ProgIdPrefix.Length));
            foreach (string ext in extensions) UnregisterExtension(ext);
            // Settings are wiped only after every extension has been unregistered.
            Config.DeleteAll();
            NotifyShell();
        }

        /// <summary>
        /// Checks the merged machine-and-user default first, then the Explorer per-user choice;
        /// either one naming a different ProgId counts as foreign. Empty or missing values count as
        /// no owner, so ".stl" with no default and no choice returns false.
        /// </summary>
        public static bool HasForeignDefault(string ext)
        {
            ext = ext.TrimStart('.').ToLowerInvariant();
            string progId = ProgIdFor(ext);
            using (RegistryKey extKey = Registry.ClassesRoot.OpenSubKey("." + ext))
            {
                string def = extKey == null ? null : extKey.GetValue(null) as string;
                if (!string.IsNullOrEmpty(def) && !string.Equals(def, progId, StringComparison.OrdinalIgnoreCase)) return true;
            }
            using (RegistryKey uc = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\." + ext + @"\UserChoice"))
            {
                string choice = uc == null ? null : uc.GetValue("ProgId") as string;
                if (!string.IsNullOrEmpty(choice) && !string.Equals(choice, progId, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        public static HashSet<string> RegisteredExtensions()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (RegistryKey classes = Registry.CurrentUser.OpenSubKey(@"Software\Classes"))
            {
                if (classes == null) return set;
                // A key named with the prefix followed by "stl" yields "stl"; the suffix keeps its
                // stored case, and the set ignores case.
                foreach (string name in classes.GetSubKeyNames())
                    if (name.StartsWith(ProgIdPrefix, StringComparison.OrdinalIgnoreCase))
                        set.Add(name.Substring(ProgIdPrefix.Length));
            }
            return set;
        }

        public static void NotifyShell()
        {
            // Sends a fixed event id with zero flags and no items.
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
