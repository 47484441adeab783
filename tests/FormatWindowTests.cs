/*
 * Tests the format window and catalog loading against a catalog served on loopback, while the
 * RegistryTest base clears this program's registry entries around each test. One test ticks and
 * unticks rows and saves, then reads back the registrations and the recorded list; the other
 * changes or drops the served catalog to see which source Load falls back on.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Zalvavia.ViewerStub.Tests
{
    public class FormatWindowTests : RegistryTest
    {
        /// <summary>
        /// Row labels are the name, a space and the bracketed extensions, so matching on that
        /// prefix skips names that merely begin with this one; gives -1 when no row matches.
        /// </summary>
        private static int IndexOf(CheckedListBox list, string name)
        {
            return list.Items.Cast<string>().ToList().FindIndex(text => text.StartsWith(name + " ("));
        }

        [Fact]
        public void SaveRegistersTheTickedFormatsAndUnregistersTheUntickedOnes()
        {
            using (var served = new ServedCatalog(ServedCatalog.Of(
                ServedCatalog.Format("STL Mesh", "stl"), ServedCatalog.Format("STEP Model", "step", "stp"),
                ServedCatalog.Format("OBJ Mesh", "obj"), ServedCatalog.Format("PLY Mesh", "ply"))))
            {
                // Registering obj before the window opens makes its constructor find the extension
                // registered and show that row ticked.
                Associations.RegisterFormat(new CatalogFormat { name = "OBJ Mesh", extensions = new List<string> { "obj" } });
                using (var window = new FormatWindow())
                {
                    CheckedListBox list = window.Controls.OfType<CheckedListBox>().Single();
                    // OBJ is the only ticked row, since no other served format has an extension
                    // registered yet.
                    Assert.Equal(new[] { IndexOf(list, "OBJ Mesh") }, list.CheckedIndices.Cast<int>());

                    list.SetItemChecked(IndexOf(list, "STL Mesh"), true);
                    list.SetItemChecked(IndexOf(list, "STEP Model"), true);
                    list.SetItemChecked(IndexOf(list, "OBJ Mesh"), false);
                    // Save unregisters obj, which is now unticked but was registered, and
                    // registers stl, step and stp.
                    window.Save();
                }
            }
            Assert.Equal(new[] { "step", "stl", "stp" }, Associations.RegisteredExtensions().OrderBy(e => e));
            Assert.Equal(new[] { "step", "stl", "stp" }, Config.GetList("AssociatedExtensions").OrderBy(e => e));
        }

        [Fact]
        public void LoadTakesTheLiveCatalogThenTheCacheThenTheBuiltInSnapshot()
        {
            string good = ServedCatalog.Of(ServedCatalog.Format("STL Mesh", "stl"), ServedCatalog.Format("STEP Model", "step", "stp"));
            using (var served = new ServedCatalog(good))
            {
                Assert.Equal(new[] { "STL Mesh", "STEP Model" }, FormatCatalog.Load().formats.Select(f => f.name));
                Assert.Equal(good, Config.Get("CachedCatalog"));

                // Every format is invalid (no extensions, no name): the good cache is kept and used.
                served.Json = ServedCatalog.Of("{ \"id\": \"a\", \"name\": \"No Extensions\", \"extensions\": [] }",
                    "{ \"id\": \"b\", \"extensions\": [\"b\"] }");
                Assert.Equal(new[] { "STL Mesh", "STEP Model" }, FormatCatalog.Load().formats.Select(f => f.name));
                Assert.Equal(good, Config.Get("CachedCatalog"));
            }

            // The served catalog's Dispose left the endpoint unreachable, so Load falls back on
            // the cached JSON.
            Assert.Equal(new[] { "STL Mesh", "STEP Model" }, FormatCatalog.Load().formats.Select(f => f.name));

            Config.DeleteAll();
            Catalog builtin = FormatCatalog.Load();
            Assert.Contains(builtin.formats, f => f.name == "Stereolithography");
            Assert.Equal(FormatCatalog.DefaultViewerUrl, builtin.viewerUrl);
        }
    }
}
