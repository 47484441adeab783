/*
 * Reads and writes string settings in one per-user registry key. Helpers store sets as sorted,
 * lowercase, comma-separated lists, and DeleteAll removes the key along with its parent once that
 * is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

// Per-user settings stored under HKCU.
namespace Zalvavia.ViewerStub
{
    internal static class Config
    {
        public const string KeyPath = @"Software\Zalvavia\3DViewer";

        public static string Get(string name)
        {
            // Returns null when the key is absent or the value is not a string.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath))
                return key == null ? null : key.GetValue(name) as string;
        }

        public static void Set(string name, string value)
        {
            // CreateSubKey opens or creates the key; a null value is stored as an empty string.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath))
                key.SetValue(name, value ?? "", RegistryValueKind.String);
        }

        public static HashSet<string> GetList(string name)
        {
            string raw = Get(name) ?? "";
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // " STL, obj,,stl" becomes {"stl", "obj"}, because empty entries are skipped and items
            // are trimmed and lowercased.
            foreach (string item in raw.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                set.Add(item.Trim().ToLowerInvariant());
            return set;
        }

        public static void SetList(string name, IEnumerable<string> items)
        {
            // ["STL", "obj", "stl"] is stored as "obj,stl".
            Set(name, string.Join(",", items.Select(i => i.ToLowerInvariant()).Distinct().OrderBy(i => i)));
        }

        // Removes this app's settings, and the parent key once it is empty.
        public static void DeleteAll()
        {
            // Failures are swallowed so that uninstall continues.
            try { Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false); } catch { }
            try
            {
                using (RegistryKey parent = Registry.CurrentUser.OpenSubKey(@"Software\Zalvavia"))
                    if (parent != null && parent.SubKeyCount == 0 && parent.ValueCount == 0)
                        Registry.CurrentUser.DeleteSubKey(@"Software\Zalvavia", false);
            }
            catch { }
        }
    }
}
