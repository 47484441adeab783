/*
 * Checks that uninstall clears this program's registrations and settings from the current user's
 * registry while keeping a value another program wrote into a shared extension key.
 */
using System.Collections.Generic;
using Microsoft.Win32;
using Xunit;

namespace Zalvavia.ViewerStub.Tests
{
    public class UninstallTests : RegistryTest
    {
        private const string OtherKey = @"Software\Classes\.stl";

        [Fact]
        public void UninstallRemovesThisProgramsKeysAndKeepsAnotherProgramsValue()
        {
            Associations.RegisterFormat(new CatalogFormat { name = "STEP", extensions = new List<string> { "step", "stp" } });
            Associations.RegisterFormat(new CatalogFormat { name = "Stereolithography", extensions = new List<string> { "stl" } });
            Config.SetList("AssociatedExtensions", new[] { "step", "stp", "stl" });
            // Another program takes the .stl default after this one registered it.
            using (RegistryKey stl = Registry.CurrentUser.CreateSubKey(OtherKey)) stl.SetValue(null, "Other.Viewer.stl");

            Associations.UnregisterAll();   // what the start runs for /uninstall

            Assert.Empty(Associations.RegisteredExtensions());
            using (RegistryKey settings = Registry.CurrentUser.OpenSubKey(Config.KeyPath)) Assert.Null(settings);
            using (RegistryKey step = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.step")) Assert.Null(step);
            using (RegistryKey stl = Registry.CurrentUser.OpenSubKey(OtherKey))
            {
                Assert.Equal("Other.Viewer.stl", stl.GetValue(null));
                // The .stl key survives because it holds the other program's default, but this
                // program's OpenWithProgids entry under it is gone.
                Assert.Null(stl.OpenSubKey("OpenWithProgids"));
            }
        }

        public override void Dispose()
        {
            // The .stl default written by the test belongs to no registration of this program, so
            // it is removed here before the base cleanup; false keeps a missing key from throwing.
            Registry.CurrentUser.DeleteSubKeyTree(OtherKey, false);
            base.Dispose();
        }
    }
}
