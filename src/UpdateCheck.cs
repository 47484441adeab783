using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

// Checks, at most once a day, for formats the catalog added since the last check.
namespace Zalvavia.ViewerStub
{
    internal static class UpdateCheck
    {
        // Returns the display names of formats the catalog added since the last confirmed check.
        public static List<string> FindNewFormats()
        {
            var supported = Config.GetList("AssociatedExtensions");
            if (supported.Count == 0) return null;  // nothing to support, nothing to miss

            string last = Config.Get("LastFormatCheckUtc");
            DateTime checkedAt;
            // The stamp is written with the "o" round-trip format and read back as UTC. An
            // unparsable value is treated as never checked.
            if (last != null && DateTime.TryParse(last, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out checkedAt)
                && DateTime.UtcNow - checkedAt < TimeSpan.FromHours(24)) return null;

            // This always goes to the network; the cached catalog is not used. Because of that, a
            // failed fetch leaves the timestamp alone and the check is retried next launch.
            Catalog catalog = FormatCatalog.TryFetch();
            if (catalog == null) return null;   // offline: try again next launch
            Config.Set("LastFormatCheckUtc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));

            // First contact with a catalog just snapshots what-it-was-then, so future
            // additions are detectable.
            var known = Config.GetList("KnownExtensions");
            // With no baseline, every format would look new. So the first successful check only
            // stores the current set.
            if (known.Count == 0)
            {
                Config.SetList("KnownExtensions", catalog.AllExtensions());
                return null;
            }

            // A format counts as added only when none of its extensions were known before. Giving
            // an existing format a new extension does not report it.
            var addedNames = catalog.formats
                .Where(f => !f.extensions.Any(e => known.Contains(e))).Select(f => f.name).ToList();
            // The baseline is replaced with the current catalog, so formats removed from it are
            // forgotten and each addition is reported once.
            Config.SetList("KnownExtensions", catalog.AllExtensions());
            return addedNames.Count > 0 ? addedNames : null;
        }
    }
}
