/*
 * Checks how FindNewFormats spaces out catalog checks: first contact only records the known
 * extensions, a check after a day reports the formats that are new, a second check the same day
 * reports nothing, and a failed fetch leaves the stamp unchanged.
 */
using System;
using System.Globalization;
using System.Linq;
using Xunit;

namespace Zalvavia.ViewerStub.Tests
{
    public class UpdateCheckTests : RegistryTest
    {
        private static void MakeStampOlderThanADay()
        {
            // Moving the stamp 25 hours back puts it past the one-day limit, so the next call
            // fetches again.
            Config.Set("LastFormatCheckUtc", DateTime.UtcNow.AddHours(-25).ToString("o", CultureInfo.InvariantCulture));
        }

        [Fact]
        public void FindNewFormatsReportsEachAddedFormatOnceADayAfterTheBaseline()
        {
            string stl = ServedCatalog.Format("STL Mesh", "stl"), step = ServedCatalog.Format("STEP Model", "step", "stp");
            Config.SetList("AssociatedExtensions", new[] { "stl" });
            using (var served = new ServedCatalog(ServedCatalog.Of(stl, step)))
            {
                Assert.Null(UpdateCheck.FindNewFormats());   // first contact: baseline only
                Assert.Equal(new[] { "step", "stl", "stp" }, Config.GetList("KnownExtensions").OrderBy(e => e));

                MakeStampOlderThanADay();
                served.Json = ServedCatalog.Of(stl, step, ServedCatalog.Format("OBJ Mesh", "obj"));
                Assert.Equal(new[] { "OBJ Mesh" }, UpdateCheck.FindNewFormats());

                served.Json = ServedCatalog.Of(stl, step, ServedCatalog.Format("PLY Mesh", "ply"));
                Assert.Null(UpdateCheck.FindNewFormats());   // already checked today
            }

            // The catalog is no longer served: the endpoint is unreachable.
            MakeStampOlderThanADay();
            string stamp = Config.Get("LastFormatCheckUtc");
            Assert.Null(UpdateCheck.FindNewFormats());
            // An unreachable endpoint does not move the stamp, so the next call tries again.
            Assert.Equal(stamp, Config.Get("LastFormatCheckUtc"));
        }
    }
}
